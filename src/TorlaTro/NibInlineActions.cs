/*
 * Lists a supported mod script's special-attack options as action controls and sets the one
 * chosen. A schema names the fields, types and methods to walk: script, then a controller that
 * must point back to the script, then wheel, categories and items. The schema is either registered
 * at runtime under id and uppercased hash, or is the built-in one for a single id/hash pair.
 * Resolve builds a Live snapshot holding the getter, the setter and de-duplicated choices with
 * their ring and item numbers. Controls marks the current choice, and Invoke maps a wheel row id
 * or an enum name to a value, sets it and reads it back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace TorlaTro
{
    internal static class NibInlineActions
    {
        /// <summary>
        /// Instance members of any visibility only; static fields and methods are not found.
        /// </summary>
        private const BindingFlags All =
            BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

        /// <summary>
        /// Built-in schema, used only for the one id/hash pair in Reviewed. Names are matched
        /// verbatim, and the get and set methods must also carry these exact metadata tokens.
        /// </summary>
        private static readonly Schema Superman = new Schema {
            ScriptType = "́̎.́̍",
            Controller = "̏̃",
            ControllerType = "́̎.́̍+̃̔̋",
            BackReference = "̖̄̅",
            Wheel = "̄̆̀",
            WheelType = "̒̃.̒̂+̗̈́",
            Categories = "̈̅̈",
            CategoryType = "̒̃.̒̂+̗̈́+̘̍̈",
            Items = "̘̍̒",
            ItemType = "̒̃.̒̂+̗̈́+̖̘̍",
            Id = "̗̍̎",
            Labels = "̗̍̈",
            EnumType = "́̎.́̍+TSpecialAttack",
            Get = "̄̅̏",
            Set = "̄̅̐",
            GetToken = 0x06000113,
            SetToken = 0x06000114
        };

        /// <summary>
        /// Lock object guarding the enhanced dictionary, so registrations and lookups do not race.
        /// </summary>
        private static readonly object enhancedGate = new object();
        private static readonly Dictionary<string, Schema> enhanced =
            new Dictionary<string, Schema>(StringComparer.Ordinal);

        internal static void RegisterEnhanced(string id, string hash, Schema schema)
        {
            lock (enhancedGate)
            {
                // The key is id, "|", then the hash uppercased, with null treated as empty. A
                // later registration for the same pair replaces the earlier one.
                enhanced[id + "|" + (hash ?? "").ToUpperInvariant()] = schema;
            }
        }

        internal sealed class Schema
        {
            internal string ScriptType, Controller, ControllerType, BackReference;
            internal string Wheel, WheelType, Categories, CategoryType, Items, ItemType;
            internal string Id, Labels, EnumType, Get, Set;
            internal int GetToken, SetToken;
        }

        /// <summary>
        /// Registered schemas are checked first; since the hash is uppercased, that lookup ignores
        /// hash case. The built-in fallback needs an exact-case hash match.
        /// </summary>
        private static Schema Reviewed(string id, string hash)
        {
            lock (enhancedGate)
            {
                Schema registered;
                if (enhanced.TryGetValue(id + "|" +
                    (hash ?? "").ToUpperInvariant(), out registered))
                    return registered;
            }
            return id == "nib_superman_v2" &&
                hash == "95BEBCCFB86CDC47029AABDC2014226EF7D6CD3B42D223B5F04485CE195BB568"
                ? Superman : null;
        }

        internal static bool Handles(string id, string hash, string control)
        {
            // True only for "skill:special" or ids starting with "wheel:", and only when a schema
            // exists for the mod.
            return control != null && Reviewed(id, hash) != null &&
                (control == "skill:special" || IsWheelId(control));
        }

        static bool IsWheelId(string control)
        {
            return control.StartsWith("wheel:", StringComparison.Ordinal);
        }

        /// <summary>
        /// Ring 2 and number 15 give "wheel:2:15". The invariant culture keeps the digits and minus
        /// sign the same on every locale.
        /// </summary>
        internal static string RowId(int ring, long number)
        {
            return "wheel:" + ring.ToString(CultureInfo.InvariantCulture) + ":" +
                number.ToString(CultureInfo.InvariantCulture);
        }

        static object Read(object owner, string field)
        {
            // A null owner or a missing field both throw ACTION_SCHEMA_CHANGED.
            FieldInfo f = owner == null ? null : owner.GetType().GetField(field, All);
            if (f == null) throw new InvalidOperationException("ACTION_SCHEMA_CHANGED");
            return f.GetValue(owner);
        }

        /// <summary>
        /// Underscores become spaces, and a space is inserted before an uppercase letter or a digit
        /// that starts a new run. The first letter of each word is uppercased. For example,
        /// "fireBall2" gives "Fire Ball 2" and "FIRE_BALL" gives "FIRE BALL". Leading or trailing
        /// spaces are trimmed.
        /// </summary>
        internal static string Humanize(string key)
        {
            StringBuilder s = new StringBuilder();
            for (int i = 0; i < key.Length; i++)
            {
                char c = key[i];
                if (c == '_') { s.Append(' '); continue; }
                if (i > 0 && char.IsUpper(c) && !char.IsUpper(key[i - 1]) && key[i - 1] != '_')
                    s.Append(' ');
                else if (i > 0 && char.IsDigit(c) && !char.IsDigit(key[i - 1]) && key[i - 1] != '_')
                    s.Append(' ');
                s.Append(s.Length == 0 || s[s.Length - 1] == ' '
                    ? char.ToUpperInvariant(c) : c);
            }
            return s.ToString().Trim();
        }

        /// <summary>
        /// Choices, Numbers and Rings are parallel lists: index i of each describes the same
        /// choice.
        /// </summary>
        sealed class Live
        {
            internal object Controller;
            internal Type Enum;
            internal MethodInfo Get, Set;
            internal List<object> Choices;
            internal List<long> Numbers = new List<long>();
            internal List<int> Rings = new List<int>();
        }

        private static Live Resolve(object script, Schema s)
        {
            // A null controller or wheel returns null, meaning not available yet; every other
            // mismatch throws.
            if (script == null || script.GetType().FullName != s.ScriptType)
                throw new InvalidOperationException("ACTION_SCHEMA_CHANGED");
            object c = Read(script, s.Controller);
            if (c == null) return null;
            if (c.GetType().FullName != s.ControllerType ||
                Read(c, s.BackReference) != script)
                throw new InvalidOperationException("ACTION_SCHEMA_CHANGED");
            object wheel = Read(c, s.Wheel);
            if (wheel == null) return null;
            if (wheel.GetType().FullName != s.WheelType)
                throw new InvalidOperationException("ACTION_SCHEMA_CHANGED");
            // Passing true makes GetType throw if the enum type is missing from the script's
            // assembly.
            Type enumType = script.GetType().Assembly.GetType(s.EnumType, true);
            if (!enumType.IsEnum) throw new InvalidOperationException("ACTION_SCHEMA_CHANGED");
            MethodInfo get = c.GetType().GetMethod(s.Get, All, null, Type.EmptyTypes, null);
            MethodInfo set = c.GetType().GetMethod(s.Set, All, null,
                new[] { enumType }, null);
            // Requiring the exact metadata tokens pins get and set to specific method definitions,
            // not just matching signatures.
            if (get == null || set == null || get.ReturnType != enumType ||
                set.ReturnType != typeof(void) || get.MetadataToken != s.GetToken ||
                set.MetadataToken != s.SetToken)
                throw new InvalidOperationException("ACTION_SCHEMA_CHANGED");
            IList categories = Read(wheel, s.Categories) as IList;
            // At most 256 categories, and at most 256 items in total across all categories.
            if (categories == null || categories.Count > 256)
                throw new InvalidOperationException("ACTION_SCHEMA_CHANGED");
            List<object> choices = new List<object>();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            int total = 0; List<long> numbers = new List<long>();
            List<int> ringIds = new List<int>();
            // ring is the zero-based category index. It advances for every category, even one
            // whose items are all skipped.
            int ring = -1;
            foreach (object category in categories)
            {
                ring++;
                if (category == null || category.GetType().FullName != s.CategoryType)
                    throw new InvalidOperationException("ACTION_SCHEMA_CHANGED");
                IList items = Read(category, s.Items) as IList;
                if (items == null) throw new InvalidOperationException("ACTION_SCHEMA_CHANGED");
                foreach (object item in items)
                {
                    if (++total > 256 || item == null ||
                        item.GetType().FullName != s.ItemType)
                        throw new InvalidOperationException("ACTION_SCHEMA_CHANGED");
                    object raw = Read(item, s.Id);
                    // The item id must be a boxed long that fits in an int, because the enum value
                    // is built from an int.
                    if (!(raw is long)) throw new InvalidOperationException("ACTION_SCHEMA_CHANGED");
                    long number = (long)raw;
                    if (number < int.MinValue || number > int.MaxValue)
                        throw new InvalidOperationException("ACTION_SCHEMA_CHANGED");
                    object option = Enum.ToObject(enumType, (int)number);
                    // Undefined enum values are skipped. Duplicate names are skipped too, so the
                    // first occurrence keeps its ring and number.
                    if (!Enum.IsDefined(enumType, option)) continue;
                    string name = option.ToString();
                    if (!seen.Add(name)) continue;
                    IList labels = Read(item, s.Labels) as IList;
                    if (labels == null)
                        throw new InvalidOperationException("ACTION_SCHEMA_CHANGED");
                    List<string> parts = new List<string>();
                    // Blank labels are dropped, and any label containing a control character
                    // aborts the whole resolve.
                    foreach (object candidate in labels)
                    {
                        string text = candidate as string;
                        if (string.IsNullOrWhiteSpace(text)) continue;
                        foreach (char ch in text)
                            if (char.IsControl(ch))
                                throw new InvalidOperationException("ACTION_SCHEMA_CHANGED");
                        parts.Add(text.Trim());
                    }
                    // Hide assets from the visible name, as the game does.
                    parts.RemoveAll(t => t.IndexOf('\\') >= 0 || t.IndexOf('/') >= 0 ||
                        t.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ||
                        t.EndsWith(".dds", StringComparison.OrdinalIgnoreCase));
                    // Remaining labels are joined with spaces. If none remain, the humanized enum
                    // name is used, and the result is cut to 240 characters.
                    string visible = String.Join(" ", parts.ToArray());
                    if (visible.Length == 0) visible = Humanize(name);
                    if (visible.Length > 240) visible = visible.Substring(0, 240);
                    choices.Add(new Dictionary<string, object> {
                        { "value", name }, { "label", visible } });
                    numbers.Add(number);
                    ringIds.Add(ring);
                }
            }
            return new Live { Controller = c, Enum = enumType, Get = get, Set = set,
                Choices = choices, Numbers = numbers, Rings = ringIds };
        }

        internal static List<object> Controls(object script, string id, string hash,
            bool known, bool active)
        {
            Schema s = Reviewed(id, hash);
            return s == null ? new List<object>() : Controls(script, s, known, active);
        }

        internal static List<object> Controls(object script, Schema s,
            bool known, bool active)
        {
            List<object> controls = new List<object>();
            // Nothing is listed unless both known and active are true.
            if (!known || !active) return controls;
            Live live = Resolve(script, s);
            if (live == null || live.Choices.Count == 0) return controls;
            // The current value is compared by enum name. A row is on only when its name matches,
            // so no row is on if the current value is not among the choices.
            string current = live.Get.Invoke(live.Controller, null).ToString();
            for (int i = 0; i < live.Choices.Count; i++)
            {
                var choice = (Dictionary<string, object>)live.Choices[i];
                string value = (string)choice["value"];
                // The humanized enum name is preferred; the joined item label is used only when
                // that comes out empty.
                string label = Humanize(value);
                if (label.Length == 0) label = (string)choice["label"];
                controls.Add(new Dictionary<string, object> {
                    { "id", RowId(live.Rings[i], live.Numbers[i]) },
                    { "label", label }, { "path", new[] { "Kỹ năng" } },
                    { "quickGroup", "skills" },
                    { "kind", "action" }, { "enabled", true }, { "valueKnown", true },
                    { "value", value == current }, { "applyMode", "live" } });
            }
            return controls;
        }

        internal static void Invoke(object script, string id, string hash,
            string controlId, object value, bool known, bool active)
        {
            Schema s = Reviewed(id, hash);
            if (s == null) throw new InvalidOperationException("CONTROL_NOT_SUPPORTED");
            Invoke(script, s, controlId, value, known, active);
        }

        internal static void Invoke(object script, Schema s, string controlId, object value,
            bool known, bool active)
        {
            // "skill:special" treats value as an enum name directly; the known and active check
            // for it happens in the inner overload.
            if (controlId == "skill:special")
            {
                Invoke(script, s, value, known, active);
                return;
            }
            if (!known || !active)
                throw new InvalidOperationException("SUIT_REQUIRED");
            if (controlId == null || !IsWheelId(controlId))
                throw new InvalidOperationException("CONTROL_NOT_SUPPORTED");
            Live live = Resolve(script, s);
            if (live == null)
                throw new InvalidOperationException("CONTROL_NOT_SUPPORTED");
            string name = null;
            // Maps a wheel id back to a name by recomputing row ids from a fresh resolve, so a
            // stale id after a layout change gives CONTROL_NOT_SUPPORTED.
            for (int i = 0; i < live.Choices.Count; i++)
            {
                if (RowId(live.Rings[i], live.Numbers[i]) == controlId)
                    { name = (string)((Dictionary<string, object>)live.Choices[i])["value"]; break; }
            }
            if (name == null)
                throw new InvalidOperationException("CONTROL_NOT_SUPPORTED");
            Invoke(script, s, name, known, active);
        }

        /// <summary>
        /// value must be a string equal to one of the resolved choice names, and Enum.Parse is
        /// case-sensitive.
        /// </summary>
        internal static void Invoke(object script, Schema s, object value,
            bool known, bool active)
        {
            if (!known || !active)
                throw new InvalidOperationException("SUIT_REQUIRED");
            if (!(value is string)) throw new InvalidOperationException("OPTION_VALUE_INVALID");
            Live live = Resolve(script, s);
            if (live == null || !live.Choices.Exists(c =>
                    (string)((Dictionary<string, object>)c)["value"] == (string)value))
                throw new InvalidOperationException("OPTION_VALUE_INVALID");
            object wanted = Enum.Parse(live.Enum, (string)value, false);
            object current = live.Get.Invoke(live.Controller, null);
            // Does nothing if the value is already current. Otherwise it calls the setter, and the
            // getter must then return the wanted value or ACTION_RESULT_UNVERIFIED is thrown.
            if (Object.Equals(current, wanted)) return;
            live.Set.Invoke(live.Controller, new[] { wanted });
            if (!Object.Equals(live.Get.Invoke(live.Controller, null), wanted))
                throw new InvalidOperationException("ACTION_RESULT_UNVERIFIED");
        }
    }
}
