/*
 * Exposes boolean options that a supported mod script keeps in an ini object as live controls, and
 * applies changes to them. Resolve looks up the binding profile for the mod id and checks the
 * script's runtime type. For each entry with a reviewed label, it finds by reflection the bool
 * field, the ini object, that object's read and write methods and its path field, and throws when
 * any of them has the wrong shape. Controls and Invoke re-resolve on every call, so nothing is
 * cached between calls. Every ini read and write is bracketed by a check that the ini object's
 * path still equals the path captured at resolve time.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace TorlaTro
{
    // Reviewed inline option values. Rediscover and verify the selected object,
    // field, methods and ini path before every Get and Set.
    internal static class NibIniControls
    {
        /// <summary>
        /// Covers instance and static members of any visibility, so private fields and methods of
        /// the script and of the ini object can be found.
        /// </summary>
        private const BindingFlags All =
            BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public |
            BindingFlags.Static;

        /// <summary>
        /// True only when a profile exists for the id and its hash equals the given string exactly,
        /// which is a case-sensitive ordinal comparison.
        /// </summary>
        internal static bool Supports(string id, string hash)
        {
            NibIniBindings.Profile profile = NibIniBindings.Find(id);
            return profile != null && profile.hash == hash;
        }

        /// <summary>
        /// Keys are compared lowercased, so only these three keys get a label in any casing. Any
        /// other key returns null, and Resolve then skips that entry.
        /// </summary>
        static string Label(string key)
        {
            switch (key.ToLowerInvariant())
            {
                case "bdrawhud": return "Hiện HUD nhân vật";
                case "bdrawcrosshair": return "Hiện tâm ngắm";
                case "bdrawcrosshaironlywhenaiming": return "Tâm ngắm chỉ khi nhắm";
                default: return null;
            }
        }

        /// <summary>
        /// Accepts the section and key in either order: whichever argument equals "general" in any
        /// case is taken as the section, and the other as the key. For example, ("General",
        /// "bDrawHUD") and ("bDrawHUD", "general") give the same label. A pair without "general"
        /// gives null.
        /// </summary>
        internal static string ReviewedLabel(string argument0, string argument1)
        {
            if (string.Equals(argument0, "general", StringComparison.OrdinalIgnoreCase))
            {
                return argument1 == null ? null : Label(argument1);
            }
            if (string.Equals(argument1, "general", StringComparison.OrdinalIgnoreCase))
            {
                return argument0 == null ? null : Label(argument0);
            }
            return null;
        }

        /// <summary>
        /// Writes each UTF-16 char as four lowercase hex digits, so "ab" becomes "00610062". Ids
        /// and diagnostics therefore contain only hex characters, and an empty name gives an empty
        /// string.
        /// </summary>
        static string Code(string name)
        {
            string s = "";
            foreach (char c in name) s += ((int)c).ToString("x4");
            return s;
        }

        /// <summary>
        /// Snapshot of one option. Path is the ini path read at resolve time, and HasPath later
        /// compares it with the live value of PathField.
        /// </summary>
        internal sealed class Resolved
        {
            internal string Id, Label, Key, Section, Path;
            internal object Ini;
            internal FieldInfo Field, PathField;
            internal MethodInfo Read, Write;
        }

        /// <summary>
        /// Returns an empty list when the mod id has no profile. Throws a schema error when the
        /// script is null or its type differs from the one the profile expects.
        /// </summary>
        static List<Resolved> Resolve(object script, string modId)
        {
            List<Resolved> items = new List<Resolved>();
            NibIniBindings.Profile profile = NibIniBindings.Find(modId);
            if (profile == null) return items;
            if (script == null || script.GetType().FullName != profile.scriptType)
            {
                NibConfigControls.SetDiagnosticMod(modId);
                throw NibConfigControls.Schema("ini-script-type", "seen=" +
                    (script == null ? "null" : script.GetType().FullName) +
                    " expected=" + profile.scriptType);
            }
            foreach (NibIniBindings.Entry entry in profile.entries)
            {
                // Keys and sections are stored encoded in the profile and are decoded against the
                // script's own assembly.
                string key = NibConfigControls.Decode(script.GetType().Assembly, entry.key);
                string section = NibConfigControls.Decode(script.GetType().Assembly, entry.section);
                string label = ReviewedLabel(section, key);
                if (label == null) continue;
                FieldInfo field = script.GetType().GetField(entry.field, All);
                FieldInfo iniField = script.GetType().GetField(entry.iniField, All);
                object ini = iniField == null ? null : iniField.GetValue(script);
                // A missing or non-bool field, or an absent or differently typed ini object, is
                // reported as OPTIONS_NOT_READY rather than as a schema error.
                if (field == null || field.FieldType != typeof(bool) || ini == null ||
                    ini.GetType().FullName != entry.iniType)
                    throw new InvalidOperationException("OPTIONS_NOT_READY");
                // embeddedPath picks the overload: the reader takes (section, key, default), plus
                // a fourth string path otherwise. The writer takes (section, key, bool value),
                // plus the path otherwise.
                MethodInfo read = ini.GetType().GetMethod(
                    entry.read, All, null, entry.embeddedPath
                    ? new[] { typeof(string), typeof(string), typeof(string) }
                    : new[] { typeof(string), typeof(string), typeof(string), typeof(string) }, null);
                MethodInfo write = ini.GetType().GetMethod(
                    entry.write, All, null, entry.embeddedPath
                    ? new[] { typeof(string), typeof(string), typeof(bool) }
                    : new[] { typeof(string), typeof(string), typeof(bool), typeof(string) }, null);
                FieldInfo pathField = string.IsNullOrEmpty(entry.iniPathField) ? null :
                    ini.GetType().GetField(entry.iniPathField, All);
                // The path field may be declared string or object. If an object field holds a
                // non-string, Path ends up null and every later HasPath check fails.
                if (read == null || read.ReturnType != typeof(string) || write == null ||
                    write.ReturnType != typeof(void) || pathField == null ||
                    (pathField.FieldType != typeof(string) && pathField.FieldType != typeof(object)))
                {
                    NibConfigControls.SetDiagnosticMod(modId);
                    throw NibConfigControls.Schema("ini-methods", "field=" + Code(entry.field) +
                        " read=" + (read == null ? "missing" : read.ReturnType.FullName) +
                        " write=" + (write == null ? "missing" : write.ReturnType.FullName) +
                        " path=" + (pathField == null ? "missing" : pathField.FieldType.FullName));
                }
                // Id is "ini:" plus the hex of the field name, so it stays the same across
                // resolves and Invoke can match it.
                items.Add(new Resolved { Id = "ini:" + Code(entry.field), Label = label, Key = key,
                    Section = section, Ini = ini, Field = field, Read = read, Write = write,
                    PathField = pathField, Path = pathField.GetValue(ini) as string });
            }
            return items;
        }

        /// <summary>
        /// Reads with a sentinel default. The sentinel, null, or any trimmed text other than 1, 0,
        /// true or false (case-insensitive) gives null, meaning unknown. The path is checked after
        /// the call too, so a path change during the read throws instead of returning a value.
        /// </summary>
        internal static bool? Stored(Resolved r)
        {
            RequirePath(r);
            string raw = r.Read.Invoke(r.Ini, r.Read.GetParameters().Length == 3 ?
                new object[] { r.Section, r.Key, "__LANLEFEN_MISSING__" }
                : new object[] { r.Section, r.Key, "__LANLEFEN_MISSING__", r.Path }) as string;
            RequirePath(r);
            if (raw == null) return null;
            raw = raw.Trim();
            if (raw == "1" || raw.Equals("true", StringComparison.OrdinalIgnoreCase)) return true;
            if (raw == "0" || raw.Equals("false", StringComparison.OrdinalIgnoreCase)) return false;
            return null;
        }

        internal static List<object> Controls(object script, string modId)
        {
            List<object> controls = new List<object>();
            foreach (Resolved r in Resolve(script, modId))
            {
                // The shown value comes from the script field, not the ini. enabled is true only
                // when the path holds and the ini has a parsable bool.
                bool value = (bool)r.Field.GetValue(script);
                bool enabled = false;
                bool? stored;
                if (HasPath(r))
                {
                    stored = Stored(r);
                    enabled = stored.HasValue;
                }
                controls.Add(new Dictionary<string, object> {
                    { "id", r.Id }, { "label", r.Label }, { "path", new[] { "Tùy chọn" } },
                    { "kind", "bool" }, { "enabled", enabled }, { "valueKnown", true },
                    { "value", value }, { "applyMode", "live" } });
            }
            return controls;
        }

        internal static object Invoke(object script, string modId, string id, object value)
        {
            // Only a boxed bool is accepted, and the id must match an option from a fresh resolve.
            if (!(value is bool)) throw new InvalidOperationException("OPTION_VALUE_INVALID");
            Resolved r = Resolve(script, modId).Find(e => e.Id == id);
            if (r == null) throw new InvalidOperationException("CONTROL_NOT_SUPPORTED");
            return Apply(script, r, (bool)value);
        }

        /// <summary>
        /// Refuses to run when the stored state is unknown, because rollback needs it. Steps: write
        /// the ini, verify the read-back, set the field, verify the field. On any exception it
        /// restores the field, then the ini, and re-reads. A mismatch there throws
        /// OPTION_ROLLBACK_FAILED in place of the original exception; otherwise the original is
        /// rethrown.
        /// </summary>
        internal static object Apply(object script, Resolved r, bool value)
        {
            bool? oldStored = Stored(r);
            if (oldStored == null) throw new InvalidOperationException("OPTION_STATE_UNKNOWN");
            bool oldField = (bool)r.Field.GetValue(script);
            try
            {
                Write(r, value);
                bool? stored = Stored(r);
                if (stored != value) throw new InvalidOperationException("OPTION_UNVERIFIED");
                r.Field.SetValue(script, value);
                if (!object.Equals(r.Field.GetValue(script), value))
                    throw new InvalidOperationException("OPTION_UNVERIFIED");
                return new { ok = true, previous = oldField, value = value };
            }
            catch
            {
                r.Field.SetValue(script, oldField);
                Write(r, oldStored.Value);
                bool? stored = Stored(r);
                if (stored != oldStored) throw new InvalidOperationException("OPTION_ROLLBACK_FAILED");
                throw;
            }
        }

        static void Write(Resolved r, bool value)
        {
            RequirePath(r);
            // Passes the path as a fourth argument only when the resolved writer takes four
            // parameters.
            r.Write.Invoke(r.Ini, r.Write.GetParameters().Length == 3 ?
                new object[] { r.Section, r.Key, value }
                : new object[] { r.Section, r.Key, value, r.Path });
            RequirePath(r);
        }

        static bool HasPath(Resolved r)
        {
            // True when a non-blank path was captured and the ini object's path field still holds
            // exactly that string, compared ordinally.
            return r != null && r.PathField != null && !string.IsNullOrWhiteSpace(r.Path) &&
                string.Equals(r.PathField.GetValue(r.Ini) as string, r.Path, StringComparison.Ordinal);
        }
        static void RequirePath(Resolved r)
        {
            if (!HasPath(r)) throw new InvalidOperationException("OPTION_PATH_UNKNOWN");
        }
    }
}
