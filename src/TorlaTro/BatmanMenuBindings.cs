/*
 * Exposes a fixed table of fields on a script object, and on objects it holds, as menu controls
 * that can be read and changed live. BatmanMenuBindings.Resolve turns each table row into a
 * field-and-target pair plus a config key. It gets the key by XORing the row's mask with an
 * integer read by reflection and passing the result to a delegate found in the script's own
 * assembly. BatmanMenuControls builds control dictionaries from those pairs, merges controls from
 * sibling menu classes into a snapshot stamped with a revision hash, and routes Invoke calls by id
 * prefix. Invoke requires the caller's revision to match a freshly computed snapshot, then
 * validates, writes, saves and verifies a value, rolling back on failure.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace TorlaTro
{
    /// <summary>
    /// Holds the binding table and resolves it against a live script instance; nothing is cached,
    /// so every caller of Resolve gets a fresh lookup.
    /// </summary>
    internal static class BatmanMenuBindings
    {
        /// <summary>
        /// One table row: Field names the field to bind on the target, Kind is the tag later
        /// checked by BatmanMenuControls.Kind, Mask and MaskField together yield the config key,
        /// and Owner, when set, names a script field whose value becomes the target instead of the
        /// script itself.
        /// </summary>
        private sealed class Entry
        {
            internal Entry(string field, string kind, int mask, string maskField, string owner = null)
            {
                Field = field;
                Kind = kind;
                Mask = mask;
                MaskField = maskField;
                Owner = owner;
            }

            internal string Field;
            internal string Kind;
            internal string MaskField;
            internal string Owner;
            internal int Mask;
        }

        /// <summary>
        /// A resolved row: Field is looked up on Target's runtime type so GetValue and SetValue on
        /// Target work directly, and Key is the config key the row's mask produced.
        /// </summary>
        internal sealed class Binding
        {
            internal FieldInfo Field;
            internal object Target;
            internal string Kind;
            internal string Key;
        }

        /// <summary>
        /// Covers instance and static, public and non-public members, so the same flags find
        /// private instance fields and the static resolver field alike.
        /// </summary>
        private const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// Row order sets the order of option controls. Rows that share a MaskField carry different
        /// masks, so they still pass different values to the resolver. Five rows near the end have
        /// an Owner and bind fields on objects held by the script.
        /// </summary>
        private static readonly Entry[] Entries = new Entry[] {
            new Entry("̉̈", "doubleVar", 1595648754, "m_10dde182873d4cb28c3c0e72ed502d1f", null),
            new Entry("̇̅", "booleanVar", 801035806, "m_739e51b2083b430f9eebc5187443d88a", null),
            new Entry("̒̔", "booleanVar", 904122968, "m_87a5446fb9e64af6adee7180222cff0b", null),
            new Entry("̈́", "integerVar", 779437096, "m_ddef3d49beb84c45b5c99652a77f02d4", null),
            new Entry("̗̇", "booleanVar", 577931602, "m_22a72e931ff84b108b25ac45900efb5a", null),
            new Entry("̇̆", "booleanVar", 1341582339, "m_f9420ec3f9ca4d32a1ab3ed492c2ac31", null),
            new Entry("̈̈", "booleanVar", 1059470159, "m_758c54b45d2046f990c87dc2539b7e65", null),
            new Entry("̑̏", "integerVar", 2056379379, "m_73db845f06fe4d5c880975e892a7a7d2", null),
            new Entry("̈̒", "booleanVar", 739859148, "m_d2ddc102bf8d44f985adeb6f4fcb5b92", null),
            new Entry("̏̓", "doubleVar", 292914657, "m_1d0da492ee694e528dd1d8abc521d658", null),
            new Entry("̉̆", "doubleVar", 902091081, "m_b0e1eb8593214283aa91c8f7ae42ab5c", null),
            new Entry("̔̎", "booleanVar", 467726005, "m_0dc7b67c30b64589a548a4c78f983403", null),
            new Entry("̉̃", "doubleVar", 1733828756, "m_facb78b8bd1e466cb884d98fb8aa4d9a", null),
            new Entry("̒̐", "booleanVar", 1706188776, "m_be998d5e2edf4e40b6687e8bb00faa6d", null),
            new Entry("̓̉", "booleanVar", 1919081534, "m_a64bd2071a0740ee851159ab71e37273", null),
            new Entry("̈̄", "booleanVar", 1318722596, "m_1d1b4b977a90470496b0b14955f52df3", null),
            new Entry("̈̓", "booleanVar", 1873981179, "m_c60f964a4b61449cbd1f9fe8b857bad6", null),
            new Entry("̉̊", "doubleVar", 1431869048, "m_e359ec05cd9f4128913706467ebce65e", null),
            new Entry("̖̆", "doubleVar", 1318730056, "m_1d1b4b977a90470496b0b14955f52df3", null),
            new Entry("̔̓", "booleanVar", 1214741463, "m_ed3bdeffcb14459db47d4ab97f255301", null),
            new Entry("̇̈", "integerVar", 779450528, "m_ddef3d49beb84c45b5c99652a77f02d4", null),
            new Entry("̑̍", "integerVar", 316588066, "m_7c48aee611884e9092330a2e01f20d91", null),
            new Entry("̈̔", "booleanVar", 1851257026, "m_b53a85fd1cb641e6823ee2e9a2140266", null),
            new Entry("̈̉", "booleanVar", 448369496, "m_48b00a1f0247428e8d7da55f7fe1fe0a", null),
            new Entry("̉́", "doubleVar", 2021057791, "m_3e4997f5597a48c79f39e517cf85783b", null),
            new Entry("̇̊", "doubleVar", 1059455977, "m_758c54b45d2046f990c87dc2539b7e65", null),
            new Entry("̉̍", "doubleVar", 504137261, "m_a20fede8e76143958de59b37496a5152", null),
            new Entry("̘̉", "integerVar", 622869638, "m_c76c62245ea345d688ed6894db8207cb", null),
            new Entry("̖̉", "booleanVar", 1608410898, "m_404f62c94fb748619431aec8b57df4bc", null),
            new Entry("̗̆", "booleanVar", 178285183, "m_5ea55bbbc5204c3492c92c504634e16e", null),
            new Entry("̗̔", "booleanVar", 577938298, "m_22a72e931ff84b108b25ac45900efb5a", null),
            new Entry("̈̂", "integerVar", 1733826158, "m_facb78b8bd1e466cb884d98fb8aa4d9a", null),
            new Entry("̈̏", "booleanVar", 2021051959, "m_3e4997f5597a48c79f39e517cf85783b", null),
            new Entry("̓̈", "booleanVar", 904125108, "m_87a5446fb9e64af6adee7180222cff0b", null),
            new Entry("̑̋", "integerVar", 1557825348, "m_be1ca1939d94477cad1eedde9d9521a5", null),
            new Entry("̘̈", "doubleVar", 1540100558, "m_5e0d21db8b774f6abc810ce72214f1f3", null),
            new Entry("̆̔", "booleanVar", 1059462683, "m_758c54b45d2046f990c87dc2539b7e65", null),
            new Entry("̈̊", "booleanVar", 801038420, "m_739e51b2083b430f9eebc5187443d88a", null),
            new Entry("̈̃", "integerVar", 1214739467, "m_ed3bdeffcb14459db47d4ab97f255301", null),
            new Entry("̉̌", "booleanVar", 316594222, "m_7c48aee611884e9092330a2e01f20d91", null),
            new Entry("̈̀", "integerVar", 1540102664, "m_5e0d21db8b774f6abc810ce72214f1f3", null),
            new Entry("̉̉", "doubleVar", 801037976, "m_739e51b2083b430f9eebc5187443d88a", null),
            new Entry("̒̕", "booleanVar", 1341580635, "m_f9420ec3f9ca4d32a1ab3ed492c2ac31", null),
            new Entry("̖̒", "booleanVar", 1851256824, "m_b53a85fd1cb641e6823ee2e9a2140266", null),
            new Entry("̖̈", "doubleVar", 1557839608, "m_be1ca1939d94477cad1eedde9d9521a5", null),
            new Entry("̇̍", "integerVar", 1851253878, "m_b53a85fd1cb641e6823ee2e9a2140266", null),
            new Entry("̈̕", "doubleVar", 621835657, "m_636d51375a214a71afe5ce4d3b1cfd09", null),
            new Entry("̑̎", "booleanVar", 801035766, "m_739e51b2083b430f9eebc5187443d88a", null),
            new Entry("̉̋", "doubleVar", 1540111962, "m_5e0d21db8b774f6abc810ce72214f1f3", null),
            new Entry("̉̂", "doubleVar", 303348756, "m_98968b535cc1490e8cb7b1ae7de74610", null),
            new Entry("̘̇", "booleanVar", 801040048, "m_739e51b2083b430f9eebc5187443d88a", null),
            new Entry("̗̇", "booleanVar", 1557828824, "m_be1ca1939d94477cad1eedde9d9521a5", null),
            new Entry("̖̇", "booleanVar", 1290228424, "m_79d80e95c93b43048463214d245eb99b", null),
            new Entry("̇̔", "booleanVar", 2133175507, "m_96fb628ecef74bfb98ed681771292ec1", null),
            new Entry("̉̄", "doubleVar", 1214726933, "m_ed3bdeffcb14459db47d4ab97f255301", null),
            new Entry("̇̉", "integerVar", 2090314183, "m_9e63321cfb5844d3af6ccae9c5cc4198", null),
            new Entry("̏̒", "doubleVar", 2133178007, "m_96fb628ecef74bfb98ed681771292ec1", null),
            new Entry("̇̋", "doubleVar", 1557826066, "m_be1ca1939d94477cad1eedde9d9521a5", null),
            new Entry("̈̆", "integerVar", 2133164159, "m_96fb628ecef74bfb98ed681771292ec1", null),
            new Entry("̈̇", "booleanVar", 216659840, "m_6b798369122a41a092ae223f6bfa0c61", null),
            new Entry("̉̅", "doubleVar", 1341581417, "m_f9420ec3f9ca4d32a1ab3ed492c2ac31", null),
            new Entry("̈̌", "integerVar", 178286065, "m_5ea55bbbc5204c3492c92c504634e16e", null),
            new Entry("̑̌", "doubleVar", 1609862249, "m_dfc6f4e029394840bbdda22ed9246d2c", null),
            new Entry("̎̂", "booleanVar", 303344174, "m_98968b535cc1490e8cb7b1ae7de74610", null),
            new Entry("̉̀", "doubleVar", 1609874369, "m_dfc6f4e029394840bbdda22ed9246d2c", null),
            new Entry("̏̔", "booleanVar", 621823891, "m_636d51375a214a71afe5ce4d3b1cfd09", null),
            new Entry("̍̆", "booleanVar", 577941092, "m_22a72e931ff84b108b25ac45900efb5a", null),
            new Entry("̗̈", "doubleVar", 596158118, "m_914c471c39de45fa865c8f2be1ce946e", null),
            new Entry("̉̇", "doubleVar", 2133179031, "m_96fb628ecef74bfb98ed681771292ec1", null),
            new Entry("̍̇", "booleanVar", 2056382777, "m_73db845f06fe4d5c880975e892a7a7d2", null),
            new Entry("̎̃", "booleanVar", 216651936, "m_6b798369122a41a092ae223f6bfa0c61", null),
            new Entry("̍̈", "booleanVar", 504137697, "m_a20fede8e76143958de59b37496a5152", null),
            new Entry("̄̌̀", "doubleVar", 1341575839, "m_f9420ec3f9ca4d32a1ab3ed492c2ac31", "̑̇"),
            new Entry("̌̊̕", "booleanVar", 1070797336, "m_74f140af1ab0438f80859e2e1093f0fe", "̇́"),
            new Entry("̄̋̉", "booleanVar", 1595637806, "m_10dde182873d4cb28c3c0e72ed502d1f", "̑̇"),
            new Entry("̗̄̊", "booleanVar", 2138825489, "m_0041737d13114d779b7adee6fa54cb3d", "̑̆"),
            new Entry("̖̄̊", "integerVar", 1851252728, "m_b53a85fd1cb641e6823ee2e9a2140266", "̑̆"),
            new Entry("̓̌", "integerVar", 622864596, "m_c76c62245ea345d688ed6894db8207cb", null)
        };

        /// <summary>
        /// Diagnostic view of every resolved binding with its hex-coded field name, tag, key,
        /// current value and declared type. Any exception from resolving or reading becomes an
        /// object carrying the exception type name and message, so callers get either the list or
        /// that error object instead of an exception.
        /// </summary>
        internal static object Snapshot(object script)
        {
            try
            {
                var result = new List<object>();
                foreach (var binding in Resolve(script))
                {
                    // Field names go through Code so the output holds only hex digits, e.g. a
                    // one-character name U+0041 becomes 0041.
                    result.Add(new
                    {
                        field = Code(binding.Field.Name),
                        kind = binding.Kind,
                        key = binding.Key,
                        value = binding.Field.GetValue(binding.Target),
                        fieldType = binding.Field.FieldType.FullName
                    });
                }
                return result;
            }
            catch (Exception problem)
            {
                return new { error = problem.GetType().Name, message = problem.Message };
            }
        }
        /// <summary>
        /// Resolves one masked value outside the table: it reads the integer held in fieldName on
        /// the same key object Resolve uses, XORs it with value, and returns the delegate's result
        /// as a string, or null when the result is not a string.
        /// </summary>
        internal static string Decode(object script, int value, string fieldName)
        {
            var assembly = script.GetType().Assembly;
            var resolver = assembly.GetType("̎̋̈", true).GetField("̎̋̉", All).GetValue(null) as Delegate;
            var module = assembly.GetType("<Module>\x007b\x0066\x0039\x0064\x0064\x0063\x0038\x0035\x0030\x002d\x0031\x0038\x0030\x0063\x002d\x0034\x0065\x0039\x0062\x002d\x0062\x0030\x0031\x0031\x002d\x0034\x0031\x0031\x0061\x0063\x0034\x0035\x0031\x0062\x0037\x0038\x0039\x007d", true).GetField("\x006d\x005f\x0037\x0039\x0035\x0034\x0037\x0031\x0035\x0036\x0035\x0032\x0063\x0037\x0034\x0032\x0030\x0063\x0038\x0066\x0035\x0062\x0038\x0032\x0034\x0062\x0033\x0037\x0032\x0032\x0064\x0039\x0061\x0030", All).GetValue(null);
            var key = Convert.ToInt32(module.GetType().GetField(fieldName, All).GetValue(module));
            return resolver.DynamicInvoke(value ^ key) as string;
        }

        /// <summary>
        /// Walks Entries in order and returns one Binding per row whose target is present. Throws
        /// BATMAN_STRINGS_NOT_READY when the resolver field is still null, and
        /// BATMAN_OPTION_SCHEMA_CHANGED when a row's key comes back empty or its field is missing.
        /// </summary>
        internal static List<Binding> Resolve(object script)
        {
            var assembly = script.GetType().Assembly;
            // The resolver delegate is read from a static field on each call, so a later call can
            // succeed after an earlier one reported not ready.
            var resolver = assembly.GetType("̎̋̈", true).GetField("̎̋̉", All).GetValue(null) as Delegate;
            if (resolver == null) throw new InvalidOperationException("BATMAN_STRINGS_NOT_READY");
            // The XOR keys are fields of an object held in a static field of a type looked up by
            // name; GetValue(null) works because that field is static, and true makes GetType
            // throw if the type is absent.
            var module = assembly.GetType("<Module>\x007b\x0066\x0039\x0064\x0064\x0063\x0038\x0035\x0030\x002d\x0031\x0038\x0030\x0063\x002d\x0034\x0065\x0039\x0062\x002d\x0062\x0030\x0031\x0031\x002d\x0034\x0031\x0031\x0061\x0063\x0034\x0035\x0031\x0062\x0037\x0038\x0039\x007d", true).GetField("\x006d\x005f\x0037\x0039\x0035\x0034\x0037\x0031\x0035\x0036\x0035\x0032\x0063\x0037\x0034\x0032\x0030\x0063\x0038\x0066\x0035\x0062\x0038\x0032\x0034\x0062\x0033\x0037\x0032\x0032\x0064\x0039\x0061\x0030", All).GetValue(null);
            var result = new List<Binding>();
            foreach (var entry in Entries)
            {
                // Convert.ToInt32 accepts any convertible numeric key; it is XORed with the row's
                // mask, e.g. mask 5 with key 3 gives 6, and that value is what the resolver
                // receives.
                var key = Convert.ToInt32(module.GetType().GetField(entry.MaskField, All).GetValue(module));
                var configKey = resolver.DynamicInvoke(entry.Mask ^ key) as string;
                // For rows with an Owner, the target is the object held in that script field; when
                // it is null the row is skipped rather than failing, so the result can be shorter
                // than Entries.
                var target = entry.Owner == null ? script : script.GetType().GetField(entry.Owner, All).GetValue(script);
                if (target == null) continue;
                var info = target.GetType().GetField(entry.Field, All);
                // This check runs after the null-target skip, so an absent owner object is
                // tolerated while a missing field on a present object is not.
                if (String.IsNullOrEmpty(configKey) || info == null) throw new InvalidOperationException("BATMAN_OPTION_SCHEMA_CHANGED");
                result.Add(new Binding { Field = info, Target = target, Kind = entry.Kind, Key = configKey });
            }
            return result;
        }

        /// <summary>
        /// Hex-encodes each UTF-16 character as four lowercase digits, so a two-character name
        /// becomes eight digits and ids built from it are plain ASCII.
        /// </summary>
        private static string Code(string text)
        {
            string result = "";
            foreach (char value in text) result += ((int)value).ToString("x4");
            return result;
        }
    }

    /// <summary>
    /// Builds the menu's control list and applies changes to bound options, handing ids with known
    /// prefixes to the sibling menu classes.
    /// </summary>
    internal static class BatmanMenuControls
    {
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// Full type name the config object must have; Config rejects any other type before further
        /// reflective reads on it.
        /// </summary>
        private const string ConfigType = "̃̋̂.̃̋́+̊̆̒";
        /// <summary>
        /// Optional hooks set from outside: when AuthorControls is non-null its controls join every
        /// snapshot, and when AuthorInvoke is non-null it handles ids starting with am:.
        /// </summary>
        internal static Func<object, List<object>> AuthorControls;
        internal static Func<object, string, object, object> AuthorInvoke;

        /// <summary>
        /// A missing field makes GetField return null, so the failure surfaces as a
        /// NullReferenceException from GetValue.
        /// </summary>
        private static object Read(object owner, string name) { return owner.GetType().GetField(name, Flags).GetValue(owner); }
        /// <summary>
        /// Same four-digit-per-character encoding as BatmanMenuBindings.Code; Controls and Invoke
        /// both use this copy, so an id produced by one matches in the other.
        /// </summary>
        private static string Code(string name) { string result = ""; foreach (char value in name) result += ((int)value).ToString("x4"); return result; }
        /// <summary>
        /// Throws BATMAN_OPTIONS_NOT_READY when the script's config field is null or holds an
        /// object whose full type name differs from ConfigType.
        /// </summary>
        private static object Config(object script)
        {
            var config = Read(script, "̇̀");
            if (config == null || config.GetType().FullName != ConfigType) throw new InvalidOperationException("BATMAN_OPTIONS_NOT_READY");
            return config;
        }
        /// <summary>
        /// Counts list items whose key field equals key by ordinal comparison and throws
        /// OPTION_KEY_AMBIGUOUS on two or more. It then calls a three-string method on config with
        /// key and two empty strings and returns its result, which may be null; zero matches does
        /// not throw here.
        /// </summary>
        private static object Entry(object config, string key)
        {
            int matches = 0;
            foreach (object candidate in (System.Collections.IList)Read(config, "̘̊̇")) if (String.Equals(Read(candidate, "̗̌̇") as string, key, StringComparison.Ordinal)) matches++;
            if (matches > 1) throw new InvalidOperationException("OPTION_KEY_AMBIGUOUS");
            return config.GetType().GetMethod("̊̇̌", Flags, null, new Type[]{typeof(string), typeof(string), typeof(string)}, null).Invoke(config, new object[]{key, "", ""});
        }
        private static object MenuItem(object entry) { return Read(entry, "̗̌̈"); }
        /// <summary>
        /// Both the row's tag and the field's declared type must agree. integerVar rows also accept
        /// double and float fields and still map to int, so Normalize rejects 2.5 for such a float
        /// field. Any other mix throws BATMAN_OPTION_SCHEMA_CHANGED.
        /// </summary>
        private static string Kind(BatmanMenuBindings.Binding binding)
        {
            var type = binding.Field.FieldType;
            if (binding.Kind == "booleanVar" && type == typeof(bool)) return "bool";
            if (binding.Kind == "integerVar" && (type == typeof(int) || type == typeof(short) || type == typeof(byte) || type == typeof(double) || type == typeof(float))) return "int";
            if (binding.Kind == "doubleVar" && (type == typeof(double) || type == typeof(float))) return "float";
            throw new InvalidOperationException("BATMAN_OPTION_SCHEMA_CHANGED");
        }

        /// <summary>
        /// Produces one control dictionary per resolved binding whose config entry exists; bindings
        /// whose entry lookup returns null are left out without error.
        /// </summary>
        internal static List<object> Controls(object script)
        {
            var controls = new List<object>();
            object config = Config(script);
            foreach (var binding in BatmanMenuBindings.Resolve(script))
            {
                var entry = Entry(config, binding.Key);
                if (entry == null) continue;
                string kind = Kind(binding);
                var item = MenuItem(entry);
                bool numeric = kind != "bool";
                // Only numeric controls whose item has a range flag get min, max and step; a bool
                // control never gets them.
                bool ranged = HasRange(item);
                // Falls back to the config key when there is no menu item or its label is empty.
                string label = item == null ? binding.Key : Read(item, "̉̌̉") as string;
                // Every option control is reported enabled and not read-only.
                bool writable = true;
                var control = new Dictionary<string, object> {
                    { "id", "option:" + Code(binding.Field.Name) },
                    { "label", String.IsNullOrEmpty(label) ? binding.Key : label },
                    { "path", new[] { "Tùy chọn" } },
                    { "kind", kind }, { "enabled", writable }, { "readOnly", !writable },
                    { "valueKnown", true }, { "value", binding.Field.GetValue(binding.Target) },
                    { "applyMode", "live" }
                };
                // The three HUD-related boolean keys are tagged with a shared quick group; the key
                // match is exact and case-sensitive.
                if (kind == "bool" && (binding.Key == "bDrawHUD" || binding.Key == "bDrawCrosshair" || binding.Key == "bDrawCrosshairOnlyWhenAiming")) control.Add("quickGroup", "hud");
                if (numeric && ranged) {
                    control.Add("min", Convert.ToDouble(Read(item, "̉̌̒"))); control.Add("max", Convert.ToDouble(Read(item, "̉̌̓"))); control.Add("step", Convert.ToDouble(Read(item, "̉̌̑")));
                }
                controls.Add(control);
            }
            return controls;
        }
        /// <summary>
        /// Assembles the full menu: option controls first, then each sibling class's controls in
        /// fixed order, then author controls, then annotation of the whole list. The revision comes
        /// from DigestControls over the final list and a fingerprint, and Invoke recomputes it to
        /// detect stale callers.
        /// </summary>
        internal static Dictionary<string, object> Snapshot(object script)
        {
            var controlList = Controls(script);
            controlList.AddRange(BatmanMenuWheel.OriginalControls(script)); controlList.AddRange(BatmanMenuWheel.Controls(script));
            controlList.AddRange(BatmanMenuVehicles.Controls(script));
            controlList.AddRange(BatmanMenuAi.Controls(script)); controlList.AddRange(BatmanMenuKeys.Controls(script)); controlList.AddRange(BatmanMenuEnums.Controls(script)); controlList.AddRange(BatmanMenuModes.Controls(script)); controlList.AddRange(BatmanMenuNested.Controls(script)); controlList.AddRange(BatmanMenuTeam.Controls(script));
            if (AuthorControls != null) controlList.AddRange(AuthorControls(script));
            NibSkillTree.Annotate(controlList);
            var controller = Read(script, "̒̈"); var suit = Read(script, "̆̓");
            // Joins identity hash codes of the script, its controller and suit objects (0 when
            // null) and the same integer Invoke requires to be zero, e.g. :12:0:34:0 when the
            // controller is null; replacing one of those objects normally changes it even if no
            // control value changes.
            string fingerprint = ":" + RuntimeHelpers.GetHashCode(script) + ":" + (controller == null ? 0 : RuntimeHelpers.GetHashCode(controller)) + ":" + (suit == null ? 0 : RuntimeHelpers.GetHashCode(suit)) + ":" + Read(script, "̎̆");
            // Hex form of the digest with dashes removed, cut to its first 24 digits (12 bytes)
            // and lowercased, behind a fixed prefix; Substring needs a digest of at least 12
            // bytes.
            string revision = "batman-1f72-v1-" + BitConverter.ToString(NibMenuPaging.DigestControls(controlList, fingerprint)).Replace("-", "").Substring(0, 24).ToLowerInvariant();
            return new Dictionary<string, object>() { { "modId", BatmanAdapter.ModId }, { "revision", revision }, { "available", true }, { "controls", controlList } };
        }

        /// <summary>
        /// True when either of two boolean flag fields on the menu item is true; a null item or a
        /// missing field counts as no range.
        /// </summary>
        internal static bool HasRange(object item)
        {
            if (item == null) return false;
            foreach (string name in new[] { "̉̌̏", "̉̌̐" }) { var field = item.GetType().GetField(name, Flags); if (field != null && (bool)field.GetValue(item)) return true; }
            return false;
        }
        /// <summary>
        /// Bools must already be bool; numbers must be one of five numeric CLR types, whole for int
        /// kinds, and for ranged items lie within min and max on a step boundary from min. Values
        /// that pass are converted to the field type, and an overflow there is reported as
        /// OPTION_VALUE_INVALID.
        /// </summary>
        internal static object Normalize(object value, Type type, string kind, object item)
        {
            if (kind == "bool") { if (!(value is bool)) throw new InvalidOperationException("OPTION_VALUE_INVALID"); return value; }
            // Strings and other types are rejected even if they look numeric, e.g. the string 5
            // fails while the long 5 passes.
            if (!(value is int || value is long || value is double || value is float || value is decimal)) throw new InvalidOperationException("OPTION_VALUE_INVALID");
            double number = Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
            if (Double.IsNaN(number) || Double.IsInfinity(number) || (kind == "int" && number != Math.Truncate(number))) throw new InvalidOperationException("OPTION_VALUE_INVALID");
            if (HasRange(item)) {
                double min = Convert.ToDouble(Read(item, "̉̌̒")), max = Convert.ToDouble(Read(item, "̉̌̓")), step = Convert.ToDouble(Read(item, "̉̌̑"));
                if (Double.IsNaN(min) || Double.IsNaN(max) || Double.IsNaN(step) || Double.IsInfinity(min) || Double.IsInfinity(max) || Double.IsInfinity(step) || min > max || Double.IsNaN(number) || Double.IsInfinity(number) || number < min || number > max || (kind == "int" && number != Math.Truncate(number))) throw new InvalidOperationException("OPTION_VALUE_INVALID");
                // Step alignment: with min 0 and step 0.5, 1.5 gives position 3 and passes, while
                // 1.25 gives 2.5 and is rejected; the 0.000001 tolerance absorbs rounding.
                double position = (number - min) / step;
                // Step must be positive; the check follows the division, which yields infinity or
                // NaN instead of throwing when step is zero.
                if (step <= 0 || Double.IsInfinity(position) || Math.Abs(position - Math.Round(position)) > 0.000001) throw new InvalidOperationException("OPTION_VALUE_INVALID");
            }
            // Narrows to the field type, e.g. 300 into a byte field throws OverflowException and
            // becomes OPTION_VALUE_INVALID, while a double too large for float becomes float
            // infinity and is rejected by the explicit check.
            try { var converted = Convert.ChangeType(value, type, System.Globalization.CultureInfo.InvariantCulture); if ((converted is float && (Single.IsInfinity((float)converted) || Single.IsNaN((float)converted)))) throw new InvalidOperationException("OPTION_VALUE_INVALID"); return converted; }
            catch (OverflowException) { throw new InvalidOperationException("OPTION_VALUE_INVALID"); }
        }
        /// <summary>
        /// Checks run in order: the revision must match a fresh snapshot, the script's busy integer
        /// must be zero, and suitFile is allowed only for the three ai selection ids. The id prefix
        /// then picks the handler, and anything left must be an option id.
        /// </summary>
        internal static object Invoke(object script, string id, string revision, object value, string suitFile = null)
        {
            // Rebuilds the whole snapshot to compare revisions, so callers must pass the revision
            // from a snapshot that still matches; otherwise MENU_REVISION_STALE is thrown before
            // anything changes.
            if (!String.Equals((string)Snapshot(script)["revision"], revision, StringComparison.Ordinal)) throw new InvalidOperationException("MENU_REVISION_STALE");
            if (Convert.ToInt32(Read(script, "̎̆")) != 0) throw new InvalidOperationException("BATMAN_TRANSITION_BUSY");
            bool suitSelection = id == "ai:ally"||id=="ai:enemy"||id=="ai:killer"; if (suitFile != null && !suitSelection) throw new InvalidOperationException("OPTION_VALUE_INVALID");
            if (id == "menu:open_original") return BatmanMenuWheel.OpenOriginal(script);
            // am: ids fall through to the option lookup when no author hook is set and end in
            // CONTROL_NOT_SUPPORTED.
            if (id != null && id.StartsWith("am:", StringComparison.Ordinal) && AuthorInvoke != null) return AuthorInvoke(script, id, value);
            if (id != null && id.StartsWith("wheel:", StringComparison.Ordinal)) return BatmanMenuWheel.Invoke(script, id);
            if (id != null && id.StartsWith("vehicle:", StringComparison.Ordinal)) return BatmanMenuVehicles.Invoke(script, id, value);
            if (id != null && id.StartsWith("ai:", StringComparison.Ordinal)) return BatmanMenuAi.Invoke(script, id, suitFile);
            if (id != null && id.StartsWith("key:", StringComparison.Ordinal)) return BatmanMenuKeys.Invoke(script, id, value);
            if (id != null && id.StartsWith("enum:", StringComparison.Ordinal)) return BatmanMenuEnums.Invoke(script, id, value);
            if (id != null && id.StartsWith("mode:", StringComparison.Ordinal)) return BatmanMenuModes.Invoke(script, id, value);
            if (id != null && id.StartsWith("ability:", StringComparison.Ordinal)) return BatmanMenuNested.Invoke(script, id, value);
            if (id != null && id.StartsWith("team:", StringComparison.Ordinal)) return BatmanMenuTeam.Invoke(script, id, value);
            BatmanMenuBindings.Binding selected = null;
            // Option ids are rebuilt from each binding's field name; if several matched, the last
            // one would be used.
            foreach (var binding in BatmanMenuBindings.Resolve(script)) if (id == "option:" + Code(binding.Field.Name)) selected = binding;
            if (selected == null) throw new InvalidOperationException("CONTROL_NOT_SUPPORTED");
            object config = Config(script); object entry = Entry(config, selected.Key);
            if (entry == null) throw new InvalidOperationException("BATMAN_OPTION_SCHEMA_CHANGED");
            // Validation against the item's range happens before any write, so a rejected value
            // leaves field and config unchanged.
            var replacement = Normalize(value, selected.Field.FieldType, Kind(selected), MenuItem(entry));
            // The field value, the entry's stored value and a persistence snapshot are captured
            // before writing; all three feed the rollback below.
            object before = selected.Field.GetValue(selected.Target), storedBefore = Read(entry, "̗̌́"); var snapshot = BatmanMenuPersistence.Capture(entry);
            var setter = config.GetType().GetMethod("̊̇̍", Flags, null, new Type[]{typeof(string), typeof(object), typeof(string), typeof(string)}, null);
            var save = config.GetType().GetMethod("save", Flags, null, Type.EmptyTypes, null);
            // Both methods are looked up before any write, so a missing one fails with nothing
            // changed.
            if (setter == null || save == null) throw new InvalidOperationException("BATMAN_OPTION_SCHEMA_CHANGED");
            // Any exception inside, including the ones thrown here, runs Rollback with four undo
            // steps in order: restore the field, re-set the stored value through the setter, save,
            // then verify both were restored; throw; then rethrows the original exception once
            // Rollback returns.
            try {
                // The setter must return exactly true; any other result aborts and triggers the
                // rollback.
                if (!Equals(setter.Invoke(config, new object[]{selected.Key, replacement, "", ""}), true)) throw new InvalidOperationException("BATMAN_OPTION_REFUSED");
                selected.Field.SetValue(selected.Target, replacement); save.Invoke(config, null);
                var stored = Read(entry, "̗̌́");
                // After saving, the field, the entry's stored value converted to the field type
                // and the persisted snapshot must all agree with the replacement, otherwise
                // BATMAN_OPTION_UNVERIFIED starts the rollback.
                if (!Equals(selected.Field.GetValue(selected.Target), replacement) || !Equals(Convert.ChangeType(stored, selected.Field.FieldType, System.Globalization.CultureInfo.InvariantCulture), replacement) || !NibConfigPersistence.Matches(snapshot, replacement)) throw new InvalidOperationException("BATMAN_OPTION_UNVERIFIED");
                return new { applied = true, previous = before, value = replacement };
            } catch { NibConfigPersistence.Rollback(snapshot, new Action[] { delegate { selected.Field.SetValue(selected.Target, before); }, delegate { if (!Equals(setter.Invoke(config, new object[]{selected.Key, storedBefore, "", ""}), true)) throw new InvalidOperationException("OPTION_ROLLBACK_FAILED"); }, delegate { save.Invoke(config, null); }, delegate { if (!Equals(selected.Field.GetValue(selected.Target), before) || !Equals(Read(entry, "̗̌́"), storedBefore)) throw new InvalidOperationException("OPTION_ROLLBACK_FAILED"); } }); throw; }
        }
    }
}
