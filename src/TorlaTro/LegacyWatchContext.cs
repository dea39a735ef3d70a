/*
 * Exposes reflected controls for two specific scripts as menu dictionaries and performs their
 * actions with checks afterwards. LegacyWatchContext reads the script's current target object.
 * While a flag on that target is true, it offers an info entry showing the target's mode plus
 * cycle and execute actions. Its Invoke rechecks several script and target fields, calls a method,
 * then confirms that a field changed. LegacyCriminalControls maps items whose profile value equals
 * one of nine category constants to an action. Its Invoke passes the matched category to a script
 * method that must add exactly one element to an empty list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using GTA;
using GTA.Native;

namespace TorlaTro
{
    static internal class LegacyWatchContext
    {
        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Static |
                                   BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Looks on the owner's runtime type and throws LEGACY_SCHEMA when the field is missing.
        /// </summary>
        static object Read(object owner, string name)
        {
            FieldInfo field = owner.GetType().GetField(name, Flags);
            if (field == null) throw new InvalidOperationException("LEGACY_SCHEMA");
            return field.GetValue(owner);
        }
        /// <summary>
        /// Matches only a parameterless method and returns its boxed result, which callers compare
        /// with true.
        /// </summary>
        static object Call(object owner, string name)
        {
            MethodInfo method = owner.GetType().GetMethod(name, Flags, null, Type.EmptyTypes, null);
            if (method == null) throw new InvalidOperationException("LEGACY_SCHEMA");
            return method.Invoke(owner, null);
        }
        /// <summary>
        /// Null means there is no target. A non-null value must be of the named nested type inside
        /// the script's own type, otherwise LEGACY_SCHEMA is thrown.
        /// </summary>
        static object Target(object script)
        {
            object target = Read(script, "ᡱᙋ");
            if (target != null && target.GetType().FullName != script.GetType().FullName + "+ᝪᙋ")
                throw new InvalidOperationException("LEGACY_SCHEMA");
            return target;
        }
        /// <summary>
        /// Ties ids to this target instance by identity hash, for example watchctx:2b1c9f:. An id
        /// built for an earlier target object normally fails Invoke's prefix check.
        /// </summary>
        static string Prefix(object target)
        {
            return "watchctx:" + RuntimeHelpers.GetHashCode(target).ToString("x") + ":";
        }

        /// <summary>
        /// Returns an empty list, not null, for other mods or when there is no active target.
        /// </summary>
        internal static List<Dictionary<string, object>> Controls(object script, string mod)
        {
            List<Dictionary<string, object>> result = new List<Dictionary<string, object>>();
            if (mod != "nib_watchdogs_hacks") return result;
            object target = Target(script);
            if (target != null && object.Equals(Read(target, "ᤩ"), true)) {
                object mode = Read(target, "᥇");
                if (mode == null || !mode.GetType().IsEnum)
                    throw new InvalidOperationException("LEGACY_SCHEMA");
                // Read-only info entry. Its value is the mode enum's constant name, or an empty
                // string when the value has no named constant.
                result.Add(new Dictionary<string, object> {
                    { "id", Prefix(target) + "mode" }, { "label", "Thao tác hack hiện tại" },
                    { "path", new[] { "Hack theo mục tiêu" } }, { "kind", "info" },
                    { "enabled", false }, { "readOnly", true }, { "valueKnown", true },
                    { "value", Enum.GetName(mode.GetType(), mode) ?? "" } });
                // Both actions share the info entry's path and differ only in id suffix and label.
                foreach (string action in new[] { "cycle", "execute" })
                    result.Add(new Dictionary<string, object> {
                        { "id", Prefix(target) + action },
                        { "label", action == "cycle" ? "Đổi hành động hack" : "Hack mục tiêu hiện tại" },
                        { "path", new[] { "Hack theo mục tiêu" } }, { "kind", "action" },
                        { "enabled", true }, { "readOnly", false }, { "valueKnown", false },
                        { "applyMode", "live" } });
            }
            return result;
        }
        /// <summary>
        /// Prefix test used for routing ids; a null id is not recognized.
        /// </summary>
        internal static bool Recognizes(string id)
        {
            return id != null && id.StartsWith("watchctx:", StringComparison.Ordinal);
        }
        /// <summary>
        /// Rechecks the conditions Controls used, adds two script-level checks that must yield
        /// true, and requires the id to carry the current target's prefix. A stale or disabled
        /// control therefore throws MENU_CONTROL_UNAVAILABLE.
        /// </summary>
        internal static void Invoke(object script, string mod, string id, object value)
        {
            if (value != null) throw new InvalidOperationException("OPTION_VALUE_INVALID");
            if (mod != "nib_watchdogs_hacks")
                throw new InvalidOperationException("MENU_CONTROL_UNAVAILABLE");
            object target = Target(script);
            if (target == null || !object.Equals(Read(target, "ᤩ"), true) ||
                !id.StartsWith(Prefix(target), StringComparison.Ordinal) ||
                !object.Equals(Read(script, "ᠱᙋ"), true) || !object.Equals(Call(script, "ឧᙋ"), true))
                throw new InvalidOperationException("MENU_CONTROL_UNAVAILABLE");
            // The rest of the id after the prefix is the action, for example watchctx:2b1c9f:cycle
            // gives cycle.
            string action = id.Substring(Prefix(target).Length);
            if (action == "cycle") {
                // Cycling is allowed only when another enum field of the target names one of the
                // four listed constants. Success requires the target to stay the same object and
                // the mode field to change.
                object mode = Read(target, "ᥥ");
                if (mode == null || !mode.GetType().IsEnum)
                    throw new InvalidOperationException("LEGACY_SCHEMA");
                string text = Enum.GetName(mode.GetType(), mode);
                if (text != "money" && text != "train" && text != "car" && text != "traffic_lights")
                    throw new InvalidOperationException("MENU_CONTROL_UNAVAILABLE");
                object old = Read(target, "᥇");
                Call(script, "ដᙋ");
                if (Target(script) != target || object.Equals(Read(target, "᥇"), old))
                    throw new InvalidOperationException("RESULT_UNVERIFIED");
            } else if (action == "execute") {
                // Execution requires a finite hackCount strictly greater than hackedCount: 3 and 2
                // pass, while 2 and 2 fail. It also needs a true result from the target's
                // parameterless check, and two script flags that are not true.
                double hackCount = Convert.ToDouble(Read(script, "ᡳᙋ"));
                short hackedCount = Convert.ToInt16(Read(target, "ᤫ"));
                if (double.IsNaN(hackCount) || double.IsInfinity(hackCount) || hackedCount < 0 ||
                    hackCount - hackedCount <= 0 || !object.Equals(Call(target, "ᥝ"), true) ||
                    object.Equals(Read(script, "ᥓᙋ"), true) || object.Equals(Read(script, "\u196Eᙋ"), true))
                    throw new InvalidOperationException("MENU_CONTROL_UNAVAILABLE");
                // The DateTime field must change across the call and another target flag must end
                // up true, otherwise RESULT_UNVERIFIED is thrown.
                object old = Read(target, "\u196F");
                if (!(old is DateTime)) throw new InvalidOperationException("LEGACY_SCHEMA");
                Call(target, "ᥱ");
                if (object.Equals(Read(target, "\u196F"), old) || !object.Equals(Read(target, "\u180Bᙋ"), true))
                    throw new InvalidOperationException("RESULT_UNVERIFIED");
            } else throw new InvalidOperationException("MENU_CONTROL_UNAVAILABLE");
        }
    }

    /// <summary>
    /// Offers one action per matching item for a single script and calls a script method with the
    /// matched category string.
    /// </summary>
    static internal class LegacyCriminalControls
    {
        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Static |
                                   BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// Constant names resolved through LegacyMappedOptions.Constant. A category's index here
        /// becomes the last part of its id.
        /// </summary>
        internal static readonly string[] Categories = {
            "ᢝ", "ᢣ", "ᢩ", "\u18AF", "ᣃ", "ᣉ", "ᣏ", "ᣕ", "ᣛ" };
        /// <summary>
        /// For example, index 2 gives crimeprofile:&lt;item id minus its first five
        /// characters&gt;:2.
        /// </summary>
        static string Id(LegacyMenuSchema.ItemContext item, int index)
        {
            return "crimeprofile:" + item.Id.Substring(5) + ":" + index.ToString();
        }
        /// <summary>
        /// Prefix test used to route ids to this class.
        /// </summary>
        internal static bool Recognizes(string id) { return id.StartsWith("crimeprofile:", StringComparison.Ordinal); }
        /// <summary>
        /// Only items under the given root whose key starts with the constant's value qualify.
        /// Their profile must be a non-empty string equal to one category constant, and the first
        /// match yields a single action entry.
        /// </summary>
        internal static List<Dictionary<string, object>> Map(
            object script, string mod, LegacyMenuSchema schema, LegacyMenuSchema.ItemContext item)
        {
            if (mod != "nib_criminalsv" || item.Root != "ᙋ" ||
                !item.Key.StartsWith(LegacyMappedOptions.Constant(script, "\u196F"), StringComparison.Ordinal))
                return null;
            string value = schema.Profile(item) as string;
            if (string.IsNullOrEmpty(value)) return null;
            for (int i = 0; i < Categories.Length; i++)
                if (value == LegacyMappedOptions.Constant(script, Categories[i]))
                    return new List<Dictionary<string, object>> { new Dictionary<string, object> {
                        { "id", Id(item, i) }, { "label", item.Label }, { "path", item.Path },
                        { "kind", "action" }, { "enabled", true }, { "readOnly", false },
                        { "valueKnown", false }, { "applyMode", "live" } } };
            return null;
        }
        internal static void Invoke(object script, string mod,
                                    LegacyMenuSchema schema, string id, object value)
        {
            if (value != null) throw new InvalidOperationException("OPTION_VALUE_INVALID");
            string category = null;
            // Finds the item by building controls again. Only the first control is compared, since
            // Map returns at most one, and a duplicate match throws LEGACY_SCHEMA.
            schema.InspectDetailed(script, item => {
                List<Dictionary<string, object>> controls = Map(script, mod, schema, item);
                if (controls != null && (string)controls[0]["id"] == id) {
                    if (category != null) throw new InvalidOperationException("LEGACY_SCHEMA");
                    category = (string)schema.Profile(item);
                }
                return controls;
            });
            if (category == null) throw new InvalidOperationException("MENU_CONTROL_UNAVAILABLE");
            // A missing list field or a value that is not an IList throws LEGACY_SCHEMA.
            FieldInfo listField = script.GetType().GetField("ᡈᙉ", Flags);
            IList list = listField == null ? null : listField.GetValue(script) as IList;
            if (list == null) throw new InvalidOperationException("LEGACY_SCHEMA");
            // The list must be empty before the call, otherwise MENU_CONTROL_UNAVAILABLE is
            // thrown.
            if (list.Count != 0) throw new InvalidOperationException("MENU_CONTROL_UNAVAILABLE");
            MethodInfo method = script.GetType().GetMethod("មᙉ", Flags, null, new[] { typeof(string) }, null);
            if (method == null || method.ReturnType != typeof(void))
                throw new InvalidOperationException("LEGACY_SCHEMA");
            method.Invoke(script, new object[] { category });
            // Afterwards the list must hold exactly one element whose string field equals the
            // category passed in.
            if (list.Count != 1) throw new InvalidOperationException("RESULT_UNVERIFIED");
            FieldInfo actual = list[0].GetType().GetField("ᝅ", Flags);
            if (actual == null || actual.FieldType != typeof(string) || !object.Equals(actual.GetValue(list[0]), category))
                throw new InvalidOperationException("RESULT_UNVERIFIED");
        }
    }
}
