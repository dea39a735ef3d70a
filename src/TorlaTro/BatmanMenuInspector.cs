/*
 * Builds a read-only snapshot of the script's menus. It reflects over every instance field,
 * unwraps one wrapper type, and turns each distinct menu's items and options into control
 * descriptors. Names containing account-related words are replaced, and options with such words
 * are skipped. Each id combines the group's field name, a truncated hash of item name and option
 * type, and a duplicate counter. All ids are joined into a version string that is itself hashed.
 * Every control is emitted disabled with applyMode HANDLER_NOT_MAPPED.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace TorlaTro
{
    // Mirrors Batman's menu controller; account-related text is excluded.
    internal static class BatmanMenuInspector
    {
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private const string MenuType = "̃̅̃.̃̅̂";
        private const string ItemType = "̃̅̃.̃̅̂+̉̊̓";

        private static object Read(object owner, string field)
        {
            var f = owner.GetType().GetField(field, Flags);
            // Throws instead of returning null, so any renamed field aborts the whole snapshot
            // rather than producing a partial one.
            if (f == null) throw new MissingFieldException("BATMAN_MENU_SCHEMA_CHANGED");
            return f.GetValue(owner);
        }

        /// <summary>
        /// Null and non-string values both become "", which keeps the later ToLowerInvariant and
        /// concatenations from throwing.
        /// </summary>
        private static string Text(object value) { return value as string ?? ""; }

        private static bool Sensitive(string value)
        {
            // The match is a case-insensitive substring test, so "Blog Index" matches "log in" and
            // is treated as sensitive.
            value = value.ToLowerInvariant();
            string[] words = {"patreon","password","activation","login","log in","token","license","e-mail","email","logout"};
            foreach (string w in words) if (value.Contains(w)) return true;
            return false;
        }

        private static string Code(string value)
        {
            var b = new StringBuilder();
            // Writes every UTF-16 code unit as four hex digits, so "Ab" becomes "00410062". The
            // group id therefore contains only hex characters and never a ':'.
            foreach (char c in value) b.Append(((int)c).ToString("x4"));
            return b.ToString();
        }

        private static string Digest(string value)
        {
            using (var h = SHA256.Create()) {
                byte[] b = h.ComputeHash(Encoding.UTF8.GetBytes(value));
                // Keeps the first 24 hex characters, i.e. 12 of the 32 hash bytes, in lower case.
                return BitConverter.ToString(b).Replace("-", "").Substring(0, 24).ToLowerInvariant();
            }
        }

        internal static object Snapshot(object script)
        {
            if (script == null || script.GetType().FullName != "́̎.́̍") throw new InvalidOperationException("BATMAN_NOT_READY");
            var controls = new List<object>();
            var groups = new List<object>();
            var seen = new HashSet<object>();
            // Hash the complete semantic surface, not just the projected paths.
            var version = new StringBuilder("batman-1f72-menu-v1");
            foreach (FieldInfo rootField in script.GetType().GetFields(Flags)) {
                object menu = rootField.GetValue(script);
                // Unwraps one level of wrapper type to reach the menu it holds, so the menu type
                // check below sees the inner object.
                if (menu != null && menu.GetType().FullName == "̃̋̂.̃̋́+̊̆̒") menu = Read(menu, "̊̇̕");
                // The set uses default equality, so a menu reachable from two fields is listed
                // once, under whichever field is enumerated first.
                if (menu == null || menu.GetType().FullName != MenuType || !seen.Add(menu)) continue;
                string menuName = Text(Read(menu, "̃̈̃"));
                if (Sensitive(menuName)) menuName = "Batman";
                var items = Read(menu, "̃̉̂") as IList;
                if (items == null) continue;
                string groupId = Code(rootField.Name);
                groups.Add(new { id=groupId, label=menuName, count=items.Count });
                var seenPath = new Dictionary<string, int>();
                foreach (object item in items) {
                    string itemName = Text(Read(item, "̉̍̅"));
                    if (Sensitive(itemName)) itemName = "Batman";
                    var options = Read(item, "̉̍̃") as IList;
                    if (options == null) continue;
                    foreach (object o in options) {
                        if (o == null || o.GetType().FullName != ItemType) continue;
                        string type = Text(Read(o, "̉̋̄")), label = Text(Read(o, "̉̌̉"));
                        if (Sensitive(type) || Sensitive(label)) continue;
                        // Counts repeats per item name and type: the first gets suffix 0 and the
                        // next gets 1. Identical options therefore stay distinct, but their ids
                        // depend on list order.
                        int duplicate; seenPath.TryGetValue(itemName + "\n" + type, out duplicate); seenPath[itemName + "\n" + type] = duplicate + 1;
                        string id = groupId + ":" + Digest(itemName + "\n" + type) + ":" + duplicate;
                        version.Append("\n").Append(id);
                        // The unboxing casts throw if either field is null or not a bool, which
                        // aborts the snapshot.
                        bool range = (bool)Read(o, "̉̌̏"), floating = (bool)Read(o, "̉̌̐");
                        object current = Read(o, "̉̋̅");
                        // Only these primitive types are passed through. Any other value is
                        // reported as null with inspectable false.
                        bool valueOk = current is bool || current is int || current is double || current is float || current is short || current is byte;
                        // A range option becomes "float" or "int" according to the floating flag.
                        // Otherwise a bool value gives "bool" and anything else gives "info". Min,
                        // max and step are read only for ranges. functionValue throws if that
                        // field is null.
                        controls.Add(new {
                            id=id,
                            label=string.IsNullOrEmpty(label)?type:label,
                            path=new[] {string.IsNullOrEmpty(menuName)?groupId:menuName,itemName},
                            kind=range?(floating?"float":"int"):(current is bool?"bool":"info"),
                            enabled=false,
                            valueKnown=true,
                            applyMode="HANDLER_NOT_MAPPED",
                            inspectable=valueOk,
                            value=valueOk?current:null,
                            min=range?(double?)Convert.ToDouble(Read(o,"̉̌̒")):null,
                            max=range?(double?)Convert.ToDouble(Read(o,"̉̌̓")):null,
                            step=range?(double?)Convert.ToDouble(Read(o,"̉̌̑")):null,
                            functionType=type,
                            functionValue=Read(o,"̉̋̑").ToString()
                        });
                        // Checked after each add, so 5001 controls exist when the limit throws.
                        if (controls.Count > 5000) throw new InvalidOperationException("BATMAN_MENU_LIMIT");
                    }
                }
            }
            // semantic is true only when at least one option survived the type and sensitivity
            // filters.
            return new { game=BatmanAdapter.ModId, version=Digest(version.ToString()), semantic=controls.Count>0, controls=controls, groups=groups, mappings=BatmanMenuBindings.Snapshot(script), diagnostics=BatmanMenuDiagnostics.Snapshot(script) };
        }
    }
}
