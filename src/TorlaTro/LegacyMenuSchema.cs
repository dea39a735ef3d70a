/*
 * Reads a mod script's menu objects through reflection using per-mod member names. It turns every
 * menu item into a read-only control dictionary and can write a value back into matching items.
 * For picks the member names by mod id. Menus yields the menu objects found on the script: fields
 * whose runtime type matches, plus an optional menu returned by a getter. InspectDetailed walks
 * menus, then groups, then items through Append, skipping text that matches a list of
 * account-related words and failing on oversized lists. Inspect and InspectDetailed let a caller
 * replace the generic control built for an item.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace TorlaTro
{
    /// <summary>
    /// Stores member names only; each method resolves them against the runtime type of the object
    /// it is given.
    /// </summary>
    internal sealed class LegacyMenuSchema
    {
        internal string MenuType;
        internal string MenuTitle;
        internal string Groups;
        internal string GroupTitle;
        internal string GroupItems;
        internal string ItemName = "name";
        internal string ItemCaption = "caption";
        internal string ItemValue = "value";
        internal string ItemObject = "obj";
        internal string ConfigMenuField;
        internal string ConfigMenuGetter;

        /// <summary>
        /// Includes static and private members, so Menus also scans static fields of the script.
        /// </summary>
        private const BindingFlags Fields = BindingFlags.Instance |
            BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Fills the group member names with "title" and "itens" and leaves the item names at their
        /// initializer defaults; passing null for groups makes each menu act as its own single
        /// group.
        /// </summary>
        internal static LegacyMenuSchema Named(
            string type,
            string title,
            string groups)
        {
            return new LegacyMenuSchema
            {
                MenuType = type,
                MenuTitle = title,
                Groups = groups,
                GroupTitle = "title",
                GroupItems = "itens"
            };
        }

        /// <summary>
        /// Returns null for any mod id not listed, so callers must handle a missing schema.
        /// </summary>
        internal static LegacyMenuSchema For(string mod)
        {
            switch (mod)
            {
                // These two mods get no Groups name, so their menu object itself holds the item
                // list.
                case "nib_quantum_break":
                case "nib_sharkomatic_gun":
                    return Named("TMenu", "title", null);
                case "nib_oblivion_drones":
                    return Named("TMenu", "sMenuTitle", "menus");
                case "nib_criminalsv":
                    return Named("ᠫ", "ᢇ", "ᡱ");
                case "nib_watchdogs_hacks":
                    return Named("ផ", "៥", "៝");
                case "nib_simple_custom_cam":
                    return Named("\u191F", "ᥭ", "ᥥ");
                case "nib_coffin_dance":
                    // These schemas also set ConfigMenuField and ConfigMenuGetter, which lets
                    // Menus add one more menu obtained by calling a method.
                    return new LegacyMenuSchema
                    {
                        MenuType = "́̌̇.́̌̆" ,
                        MenuTitle = "́̎̄",
                        Groups = "́̎̔",
                        GroupTitle = "̃̅̆",
                        GroupItems = "̃̅̄",
                        ItemName = "̃̄̊",
                        ItemCaption = "̃̄̋",
                        ItemValue = "̃̄̌",
                        ItemObject = "̃̄̏",
                        ConfigMenuField = "̃̎",
                        ConfigMenuGetter = "̃̎̒"
                    };
                case "nib_simple_meter":
                    return new LegacyMenuSchema
                    {
                        MenuType = "́̊̏.́̊̎",
                        MenuTitle = "́̌̌",
                        Groups = "́̍̃",
                        GroupTitle = "̃́̕",
                        GroupItems = "̃́̓",
                        ItemName = "̃́̀",
                        ItemCaption = "̃́́",
                        ItemValue = "̃́̂",
                        ItemObject = "̃́̅",
                        ConfigMenuField = "̃̈",
                        ConfigMenuGetter = "̃̋̈"
                    };
                default:
                    return null;
            }
        }

        /// <summary>
        /// Looks up the field on the object's runtime type with the broad flags and throws when it
        /// is absent, so a wrong name fails loudly instead of reading null.
        /// </summary>
        private static object Read(object owner, string field)
        {
            var info = owner.GetType().GetField(field, Fields);
            if (info == null) throw new MissingFieldException("LEGACY_MENU_SCHEMA");
            return info.GetValue(owner);
        }

        /// <summary>
        /// Any non-string value, null included, becomes the empty string.
        /// </summary>
        private static string Text(object value)
        {
            return value as string ?? "";
        }

        /// <summary>
        /// Case-insensitive substring test: "Login Settings" lowercases to "login settings",
        /// contains "login" and returns true, and so would any word containing a token, such as
        /// "tokens".
        /// </summary>
        private static bool Sensitive(string text)
        {
            text = text.ToLowerInvariant();
            foreach (var token in new[]
            {
                "patreon", "password", "activation", "login", "log in",
                "token", "license", "email", "e-mail", "account"
            })
            {
                if (text.Contains(token)) return true;
            }
            return false;
        }

        /// <summary>
        /// SHA-256 of the UTF-8 text as uppercase hex with the dashes removed, cut to its first 24
        /// hex digits (96 bits) to keep ids short.
        /// </summary>
        private static string Digest(string text)
        {
            using (var algorithm = SHA256.Create())
            {
                return BitConverter.ToString(
                        algorithm.ComputeHash(Encoding.UTF8.GetBytes(text)))
                    .Replace("-", "")
                    .Substring(0, 24);
            }
        }

        /// <summary>
        /// Adapts a mapper keyed only by item name to the ItemContext form: a non-null result has
        /// its label and path overwritten with the menu's and becomes a one-element list, while
        /// null keeps the generic control.
        /// </summary>
        internal List<Dictionary<string, object>> Inspect(
            object script,
            Func<string, Dictionary<string, object>> mapped = null)
        {
            return InspectDetailed(script, mapped == null ? (Func<ItemContext, List<Dictionary<string, object>>>)null :
                item =>
                {
                    var control = mapped(item.Key);
                    if (control == null) return null;
                    control["label"] = item.Label;
                    control["path"] = item.Path;
                    return new List<Dictionary<string, object>> { control };
                });
        }

        /// <summary>
        /// Reads the item's object member named by ItemObject from the raw menu item kept in the
        /// context.
        /// </summary>
        internal object Profile(ItemContext item)
        {
            return Read(item.Item, ItemObject);
        }

        /// <summary>
        /// Lazy iterator, so lookup failures surface only while the caller enumerates. The key is
        /// the field name, or "config:" plus ConfigMenuField for the getter menu.
        /// </summary>
        private IEnumerable<KeyValuePair<string, object>> Menus(object script)
        {
            foreach (var info in script.GetType().GetFields(Fields))
            {
                var value = info.GetValue(script);
                // Matches on the full type name string rather than a Type, since the schema only
                // knows names.
                if (value != null && value.GetType().FullName == MenuType)
                {
                    yield return new KeyValuePair<string, object>(info.Name, value);
                }
            }

            // Runs after the field scan, so the config menu comes last; if it is also stored in a
            // field it is yielded twice.
            if (ConfigMenuField != null)
            {
                // A null owner ends the sequence quietly, unlike a missing field, which throws in
                // Read.
                var owner = Read(script, ConfigMenuField);
                if (owner == null) yield break;
                // Null binder with Type.EmptyTypes selects the parameterless overload only.
                var getter = owner.GetType().GetMethod(
                    ConfigMenuGetter,
                    Fields,
                    null,
                    Type.EmptyTypes,
                    null);
                // Missing or static getters are rejected before Invoke, which passes the owner as
                // the instance.
                if (getter == null || getter.IsStatic)
                    throw new InvalidOperationException("LEGACY_MENU_SCHEMA");
                var value = getter.Invoke(owner, null);
                // A null result is skipped, but a non-null object of another type throws.
                if (value != null && value.GetType().FullName != MenuType)
                    throw new InvalidOperationException("LEGACY_MENU_SCHEMA");
                if (value != null)
                    yield return new KeyValuePair<string, object>(
                        "config:" + ConfigMenuField,
                        value);
            }
        }

        /// <summary>
        /// Returns the flat control list in menu, group and item order. The seen set stops a menu
        /// reached through two fields, or through a field and the getter, from being listed twice.
        /// </summary>
        internal List<Dictionary<string, object>> InspectDetailed(
            object script,
            Func<ItemContext, List<Dictionary<string, object>>> mapped)
        {
            var result = new List<Dictionary<string, object>>();
            var seen = new HashSet<object>();
            foreach (var entry in Menus(script))
            {
                var menu = entry.Value;
                if (!seen.Add(menu)) continue;
                var title = Text(Read(menu, MenuTitle));
                // A matching menu title drops the whole menu, all of its groups included.
                if (Sensitive(title)) continue;
                if (Groups == null)
                {
                    Append(result, menu, title, "", entry.Key, mapped);
                    continue;
                }

                // Groups must be an IList of at most 128 entries; a missing list counts as an
                // error, not as empty.
                var container = Read(menu, Groups) as IList;
                if (container == null || container.Count > 128)
                    throw new InvalidOperationException("LEGACY_MENU_LIMIT");
                for (var groupIndex = 0; groupIndex < container.Count; groupIndex++)
                {
                    var group = container[groupIndex];
                    // Root combines the field key and the group index, for example "mMenu:2", and
                    // feeds the item id digest in Append.
                    Append(result, group, title, Text(Read(group, GroupTitle)), entry.Key + ":" + groupIndex, mapped);
                }
            }
            return result;
        }

        /// <summary>
        /// Sets the value member of every item whose name equals key, in every menu and group. No
        /// match means no change and no error; values are stored as invariant strings, so true
        /// becomes "True" and 0.5 becomes "0.5".
        /// </summary>
        internal void UpdateValue(object script, string key, object value)
        {
            foreach (var entry in Menus(script))
            {
                var menu = entry.Value;
                IEnumerable groups = Groups == null ?
                    (IEnumerable)new[] { menu } : Read(menu, Groups) as IEnumerable;
                if (groups == null) throw new InvalidOperationException("LEGACY_MENU_SCHEMA");
                foreach (var group in groups)
                {
                    var items = Read(group, GroupItems) as IList;
                    if (items == null || items.Count > 1024)
                        throw new InvalidOperationException("LEGACY_MENU_LIMIT");
                    foreach (var item in items)
                    {
                        if (Text(Read(item, ItemName)) != key) continue;
                        var info = item.GetType().GetField(ItemValue, Fields);
                        // Only string-typed value members are written, matching how Append reads
                        // them through Text.
                        if (info == null || info.FieldType != typeof(string))
                            throw new InvalidOperationException("LEGACY_MENU_SCHEMA");
                        info.SetValue(item, Convert.ToString(value, CultureInfo.InvariantCulture));
                    }
                }
            }
        }

        /// <summary>
        /// Handed to the mapper for each item. Key is the raw item name, Id is the generic control
        /// id, and Item is the raw menu item that Profile reads from.
        /// </summary>
        internal sealed class ItemContext
        {
            internal string Root;
            internal string Key;
            internal string Label;
            internal string Id;
            internal string[] Path;
            internal object Item;
        }

        /// <summary>
        /// Builds one control per visible item in a group and appends either it or the mapper's
        /// replacement to result.
        /// </summary>
        private void Append(
            List<Dictionary<string, object>> result,
            object group,
            string title,
            string groupTitle,
            string root,
            Func<ItemContext, List<Dictionary<string, object>>> mapped)
        {
            // A matching group title skips the whole group before its items are read.
            if (Sensitive(groupTitle)) return;
            var items = Read(group, GroupItems) as IList;
            if (items == null || items.Count > 1024)
                throw new InvalidOperationException("LEGACY_MENU_LIMIT");
            // Path holds the menu title, then the group title when it differs, or a single
            // fallback label when both are blank.
            var path = new List<string>();
            if (!string.IsNullOrWhiteSpace(title)) path.Add(title);
            if (!string.IsNullOrWhiteSpace(groupTitle) && groupTitle != title)
                path.Add(groupTitle);
            if (path.Count == 0) path.Add("Tuỳ chọn");
            for (var index = 0; index < items.Count; index++)
            {
                var item = items[index];
                var name = Text(Read(item, ItemName));
                var caption = Text(Read(item, ItemCaption));
                var value = Text(Read(item, ItemValue));
                // An item is hidden if its name, caption or value matches a token, or if its
                // caption is blank.
                if (Sensitive(name) || Sensitive(caption) || Sensitive(value)) continue;
                if (string.IsNullOrWhiteSpace(caption)) continue;
                object scalar = value;
                var kind = "info";
                bool flag;
                double number;
                // bool.TryParse accepts "true" or "False" in any case; otherwise an invariant,
                // finite number such as "1.5" gives float 1.5. "NaN" and "1,5" stay "info"
                // strings, because thousands separators are not allowed by NumberStyles.Float.
                if (bool.TryParse(value, out flag))
                {
                    scalar = flag;
                    kind = "bool";
                }
                else if (double.TryParse(
                    value,
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out number) && !double.IsNaN(number) && !double.IsInfinity(number))
                {
                    scalar = number;
                    kind = "float";
                }
                var control = new Dictionary<string, object>
                {
                    { "id", "menu:" + Digest(root + "\n" + name + "\n" + index) },
                    { "label", caption.Trim() },
                    { "path", path.ToArray() },
                    { "kind", kind },
                    { "enabled", false },
                    { "readOnly", true },
                    { "valueKnown", value.Length > 0 }
                };
                // value is present only when the raw string is non-empty, matching valueKnown.
                if (value.Length > 0) control.Add("value", scalar);
                var splits = mapped == null ? null : mapped(new ItemContext
                {
                    Root = root.StartsWith("config:", StringComparison.Ordinal) ? "config:" + ConfigMenuField : root.Split(':')[0],
                    Key = name,
                    Label = caption.Trim(),
                    Path = path.ToArray(),
                    Item = item,
                    Id = (string)control["id"]
                });
                // A non-null mapper result replaces the generic control, and an empty list removes
                // the item from the output.
                if (splits != null) result.AddRange(splits); else result.Add(control);
                // Checked after each item, so the limit covers the whole result built so far
                // across all menus, not just this group.
                if (result.Count > NibMenuPaging.MaxItems)
                    throw new InvalidOperationException("LEGACY_MENU_LIMIT");
            }
        }
    }
}
