using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace TorlaTro {
    // Executable option adapter for NIB's convention. Callers execute NIB script
    // members; this class only supplies exact reflection needed to find and mutate
    // the reviewed controls after catalog gates pass.
    internal static class NibConfigControls {
        const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        internal static System.Action<string> Log;
        static readonly Dictionary<string, string> lastFailure = new Dictionary<string, string>(StringComparer.Ordinal);
        static readonly HashSet<string> skippedLogged = new HashSet<string>();
        static string diagMod;
        internal static void SetDiagnosticMod(string modId) { diagMod = modId; }
        static string T(object value) { return value == null ? "null" : value.GetType().FullName; }
        internal static string LastFailure(string modId) {
            // A null mod id reads the "?" slot, matching the fallback used when recording.
            lock (lastFailure) { string value; return lastFailure.TryGetValue(modId ?? "?", out value) ? value : null; }
        }
        /// <summary>
        /// Failures are keyed by the last mod id set on shared static state. A concurrent Resolve
        /// for another mod can redirect the key.
        /// </summary>
        static void RecordFailure(string text) { lock (lastFailure) lastFailure[diagMod ?? "?"] = text; }
        internal static InvalidOperationException NotReady(string detail) {
            RecordFailure("OPTIONS_NOT_READY (" + detail + ")");
            // A throwing Log callback is swallowed so it cannot replace the exception. The
            // exception is returned rather than thrown, so callers write throw NotReady(...).
            try { var l = Log; if (l != null) l("NIB options " + (diagMod ?? "?") + ": OPTIONS_NOT_READY (" + detail + ")"); } catch (Exception) { }
            return new InvalidOperationException("OPTIONS_NOT_READY");
        }
        internal static InvalidOperationException Schema(string check, string detail) {
            RecordFailure("OPTION_SCHEMA_CHANGED at " + check + (string.IsNullOrEmpty(detail) ? "" : " (" + detail + ")"));
            try { var l = Log; if (l != null) l("NIB options " + (diagMod ?? "?") + ": OPTION_SCHEMA_CHANGED at " + check + (string.IsNullOrEmpty(detail) ? "" : " (" + detail + ")")); } catch (Exception) { }
            return new InvalidOperationException("OPTION_SCHEMA_CHANGED");
        }
        /// <summary>
        /// Catalog names use "/" for nested types while reflection uses "+", so "A/B" becomes
        /// "A+B".
        /// </summary>
        internal static string ReflectionName(string profileTypeName) { return profileTypeName == null ? null : profileTypeName.Replace('/', '+'); }
        internal static FieldInfo Field(object owner, string name) {
            FieldInfo field = null;
            // DeclaredOnly on each base type is what finds private fields declared in base
            // classes. The nearest declaring type wins. A null owner fails as field-missing.
            if (owner != null) for (var type = owner.GetType(); type != null && field == null; type = type.BaseType) field = type.GetField(name, All | BindingFlags.DeclaredOnly);
            if (field == null) throw Schema("field-missing", "owner=" + T(owner) + " field=" + Code(name));
            return field;
        }
        static object Read(object owner, string name) { return Field(owner, name).GetValue(owner); }
        static object Walk(object script, string[] path) {
            object current = script;
            // A null path returns the script itself. A null partway through ends the walk with
            // null instead of throwing.
            if (path != null) foreach (var name in path) { if (current == null) return null; current = Read(current, name); }
            return current;
        }
        // One owner or a reviewed List<T> of owners from the same NIB object.
        internal static List<OwnerContext> OwnerContexts(object script, NibConfigBindings.Config schema, string separator) {
            var contexts = new List<OwnerContext>();
            if (schema.ownerCollection == null) {
                // Without an owner collection the owner path reaches one script owner.
                var owner = Walk(script, schema.ownerPath);
                if (owner != null) contexts.Add(new OwnerContext { Owner = owner });
                return contexts;
            }
            var configOwner = Walk(script, schema.configOwnerPath);
            if (configOwner == null) return contexts;
            var collection = Read(configOwner, schema.ownerCollection);
            var list = collection as System.Collections.IList;
            if (!(collection is System.Collections.IList)) throw Schema("owner-collection-not-list", "value=" + T(collection));
            // Duplicates are detected through the element's Equals. A null or repeated element
            // fails the whole collection.
            var unique = new HashSet<object>();
            foreach (var element in list) {
                if (element == null || !unique.Add(element)) throw Schema("owner-collection-element", "element=" + T(element));
                // The base chain is walked so an element derived from the expected type is
                // accepted.
                var elementType = element.GetType(); while (elementType != null && elementType.FullName != schema.elementType) elementType = elementType.BaseType;
                if (elementType == null) throw Schema("element-type", "element=" + T(element) + " expected=" + schema.elementType);
                // The back reference must be the very same config owner object, compared by
                // reference.
                if (Read(element, schema.elementBackReference) != configOwner) throw Schema("element-back-reference", "element=" + T(element));
                // Option ownership follows the element owner path.
                var owner = Walk(element, schema.elementOwnerPath);
                // An element whose owner path ends in null contributes no context; it is not an
                // error.
                if (owner == null) continue;
                var section = Walk(element, schema.sectionPath);
                if (section == null || section.GetType().FullName != schema.sectionType) throw Schema("section-owner-type", "seen=" + T(section) + " expected=" + schema.sectionType);
                // Build a unique section from catalog-selected reads of this owner.
                var name = Read(section, schema.sectionField) as string;
                var index = Read(element, schema.sectionIndexField);
                if (!SafeText(name) || string.IsNullOrWhiteSpace(name) || !(index is int) || separator == null) throw Schema("section-name-index", "name=" + T(name) + " index=" + T(index));
                // The index is formatted with the current culture. With name "Weapon", separator
                // "|" and index 2, the section is "Weapon|2".
                var unique_section = name + separator + Convert.ToString(index, System.Globalization.CultureInfo.CurrentCulture);
                if (unique_section.Length > 240) throw Schema("section-length", "length=" + unique_section.Length);
                // Identity is derived after the header and section pass.
                contexts.Add(new OwnerContext { Owner = owner, Element = element, Section = unique_section, Identity = RuntimeHelpers.GetHashCode(element).ToString("x8") });
            }
            return contexts;
        }
        /// <summary>
        /// Each UTF-16 char becomes four hex digits, so "ab" is logged as "00610062". The name must
        /// not be null.
        /// </summary>
        static string Code(string name) { var sb = new System.Text.StringBuilder(); foreach (var c in name) sb.Append(((int)c).ToString("x4")); return sb.ToString(); }
        // The script's reviewed decoder, not a parallel table. Mask selects plugin salt.
        internal static string Decode(Assembly assembly, NibConfigBindings.Decoder spec) {
            // Never invoke a decoder against a different salt; a mismatched binary is unsupported.
            var type = assembly.GetType(spec.decoderType, false); var constants = assembly.GetType(spec.constantsType, false);
            var decoderField = type == null ? null : type.GetField(spec.decoderField, All);
            var constantsField = constants == null ? null : constants.GetField(spec.constantsField, All);
            if (decoderField == null || constantsField == null || !decoderField.IsStatic || !constantsField.IsStatic) throw Schema("decoder-missing", "decoder=" + Code(spec.decoderType) + "." + Code(spec.decoderField));
            var deleg = decoderField.GetValue(null) as Delegate; var constsRaw = constantsField.GetValue(null);
            // This message is not one of the two that Controls turns into a notice, so it
            // propagates to the caller.
            if (deleg == null || constsRaw == null || deleg.Method.ReturnType != typeof(string)) throw new InvalidOperationException("OPTION_STRINGS_NOT_READY");
            var cur = Convert.ToInt32(Read(constsRaw, spec.maskField));
            // The live mask constant is XORed with the catalog mask. For example, mask 5 and
            // constant 3 pass 6 to the decoder.
            return deleg.DynamicInvoke(new object[] { spec.mask ^ cur }) as string;
        }
        // Returns bool, int, float, keybind, text, vector or enum; any other
        // entry kind or field type is not an executable control.
        internal static string Kind(NibConfigBindings.Entry e) {
            if (e.kind == "booleanVar" && e.fieldType == "System.Boolean") return "bool";
            if (e.kind == "integerVar" && (e.fieldType == "System.Int32" || e.fieldType == "System.Int16" || e.fieldType == "System.Byte")) return "int";
            if (e.kind == "integerVar" && (e.fieldType == "System.Double" || e.fieldType == "System.Single")) return "float";
            if (e.kind == "doubleVar" && (e.fieldType == "System.Double" || e.fieldType == "System.Single")) return "float";
            if (e.kind == "keyVar" && e.fieldType == "System.Windows.Forms.Keys") return "keybind";
            if (e.kind == "stringVar" && (e.fieldType == "System.Object" || e.fieldType == "System.String")) return "text";
            if (e.kind == "vector3Var" && e.fieldType == "GTA.Math.Vector3") return "vector";
            if (e.kind == "integerVar") return "enum";
            return null;
        }
        // Each skipped field is logged once until the diagnostics are reset.
        internal static void ResetSkipDiagnostics() { lock (skippedLogged) skippedLogged.Clear(); }
        internal static void SkipEntry(string modId, NibConfigBindings.Entry spec, string why, string seen) {
            // Deduplication is per mod and field, so the same field under several owners logs
            // once.
            var key = modId + "|" + spec.field; lock (skippedLogged) { if (!skippedLogged.Add(key)) return; }
            try { var l = Log; if (l != null) l("NIB options " + modId + ": entry skipped (" + why + ") field=" + Code(spec.field) + " kind=" + spec.kind + " fieldType=" + spec.fieldType + (seen == null ? "" : " seen=" + seen)); } catch (Exception) { }
        }
        // True when the type or any type along its base-class chain has the given name.
        internal static bool DerivesFrom(Type type, string baseTypeName) {
            for (var current = type; current != null; current = current.BaseType) if (current.FullName == baseTypeName) return true;
            return false;
        }
        // An entry's own decoded section wins over the owner context section;
        // without either the root section is used.
        internal static string OriginalSection(string context, string decoded) {
            // For example, decoded "A" and context "B" give "A"; both null give "".
            var original = decoded ?? context ?? "";
            if (original.Length > 240) throw Schema("original-section-length", "length=" + original.Length);
            foreach (var c in original) if (char.IsControl(c)) throw Schema("original-section-control", "");
            return original;
        }
        // Only a semicolon on both vector separators is supported.
        internal static bool SupportedVectorDelimiter(string first, string second) {
            return first == ";" && second == ";";
        }
        // A mod is supported by a matching catalog profile or by the ini adapter.
        internal static bool Supports(string modId, string binaryHash) {
            var p = NibConfigBindings.Find(modId);
            // A catalog profile counts only when its hash matches. Otherwise the ini adapter
            // decides.
            return (p != null && p.hash == binaryHash) || NibIniControls.Supports(modId, binaryHash);
        }
        // Resolves every catalog entry of the mod to its live field, config and
        // entry objects. Rows that may not be written stay in the list as read-only.
        internal static List<Resolved> Resolve(object script, string modId) {
            var result = new List<Resolved>();
            // diagMod is set only once a profile exists, so later failures are recorded under this
            // mod id.
            var p = NibConfigBindings.Find(modId); if (p == null) return result;
            diagMod = modId;
            // The script type must match by exact full name; a subclass is rejected.
            if (script == null || script.GetType().FullName != p.scriptType) throw Schema("script-type", "seen=" + T(script) + " expected=" + p.scriptType);
            var scriptAssembly = script.GetType().Assembly;
            foreach (var schema in p.configs) {
                // A null separator is only valid for schemas without an owner collection.
                // Otherwise OwnerContexts rejects it.
                var separator = schema.sectionSeparator == null ? null : Decode(scriptAssembly, schema.sectionSeparator);
                foreach (var ownerContext in OwnerContexts(script, schema, separator)) {
                    var owner = ownerContext.Owner;
                    if (schema.ownerType != null && owner.GetType().FullName != schema.ownerType) {
                        // A derived collection element is accepted against a base-type
                        // owner only when it is itself the element; an unrelated type
                        // is never accepted.
                        if (schema.ownerCollection == null || ownerContext.Element == null || owner != ownerContext.Element || !DerivesFrom(owner.GetType(), schema.ownerType)) throw Schema("owner-type", "seen=" + T(owner) + " expected=" + schema.ownerType);
                    }
                    // Without a config owner path, the owner itself holds the config.
                    var configOwner = schema.configOwnerPath == null ? owner : Walk(script, schema.configOwnerPath);
                    // A missing config owner skips the context, so Resolve never yields a row with
                    // a null ConfigOwner.
                    if (configOwner == null) continue;
                    if (schema.configOwnerType != null && configOwner.GetType().FullName != schema.configOwnerType) throw Schema("config-owner-type", "seen=" + T(configOwner) + " expected=" + schema.configOwnerType);
                    // Master/construction edge: element configs must point back at this
                    // exact master. The global configs intentionally have no edge.
                    if (schema.backReference != null) {
                        var linked = Read(owner, schema.backReference);
                        if (linked != configOwner) throw Schema("back-reference", "owner=" + T(owner) + " backRef=" + T(linked) + " configOwner=" + T(configOwner));
                    }
                    // reload belongs to its master, not an element.
                    var reloadOwner = schema.reload == null ? null : Walk(script, schema.reloadPath ?? schema.ownerPath);
                    if (reloadOwner != null && schema.reloadType != null && reloadOwner.GetType().FullName != schema.reloadType) throw Schema("reload-type", "seen=" + T(reloadOwner) + " expected=" + schema.reloadType);
                    var config = Read(configOwner, schema.configField);
                    // A null config counts as not ready rather than as a schema change. The notice
                    // reason differs accordingly.
                    if (config == null) throw NotReady("config field " + Code(schema.configField) + " is null on " + T(configOwner));
                    if (config.GetType().FullName != schema.configType) throw Schema("config-type", "seen=" + T(config) + " expected=" + schema.configType);
                    // The getter takes exactly three string arguments.
                    var getMethod = config.GetType().GetMethod(schema.get, All, null, new[] { typeof(string), typeof(string), typeof(string) }, null);
                    if (getMethod == null) throw Schema("config-getter-missing", "config=" + T(config));
                    foreach (var spec in schema.entries) {
                        var key = Decode(scriptAssembly, spec.key); var label = Decode(scriptAssembly, spec.label);
                        var section = OriginalSection(ownerContext.Section, spec.section == null ? null : Decode(scriptAssembly, spec.section));
                        if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(label) || label.Length > 240) throw Schema("entry-key-label", "field=" + Code(spec.field));
                        var lowered = (key + " " + label).ToLowerInvariant();
                        // Matching entries are dropped outright rather than shown read-only. The
                        // test runs on the lowercased key and label joined by a space.
                        if (lowered.Contains("patreon") || lowered.Contains("license") || lowered.Contains("password") || lowered.Contains("token") || lowered.Contains("activation")) continue;
                        var field = Field(owner, spec.field);
                        if (field.FieldType.FullName != ReflectionName(spec.fieldType)) throw Schema("field-type", "field=" + Code(spec.field) + " seen=" + field.FieldType.FullName + " expected=" + spec.fieldType);
                        // An empty third argument is passed. A null entry means the key is absent
                        // and is skipped without error.
                        var entry = getMethod.Invoke(config, new object[] { key, section, "" });
                        if (entry == null) continue;
                        if (entry.GetType().FullName != schema.entryType) throw Schema("entry-type", "seen=" + T(entry) + " expected=" + schema.entryType);
                        // NIB stores metadata beside value (value object). No constructed fallback exists:
                        // a null or differently typed object cannot carry the required range evidence.
                        object stored = schema.itemField == null ? null : Read(entry, schema.itemField);
                        if (stored != null && stored.GetType().FullName != schema.itemType) throw Schema("item-type", "seen=" + T(stored) + " expected=" + schema.itemType);
                        var kind = Kind(spec); if (kind == null) { SkipEntry(modId, spec, "entry-kind", null); continue; }
                        // integerVar with an unrecognised field type only falls through to enum
                        // here, so a non-enum field is skipped instead of written.
                        if (kind == "enum" && !field.FieldType.IsEnum) { SkipEntry(modId, spec, "enum-field", field.FieldType.FullName); continue; }
                        // A vector with an unsupported delimiter remains visible but
                        // refuses writes before the setter or save is called.
                        var vectorCodec = kind != "vector"
                                          || ((schema.vectorSeparator0 == null && schema.vectorSeparator1 == null)
                                              || (schema.vectorSeparator0 != null
                                                  && schema.vectorSeparator1 != null
                                                  && SupportedVectorDelimiter(Decode(scriptAssembly, schema.vectorSeparator0),
                                                                              Decode(scriptAssembly, schema.vectorSeparator1))));
                        // The owner type and element identity keep entries of
                        // different owners and repeated elements distinct.
                        var stable = "option:" + Code(schema.configField) + ":"
                                     + (schema.configOwnerPath == null ? "" : Code(schema.ownerType) + ":")
                                     + (ownerContext.Identity == "" ? "" : ownerContext.Identity + ":")
                                     + Code(spec.field);
                        // A vector expands into three float rows whose ids end in ":x", ":y" and
                        // ":z". Every other kind gives one row with a null axis.
                        foreach (var axis in kind == "vector" ? new[] { "X", "Y", "Z" } : new string[] { null }) result.Add(new Resolved {
                            Id = stable + (axis == null ? "" : ":" + axis.ToLowerInvariant()), Key = key, Label = label + (axis == null ? "" : " " + axis), Kind = kind == "vector" ? "float" : kind, Axis = axis, Field = field, Config = config,
                            Entry = entry, Item = stored, Schema = schema, Owner = owner, ReloadOwner = reloadOwner, ConfigOwner = configOwner,
                            ReadOnly = spec.readOnly || !vectorCodec, ReadOnlyReason = !vectorCodec ? "OPTION_FORMAT_NOT_REVIEWED" : "OPTION_RESOURCE_NOT_REVIEWED", Section = section
                        });
                    }
                }
            }
            return result;
        }
        static bool HasRange(Resolved r) {
            if (r.Item == null || r.Schema.range == null) return false;
            // Any true flag enables the range. Each flag member must hold a bool or the cast
            // throws.
            foreach (var flag in r.Schema.range.flags) if ((bool)Read(r.Item, flag)) return true;
            return false;
        }
        // Promote only the HUD and crosshair switches to the quick group.
        internal static string QuickGroup(string key, string kind, bool readOnly) {
            // Only writable bool rows are promoted. The key is trimmed and lowercased before
            // comparison.
            if (readOnly || kind != "bool" || key == null) return null;
            var normalized = key.Trim().ToLowerInvariant();
            return normalized == "showhud" || normalized == "bdrawhud"
                || normalized == "showcrosshair" || normalized == "bdrawcrosshair"
                || normalized == "showcrosshaironlywhenaiming" || normalized == "bdrawcrosshaironlywhenaiming" ? "hud" : null;
        }
        internal static List<object> Controls(object script, string modId) {
            var result = NibIniControls.Controls(script, modId);
            // Every ini control is placed in the hud quick group.
            foreach (Dictionary<string, object> control in result) control["quickGroup"] = "hud";
            List<Resolved> resolved;
            try { resolved = Resolve(script, modId); }
            catch (InvalidOperationException ex) {
                // Any other InvalidOperationException, including OPTION_STRINGS_NOT_READY,
                // propagates unchanged.
                if (ex.Message != "OPTION_SCHEMA_CHANGED" && ex.Message != "OPTIONS_NOT_READY") throw;
                // Never leave an empty, silently "successful" list that gets handed
                // to the generic placeholder in Session. State explicitly that the
                // adapter refused, so declined review is visible and still queryable.
                string detail = LastFailure(modId); if (detail != null && detail.Length > 480) detail = detail.Substring(0, 480);
                var notice = new Dictionary<string, object> {
                    {"id", "option:unavailable"}, {"label", "Tùy chọn của mod chưa đọc được"},
                    {"path", new[] { "Tùy chọn" }}, {"kind", "info"}, {"enabled", false}, {"readOnly", true},
                    {"valueKnown", false}, {"value", null}, {"applyMode", "live"}, {"reason", ex.Message}
                };
                if (detail != null) { notice["description"] = detail; notice["detail"] = detail; }
                result.Add(notice);
                return result;
            }
            foreach (var r in resolved) {
                // A row is enabled only when it is writable and its persistence is available.
                var control = new Dictionary<string, object> { {"id", r.Id}, {"label", r.Label}, {"path", string.IsNullOrEmpty(r.Section) ? new[] { "Tùy chọn" } : new[] { "Tùy chọn", r.Section }}, {"kind", r.Kind}, {"enabled", !r.ReadOnly && NibConfigPersistence.Available(r.Entry, r.Schema.persistence)}, {"valueKnown", true}, {"value", r.Axis == null ? r.Field.GetValue(r.Owner) : Component(r.Field.GetValue(r.Owner), r.Axis)}, {"applyMode", "live"} };
                var promoted = QuickGroup(r.Key, r.Kind, r.ReadOnly); if (promoted != null) control["quickGroup"] = promoted;
                // A keybind value is shown as the enum's string form, such as "Control, F5".
                if (r.Kind == "keybind") control["value"] = r.Field.GetValue(r.Owner).ToString();
                if (r.ReadOnly) { control["readOnly"] = true; control["reason"] = r.ReadOnlyReason ?? "OPTION_RESOURCE_NOT_REVIEWED"; }
                // Text that is null, longer than 512 chars or contains control chars is hidden and
                // disabled.
                if (r.Kind == "text") { var text = control["value"] as string; var known = SafeText(text); control["valueKnown"] = known; control["value"] = known ? text : null; if (!known) control["enabled"] = false; }
                if (r.Kind == "enum") EnumControl(control, r.Field.FieldType);
                // Bounds appear only for non-axis numeric rows, the same condition Invoke uses to
                // enforce them.
                if (r.Axis == null && (r.Kind == "int" || r.Kind == "float") && HasRange(r)) { control["min"] = Convert.ToDouble(Read(r.Item, r.Schema.range.min)); control["max"] = Convert.ToDouble(Read(r.Item, r.Schema.range.max)); control["step"] = Convert.ToDouble(Read(r.Item, r.Schema.range.step)); }
                result.Add(control);
            }
            return result;
        }
        // Author menu controls carry ids starting with "am:". Only the
        // synthetic unavailable notice should yield to those actions.
        static bool IsAuthorMenuControl(object control) {
            var values = control as Dictionary<string, object>;
            var id = values != null && values.ContainsKey("id") ? values["id"] as string : null;
            return id != null && id.StartsWith("am:", StringComparison.Ordinal);
        }
        static bool IsUnavailablePlaceholder(object control) {
            var values = control as Dictionary<string, object>;
            return (values != null && values.ContainsKey("id") ? values["id"] as string : null) == "option:unavailable";
        }
        internal static Dictionary<string, object> Snapshot(object script, string modId, List<object> extra, string stateRevision) {
            var controls = Controls(script, modId); if (extra != null) controls.AddRange(extra);
            // The author's current actions supersede the unavailable notice.
            if (extra != null && extra.Count > 0 && controls.Exists(IsAuthorMenuControl)) controls.RemoveAll(IsUnavailablePlaceholder);
            // The revision digests the controls with the script identity and state revision.
            string basis = ":" + RuntimeHelpers.GetHashCode(script) + ":" + stateRevision;
            // The digest must be at least 16 bytes, because its first 32 hex chars form the
            // revision.
            string revision = "nib-options-v1-" + BitConverter.ToString(NibMenuPaging.DigestControls(controls, basis)).Replace("-", "").Substring(0, 32).ToLowerInvariant();
            return new Dictionary<string, object> { { "modId", modId }, { "revision", revision }, { "available", true }, { "controls", controls } };
        }
        internal static object Normalize(object value, Type type, string kind, double? min, double? max, double? step) {
            if (kind == "bool") { if (!(value is bool)) throw new InvalidOperationException("OPTION_VALUE_INVALID"); return value; }
            if (kind == "text") { if (!SafeText(value as string)) throw new InvalidOperationException("OPTION_VALUE_INVALID"); return value; }
            if (kind == "enum") {
                // Only boxed int or long is accepted. A long outside the Int32 range overflows in
                // the conversion and is reported as invalid.
                if (!(value is int || value is long) || !type.IsEnum) throw new InvalidOperationException("OPTION_VALUE_INVALID");
                try { var numeric = Convert.ToInt32(value); if (!Enum.IsDefined(type, numeric)) throw new InvalidOperationException("OPTION_VALUE_INVALID"); return Enum.ToObject(type, numeric); }
                catch (OverflowException) { throw new InvalidOperationException("OPTION_VALUE_INVALID"); }
            }
            if (kind == "keybind") {
                // A key code with optional Shift, Control and Alt modifiers; "+" joins them like ",".
                const int supported = ((int)System.Windows.Forms.Keys.Shift | (int)System.Windows.Forms.Keys.Control | (int)System.Windows.Forms.Keys.Alt | 0xff);
                var text = value as string;
                if (string.IsNullOrEmpty(text) || text.Length > 64 || !type.IsEnum || type.FullName != "System.Windows.Forms.Keys") throw new InvalidOperationException("OPTION_VALUE_INVALID");
                foreach (var c in text) if (char.IsControl(c)) throw new InvalidOperationException("OPTION_VALUE_INVALID");
                try {
                    // Names are matched case-sensitively. A "+" is turned into "," so the enum
                    // parser treats it as a flags list.
                    var parsed = Enum.Parse(type, text.Replace('+', ','), false);
                    var numeric = Convert.ToInt32(parsed);
                    // The key code without modifiers (numeric & 0xffff) must itself be a defined
                    // Keys value, and any bit outside the supported mask is rejected.
                    if (numeric < 0 || (numeric & ~supported) != 0 || !Enum.IsDefined(type, Enum.ToObject(type, numeric & 0xffff))) throw new InvalidOperationException("OPTION_VALUE_INVALID");
                    return parsed;
                } catch (ArgumentException) { throw new InvalidOperationException("OPTION_VALUE_INVALID"); }
                catch (OverflowException) { throw new InvalidOperationException("OPTION_VALUE_INVALID"); }
            }
            // Finite same-kind values within the supplied NIB range policy only.
            if (!(value is int || value is long || value is double || value is float || value is decimal)) throw new InvalidOperationException("OPTION_VALUE_INVALID");
            var numericValue = Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
            // An int control rejects fractions, so 2.5 fails while 2.0 passes.
            if (double.IsNaN(numericValue) || double.IsInfinity(numericValue) || kind == "int" && Math.Truncate(numericValue) != numericValue) throw new InvalidOperationException("OPTION_VALUE_INVALID");
            if (min != null) {
                // A range needs all three bounds finite, min <= max and step > 0. A supplied min
                // with a missing max or step is treated as invalid.
                if (max == null || step == null || double.IsNaN(min.Value) || double.IsInfinity(min.Value) || double.IsNaN(max.Value) || double.IsInfinity(max.Value) || double.IsNaN(step.Value) || double.IsInfinity(step.Value) || min > max || step <= 0 || numericValue < min || numericValue > max) throw new InvalidOperationException("OPTION_VALUE_INVALID");
                // The value must lie on the step grid from min. With min 0 and step 0.25, 0.5
                // gives 2 steps and passes, while 0.3 gives 1.2 and fails. The tolerance is 1e-6
                // of a step.
                var steps = (numericValue - min.Value) / step.Value;
                if (double.IsInfinity(steps) || Math.Abs(steps - Math.Round(steps)) > 0.000001) throw new InvalidOperationException("OPTION_VALUE_INVALID");
            }
            try {
                // A value too large for the field type raises OverflowException and becomes
                // invalid, for example 300 into Byte.
                var converted = Convert.ChangeType(value, type, System.Globalization.CultureInfo.InvariantCulture);
                // A double too large for float converts to infinity instead of throwing, so it is
                // caught here.
                if (converted is float && (float.IsNaN((float)converted) || float.IsInfinity((float)converted))) throw new InvalidOperationException("OPTION_VALUE_INVALID");
                return converted;
            } catch (OverflowException) { throw new InvalidOperationException("OPTION_VALUE_INVALID"); }
        }
        internal static object Invoke(object script, string modId, string id, object value) {
            // ini ids bypass catalog resolution entirely and need no catalog profile.
            if (id != null && id.StartsWith("ini:", StringComparison.Ordinal)) return NibIniControls.Invoke(script, modId, id, value);
            // Rows are resolved again on every write, so the id must still exist in the live
            // catalog. Filtered or skipped entries give CONTROL_NOT_SUPPORTED.
            var selected = Resolve(script, modId).Find(r => r.Id == id); if (selected == null) throw new InvalidOperationException("CONTROL_NOT_SUPPORTED");
            if (selected.ReadOnly) throw new InvalidOperationException("OPTION_READ_ONLY");
            double? min = null; double? max = null; double? step = null;
            if (selected.Axis == null && (selected.Kind == "int" || selected.Kind == "float") && HasRange(selected)) { min = Convert.ToDouble(Read(selected.Item, selected.Schema.range.min)); max = Convert.ToDouble(Read(selected.Item, selected.Schema.range.max)); step = Convert.ToDouble(Read(selected.Item, selected.Schema.range.step)); }
            // Axis rows always normalise as float and get no range, because min, max and step stay
            // null for them.
            var next = Normalize(value, selected.Axis == null ? selected.Field.FieldType : typeof(float), selected.Kind, min, max, step);
            // whole is a boxed copy of the vector. SetComponent edits that box, and the box then
            // becomes the value written, so the setter always receives a complete vector.
            if (selected.Axis != null) { var whole = selected.Field.GetValue(selected.Owner); SetComponent(whole, selected.Axis, next); next = whole; }
            return Apply(script, selected, next);
        }
        internal static object Apply(object script, Resolved selected, object next) {
            // Rows without an owner are applied to the script itself.
            var owner = selected.Owner ?? script;
            if (selected.ReadOnly) throw new InvalidOperationException("OPTION_READ_ONLY");
            // Store the reviewed value member selected by the access
            // catalog. Do not infer the member from the runtime type name.
            var storedField = selected.Axis == null ? selected.Schema.valueField : selected.Schema.vectorValueField;
            // Both prior values are captured before any mutation because they are the rollback
            // targets.
            var before = selected.Field.GetValue(owner); var storedBefore = Read(selected.Entry, storedField);
            // Axis rows use the vector setter. Both setters take key, value, section and an empty
            // string.
            var setter = selected.Config.GetType().GetMethod(selected.Axis == null ? selected.Schema.set : selected.Schema.vectorSet, All, null, new[] { typeof(string), typeof(object), typeof(string), typeof(string) }, null);
            var save = selected.Config.GetType().GetMethod("save", All, null, Type.EmptyTypes, null);
            // Setter, field, save, then reload; the stored value and persistence
            // state must match afterwards, otherwise everything is rolled back.
            if (setter == null || save == null) throw Schema("apply-setter-save", "config=" + T(selected.Config));
            // Persistence state is captured before the setter runs, so both Matches and Rollback
            // compare against the pre-write state.
            var persistence = NibConfigPersistence.Capture(selected.Entry, selected.Schema.persistence);
            try {
                // Only a boxed true counts as acceptance; false, null or any other return refuses
                // the write before the script field is touched.
                if (!Equals(setter.Invoke(selected.Config, new object[] { selected.Key, next, selected.Section ?? "", "" }), (object)true)) throw new InvalidOperationException("OPTION_REFUSED");
                selected.Field.SetValue(owner, next); save.Invoke(selected.Config, null); Reload(selected);
                var storedAfter = CurrentStored(selected, storedField);
                // The re-read value is converted to the field type so that the boxed Equals below
                // compares like with like. For example, a stored "3" becomes Int32 3 for an Int32
                // field, and an enum is parsed from its invariant string form. Axis rows compare
                // the stored vector as it is.
                var reloaded = selected.Axis != null ? storedAfter : selected.Field.FieldType.IsEnum ? Enum.Parse(selected.Field.FieldType, Convert.ToString(storedAfter, System.Globalization.CultureInfo.InvariantCulture), false) : selected.Field.FieldType == typeof(object) ? storedAfter : Convert.ChangeType(storedAfter, selected.Field.FieldType, System.Globalization.CultureInfo.InvariantCulture);
                // Equals on boxed values is type-sensitive: Int32 3 and Int64 3 differ. Normalize
                // therefore has to return the exact field type.
                if (!Equals(selected.Field.GetValue(owner), next) || !Equals(reloaded, next) || !NibConfigPersistence.Matches(persistence, next)) throw new InvalidOperationException("OPTION_UNVERIFIED");
                return new { ok = true, oldValue = selected.Axis == null ? before : Component(before, selected.Axis), newValue = selected.Axis == null ? next : Component(next, selected.Axis) };
            } catch {
                // Roll back in order: the script field, the entry, save, reload,
                // the script field again, then verify the restored state.
                NibConfigPersistence.Rollback(persistence, new Action[] {
                    () => selected.Field.SetValue(owner, before),
                    () => { if (!Equals(setter.Invoke(selected.Config, new object[] { selected.Key, storedBefore, selected.Section ?? "", "" }), (object)true)) throw new InvalidOperationException("OPTION_ROLLBACK_FAILED"); },
                    () => save.Invoke(selected.Config, null), () => Reload(selected),
                    () => selected.Field.SetValue(owner, before), () => { if (!Equals(selected.Field.GetValue(owner), before) || !Equals(CurrentStored(selected, storedField), storedBefore)) throw new InvalidOperationException("OPTION_ROLLBACK_FAILED"); }
                }); throw;
            }
        }
        // Exact enum controls require complete integer values owned by the
        // field type. None → 0 is a valid option, distinct from unknown/nil.
        internal static void EnumControl(Dictionary<string, object> control, Type type) {
            try {
                var options = new List<object>(); var values = new HashSet<int>();
                // Aliased enum values keep only the first name for each number, and underscores in
                // names become spaces.
                foreach (var item in Enum.GetValues(type)) {
                    var number = Convert.ToInt32(item);
                    if (values.Add(number)) options.Add(new { value = number, label = item.ToString().Replace('_', ' ') });
                }
                var current = Convert.ToInt32(control["value"]);
                // An empty enum, more than 256 values, or a current value outside the set turns
                // the row into a read-only info row.
                if (options.Count == 0 || options.Count > 256 || !values.Contains(current)) throw new InvalidOperationException();
                control["options"] = options; control["value"] = current;
            } catch { control["kind"] = "info"; control["enabled"] = false; control["readOnly"] = true; control["valueKnown"] = false; control["value"] = null; }
        }
        // Re-reads the stored value through the config owner's current config
        // and the three-argument getter; without a config owner the entry is read.
        static object CurrentStored(Resolved selected, string valueField) {
            if (selected.ConfigOwner == null) return Read(selected.Entry, valueField);
            // The config is re-read from its owner because save or reload may replace the config
            // object.
            var config = Read(selected.ConfigOwner, selected.Schema.configField);
            if (config == null || config.GetType().FullName != selected.Schema.configType) throw Schema("stored-config-type", "seen=" + T(config) + " expected=" + selected.Schema.configType);
            var getter = config.GetType().GetMethod(selected.Schema.get, All, null, new[] { typeof(string), typeof(string), typeof(string) }, null);
            if (getter == null) throw Schema("stored-getter-missing", "config=" + T(config));
            var entry = getter.Invoke(config, new object[] { selected.Key, selected.Section ?? "", "" });
            if (entry == null || entry.GetType().FullName != selected.Schema.entryType) throw Schema("stored-entry-type", "seen=" + T(entry) + " expected=" + selected.Schema.entryType);
            return Read(entry, valueField);
        }
        /// <summary>
        /// An empty string passes; null, over 512 chars or any control char fails.
        /// </summary>
        internal static bool SafeText(string text) { if (text == null || text.Length > 512) return false; foreach (var c in text) if (char.IsControl(c)) return false; return true; }
        /// <summary>
        /// No configured reload means nothing to do. A configured reload with a null owner is a
        /// schema error.
        /// </summary>
        static void Reload(Resolved selected) { if (selected.Schema.reload == null) return; var target = selected.ReloadOwner; if (target == null) throw Schema("reload-owner-null", ""); var method = target.GetType().GetMethod(selected.Schema.reload, All, null, Type.EmptyTypes, null); if (method == null) throw Schema("reload-method-missing", "owner=" + T(target)); method.Invoke(target, null); }
        internal static object Component(object vector, string axis) { var type = vector.GetType(); var p = type.GetProperty(axis, All); return p != null ? p.GetValue(vector, null) : type.GetField(axis, All).GetValue(vector); }
        // Vector3 is a struct, so the owner must receive the updated whole value.
        internal static void SetComponent(object vector, string axis, object value) { var type = vector.GetType(); var p = type.GetProperty(axis, All); if (p != null) p.SetValue(vector, value, null); else type.GetField(axis, All).SetValue(vector, value); }
        internal sealed class Resolved { internal string Id, Key, Label, Kind, Axis, Section, ReadOnlyReason; internal FieldInfo Field; internal object Config, Entry, Item, Owner, ReloadOwner, ConfigOwner; internal bool ReadOnly; internal NibConfigBindings.Config Schema; }
        internal sealed class OwnerContext { internal object Owner; internal object Element; internal string Section = ""; internal string Identity = ""; }
    }
}
