/*
 * Lists and applies a mod's single special-power choice as toggle rows, using a reviewed table of
 * pins keyed by mod id and binary hash. Controls finds the pin, resolves the target enum field by
 * exact owner type name, declared-field ordinal, field name and enum type, then builds one row per
 * offered member and marks the current one. Invoke takes a row id back through the same
 * resolution. It either sets the field directly and re-reads it, or, for menu-select pins, writes
 * the mod's own menu selection fields and returns a deferred SelectWait that settles once the
 * power field follows. Menu pins read their members live from the mod's category/item lists
 * through a MenuLayout that must match on field counts, list positions and signature. One lock
 * guards the pin table, the layouts, the reflection caches and the diagnostic trace reported by
 * Diag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace TorlaTro
{
    /// <summary>Per-hash reviewed table of mods whose singular power choice lives in a pinned enum member, with mod-declared menu rows that toggle it.</summary>
    internal static class NibPowerSelect
    {
        /// <summary>
        /// DeclaredOnly keeps inherited fields out, so pinned ordinals count only the fields
        /// declared on the exact type being checked.
        /// </summary>
        private const BindingFlags Inst = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        private const BindingFlags Stat = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        /// <summary>
        /// Control ids are this prefix followed by the member's numeric value in invariant decimal,
        /// so the member with value 3 becomes "wpower:3"; Handles and the parsing in Invoke rely on
        /// this exact shape.
        /// </summary>
        private const string Prefix = "wpower:";
        /// <summary>
        /// Caps the rows taken from a menu scan and from the heuristic enum listing.
        /// </summary>
        private const int MaxRows = 64;

        /// <summary>Reviewed layout of the shared generated menu controller, keyed by its structural signature.</summary>
        private static readonly MenuLayout MenuA = new MenuLayout
        {
            Signature = "9f3ba1d5f1c8",
            MenuFields = 73,
            CategoryFields = 4,
            ItemFields = 27,
            CategoryLists = new int[] { 34, 35 },
            CurrentCategory = 50,
            CategoryItems = 2,
            ItemId = 7
        };

        /// <summary>
        /// Maps a structural signature to its layout. It starts with MenuA only, RegisterMenuLayout
        /// adds or replaces layouts, and ResetCaches puts it back to MenuA alone. MenuScan reads it
        /// under the lock.
        /// </summary>
        private static readonly Dictionary<string, MenuLayout> menuLayouts = new Dictionary<string, MenuLayout> { { MenuA.Signature, MenuA } };

        /// <summary>
        /// One pin. Owner selects the strategy: "script", "controller" or "static" write the enum
        /// field directly, "menu" and "menuselect" read members from the mod's menu, and
        /// "heuristic" searches the controller's assembly for the enum and field.
        /// </summary>
        internal sealed class Entry
        {
            internal string ModId, Hash, Owner, OwnerType, Field;
            /// <summary>
            /// Ordinal of the target among the owner type's declared fields sorted by metadata
            /// token. Resolve rejects the pin unless the field at this ordinal also has the pinned
            /// name and enum type.
            /// </summary>
            internal int Index;
            internal string EnumType;
            /// <summary>Pinned selectable member values in declaration order; the control Ids.</summary>
            internal long[] Offered;
            /// <summary>Owner=="menu": the field on the holder {script|controller} whose content is the mod's own category/item scroll schema (signature-pinned).</summary>
            internal string MenuField, MenuSignature;
            /// <summary>
            /// Ordinal passed with MenuField to NibWheelSkills.PinnedField to locate the menu
            /// object on its holder.
            /// </summary>
            internal int MenuIndex;
            /// <summary>
            /// When set, rows for a singular pin get the humanized MenuLabel text instead of the
            /// raw member name, the same as menu pins.
            /// </summary>
            internal bool HumanLabels;
            /// <summary>"script" or "controller" (default): whose field the named menu field lives on.</summary>
            internal string MenuHolder;
            /// <summary>Owner=="menuselect": field ordinals on the menu object for the selected category index, the selected item index, the cached selected item, and any additional fields that also receive the selected item.</summary>
            internal int SelCategory, SelItem, SelCurrent;
            /// <summary>
            /// Null when no extra fields are pinned; SelectPin turns an empty array into null, and
            /// MenuScan and SelectWait treat null as none.
            /// </summary>
            internal int[] SelAlso;
        }

        /// <summary>Reviewed structural prefix of a pinned Dictionary mod-section menu controller as currently compiled: counts over ALL declared fields incl. compiler backing fields (the ownership witness — unlisted fields have unknown meaning), which declared fields are category/item scroll record lists, the current-selection object, the category list's item array, and the item's id member.</summary>
        internal sealed class MenuLayout
        {
            internal string Signature;
            /// <summary>
            /// Required counts of all declared instance fields on the menu, category and item
            /// types; any other count makes MenuScan decline.
            /// </summary>
            internal int MenuFields, CategoryFields, ItemFields;
            /// <summary>
            /// Menu field ordinals that must all be List&lt;T&gt; of one category type from the
            /// menu's own assembly.
            /// </summary>
            internal int[] CategoryLists;
            /// <summary>
            /// CurrentCategory is the menu field holding the current category object, CategoryItems
            /// the category field holding the item list, and ItemId the item field that must be a
            /// long.
            /// </summary>
            internal int CurrentCategory, CategoryItems, ItemId;
        }

        /// <summary>
        /// Builds a singular pin; the params values become Offered, each of which must be a defined
        /// nonzero member of the enum for the pin to produce rows.
        /// </summary>
        private static Entry Pin(string modId, string hash, string owner, string ownerType, string field, int index, string enumType, params long[] offered)
        {
            return new Entry { ModId = modId, Hash = hash, Owner = owner, OwnerType = ownerType, Field = field, Index = index, EnumType = enumType, Offered = offered };
        }

        /// <summary>
        /// Offered is an empty array rather than null, which gets a menu pin past Resolve's null
        /// check; its members come from MenuScan instead.
        /// </summary>
        private static Entry MenuPin(string modId, string hash, string ownerType, string field, int index, string enumType, string menuField, int menuIndex, string menuSignature)
        {
            return new Entry { ModId = modId, Hash = hash, Owner = "menu", OwnerType = ownerType, Field = field, Index = index, EnumType = enumType, MenuField = menuField, MenuIndex = menuIndex, MenuSignature = menuSignature, Offered = new long[0] };
        }

        /// <summary>
        /// Changes the given entry in place into a menu-select pin and returns that same entry, so
        /// a MenuPin call can be wrapped directly in the table initializer.
        /// </summary>
        private static Entry SelectPin(Entry e, int category, int item, int current, params int[] also)
        {
            e.Owner = "menuselect";
            e.SelCategory = category;
            e.SelItem = item;
            e.SelCurrent = current;
            e.SelAlso = also != null && also.Length != 0 ? also : null;
            return e;
        }

        /// <summary>
        /// Built-in pins. Load and ResetCaches index them by Key, so a later entry with the same
        /// mod id and hash replaces an earlier one. The heuristic entry carries only ids because
        /// its enum and field are found by search.
        /// </summary>
        private static readonly Entry[] reviewed =
        {
            Pin("nib_thegate_monster", "DBFB4786FAC71BD971A52CB0133A862B81B03A044B4B088AAC123CCBD9BFDD48",
                "controller", "́̎.́̍+̂̊̏", "̂̍̆", 3,
                "́̎.́̍+TSpecialAttack", 1, 2, 3, 4, 5, 6, 7, 8),
            SelectPin(MenuPin("nib_thanos_endgame", "1EDAAC9B33E83B5FA0FCEB04610E84BE65D0991D89153BB5F89AC673815D867A",
                "́̎.́̍+̃̑̐", "\u0304\u0309\u030F", 186,
                "́̎.́̍+TSpecialAttack", "\u0304\u0303\u0300", 21, "9f3ba1d5f1c8"),
                54, 53, 55, 61),
            new Entry { ModId = "nib_hulk", Hash = "B8AB2589D0D95D3695CD249EF3519574C756733C8E54D79B621DFAAB1FF19533", Owner = "menuselect",
                OwnerType = "́̎.́̍+̃̎̂", Field = "̄̀̌", Index = 85, EnumType = "́̎.́̍+̃̎̂+TSpecialAttack",
                MenuHolder = "script", MenuField = "̅̌", MenuIndex = 36, MenuSignature = "9f3ba1d5f1c8",
                SelCategory = 54, SelItem = 53, SelCurrent = 55, Offered = new long[0] },
            new Entry { ModId = "nib_crysis_nanosuit", Hash = "29EB2082134723C9E7DB59008240F415DBA7AD1124D681FB7FDC7FDE4AA1D81E", Owner = "controller",
                HumanLabels = true, OwnerType = "́̎.́̍+̂̐̃", Field = "̗̂̑", Index = 2,
                EnumType = "́̎.́̍+TNanosuitMode", Offered = new long[] { 1, 2, 3, 4 } },
            new Entry { ModId = "nib_dragonball_z", Hash = "FB4E570310AE207EBFD563F8292523811CEFB39E1197F6E4D4EF18A4E1D87ABB", Owner = "heuristic" },
            Pin("nib_magneto", "500F906F1EAA6BE21D8FC6DD9C039FBD7DE0597549C843E4CD1F54C0AADFB845",
                "static", "\u0317\u030C.\u0316\u030C", "\u0313\u0308", 42,
                "\u0317\u030C.\u0316\u030C+TSpecialAttack", 1, 2, 3, 5, 6, 7),
            Pin("nib_venom", "43841E9539CA220CEE4E30F12554E24A1D3772C68BFFFB42310E336EE2C59387",
                "static", "́̔.́̓", "̆̊", 21,
                "́̔.́̓+TSpecialAttack", 1, 2, 3),
            Pin("nib_the_flash", "7C712FAF55FD9BEE3E8BB45E1D78DA5EBA014FC604493A4EC5D7DCB625BFF4C0",
                "script", "\u0302\u0311.\u0302\u0310", "\u030E\u0310", 90,
                "\u0302\u0311.\u0302\u0310+TAttackMode", 1, 2, 3, 4, 5, 6) };
        /// <summary>
        /// Serializes access to table, menuLayouts, enums, fields and the trace state, since any of
        /// these may be read or changed from several entry points.
        /// </summary>
        private static readonly object gate = new object();
        /// <summary>
        /// Filled from the reviewed array during type initialization; RegisterEntry and ResetCaches
        /// replace or rebuild its contents under the lock.
        /// </summary>
        private static Dictionary<string, Entry> table = Load();
        /// <summary>
        /// Per-assembly result of PowerEnum, including null, so an assembly with no enum or an
        /// ambiguous one is not rescanned.
        /// </summary>
        private static readonly Dictionary<Assembly, Type> enums = new Dictionary<Assembly, Type>();
        /// <summary>
        /// Per-controller-type result of PowerField, including null when the match was absent or
        /// ambiguous.
        /// </summary>
        private static readonly Dictionary<Type, FieldInfo> fields = new Dictionary<Type, FieldInfo>();
        /// <summary>
        /// Shared success result returned by Invoke and stored as SelectWait's Result.
        /// </summary>
        private static readonly object applied = new { applied = true, affected = true, pending = false, deferred = false };

        /// <summary>
        /// Ordinal comparison makes lookups exact on the mod id; the hash part is already
        /// upper-cased by Key.
        /// </summary>
        private static Dictionary<string, Entry> Load()
        {
            Dictionary<string, Entry> loaded = new Dictionary<string, Entry>(StringComparer.Ordinal);
            foreach (Entry reviewedEntry in reviewed) loaded[Key(reviewedEntry.ModId, reviewedEntry.Hash)] = reviewedEntry;
            return loaded;
        }

        /// <summary>
        /// Combines the mod id with the upper-cased hash, so hash case does not matter and a null
        /// hash behaves like an empty one. For example, ("m", "ab12") gives "m|AB12".
        /// </summary>
        private static string Key(string modId, string hash) { return modId + "|" + (hash ?? "").ToUpperInvariant(); }

        private static Entry EntryFor(string modId, string hash)
        {
            // Null when no pin exists for this mod and hash. Every public entry point treats that
            // as unsupported.
            lock (gate) { Entry e; return table.TryGetValue(Key(modId, hash), out e) ? e : null; }
        }

        /// <summary>
        /// Only ids starting with the prefix belong here; null ids are refused.
        /// </summary>
        internal static bool Handles(string controlId) { return controlId != null && controlId.StartsWith(Prefix, StringComparison.Ordinal); }

        /// <summary>
        /// Adds or replaces the pin for its key. It also clears both reflection caches, so a new
        /// pin is never answered from results cached for the old one.
        /// </summary>
        internal static void RegisterEntry(Entry entry) { lock (gate) { table[Key(entry.ModId, entry.Hash)] = entry; enums.Clear(); fields.Clear(); } }

        internal static void RegisterMenuLayout(MenuLayout layout) { lock (gate) { menuLayouts[layout.Signature] = layout; } }

        /// <summary>
        /// Drops every registered pin and layout and restores the built-in ones, then empties both
        /// reflection caches.
        /// </summary>
        internal static void ResetCaches() { lock (gate) { table.Clear(); foreach (Entry e in reviewed) table[Key(e.ModId, e.Hash)] = e; menuLayouts.Clear(); menuLayouts[MenuA.Signature] = MenuA; enums.Clear(); fields.Clear(); } }

        /// <summary>Declared fields ordered by metadata token, since reflection returns them in unspecified order.</summary>
        private static FieldInfo[] Sorted(Type t, BindingFlags flags)
        {
            FieldInfo[] fs = t.GetFields(flags);
            // Metadata token order matches declaration order, which makes pinned ordinals stable
            // across calls.
            Array.Sort(fs, delegate (FieldInfo a, FieldInfo b) { return a.MetadataToken.CompareTo(b.MetadataToken); });
            return fs;
        }

        /// <summary>Pinned target: the declared field at the pinned ordinal on the exact owning type {script|controller|static}, with the exact field name and enum type.</summary>
        private static Target Resolve(Entry e, object script, object controller)
        {
            // A static pin still needs the script object, but only to get its type; the field is
            // then read and written with a null instance.
            object instance = null;
            Type type;
            if (e.Owner == "static") { if (script == null) return null; type = script.GetType(); }
            else if (e.Owner == "script") { if (script == null) return null; instance = script; type = script.GetType(); }
            else if (e.Owner == "controller" || e.Owner == "menu" || e.Owner == "menuselect") { if (controller == null) return null; instance = controller; type = controller.GetType(); }
            else return null;
            // Every pin kind except heuristic needs the owner type, field name, enum type and a
            // non-null Offered array before any reflection happens.
            if (e.OwnerType == null || e.Field == null || e.EnumType == null || e.Offered == null) return null;
            // Offered is mandatory for singular controls; a MENU pin's content is mod data discovered live.
            if (e.Owner == "menu" || e.Owner == "menuselect") { if (e.MenuField == null || e.MenuSignature == null) return null; }
            else if (e.Offered.Length == 0) return null;
            // The owner's full type name must match exactly after NibWheelSkills.Unescape, so a
            // subclass or a type with another name is refused.
            if (!string.Equals(type.FullName, NibWheelSkills.Unescape(e.OwnerType), StringComparison.Ordinal)) return null;
            FieldInfo[] fs = Sorted(type, e.Owner == "static" ? Stat : Inst);
            // An out-of-range ordinal means the type's field list is not the reviewed one.
            if (e.Index < 0 || e.Index >= fs.Length) return null;
            FieldInfo f = fs[e.Index];
            // Name and enum type are both checked at the ordinal, so a reordered or retyped field
            // declines instead of writing the wrong member.
            if (!string.Equals(f.Name, NibWheelSkills.Unescape(e.Field), StringComparison.Ordinal)) return null;
            if (!f.FieldType.IsEnum || !string.Equals(f.FieldType.FullName, NibWheelSkills.Unescape(e.EnumType), StringComparison.Ordinal)) return null;
            return new Target { Field = f, Owner = instance, Enum = f.FieldType };
        }

        /// <summary>
        /// Maps each pinned value to its enum member in the pinned order. If any value is zero or
        /// undefined the whole list is null, and Controls and Invoke decline.
        /// </summary>
        private static List<object> Members(Entry e, Type enumType)
        {
            List<object> result = new List<object>();
            foreach (long value in e.Offered) { object m = Member(enumType, value); if (m == null) return null; result.Add(m); }
            return result;
        }

        private static object Get(Target t) { return t.Field.GetValue(t.Owner); }

        /// <summary>Element type of a System.Collections.Generic.List`1 field type; null for anything else.</summary>
        private static Type ListElement(Type t)
        {
            // Only the exact open generic List<T> counts; arrays and other collections give null.
            if (!t.IsGenericType || t.GetGenericTypeDefinition() != typeof(List<>)) return null;
            return t.GetGenericArguments()[0];
        }

        /// <summary>
        /// Result of one MenuScan: the menu object, its sorted field lists, the layout used and up
        /// to MaxRows distinct items ordered by id.
        /// </summary>
        private sealed class MenuView
        {
            internal object Menu;
            internal FieldInfo[] MenuFields;
            internal FieldInfo[] CategoryFields;
            internal FieldInfo[] ItemFields;
            internal MenuLayout Layout;
            internal readonly List<MenuItemRef> Items = new List<MenuItemRef>();
        }
        /// <summary>
        /// One displayed item: its id, enum member, category and item objects, and the item's
        /// position. CategoryIndex is -1 for a category reached only through the current-category
        /// field.
        /// </summary>
        private sealed class MenuItemRef
        {
            internal long Id;
            internal object Member;
            internal object Category, Item;
            internal int CategoryIndex, ItemIndex;
        }

        /// <summary>Reads the mod's own category/item menu through the reviewed layout for the pin's signature; any structural drift declines. An unset menu yields an empty view.</summary>
        private static MenuView MenuScan(Entry e, object script, object controller, Type enumType)
        {
            // The layout is chosen by the pin's signature; an unknown signature declines before
            // any reflection.
            MenuLayout layout;
            lock (gate) { if (!menuLayouts.TryGetValue(e.MenuSignature ?? "", out layout)) return null; }
            // MenuHolder "script" reads from the script object, and any other value, including
            // null, reads from the controller.
            object holder = string.Equals(e.MenuHolder, "script", StringComparison.Ordinal) ? script : controller;
            if (holder == null) return null;
            FieldInfo menuField = NibWheelSkills.PinnedField(holder.GetType(), e.MenuField, e.MenuIndex);
            if (menuField == null) return null;
            MenuView view = new MenuView { Layout = layout };
            object menu = menuField.GetValue(holder);
            // A menu not yet created yields an empty view with no Menu, so Controls shows no rows
            // instead of failing.
            if (menu == null) return view;
            Type menuType = menu.GetType();
            FieldInfo[] menuFields = Sorted(menuType, Inst);
            // The total field count acts as a structural check. It must equal the layout's count
            // exactly before any field position is trusted.
            if (menuFields.Length != layout.MenuFields || layout.CategoryLists == null || layout.CategoryLists.Length == 0) return null;
            Type categoryType = null;
            // Every category list must hold the same element type, defined in the menu's own
            // assembly; the first list fixes that type.
            foreach (int list in layout.CategoryLists)
            {
                if (list < 0 || list >= menuFields.Length) return null;
                Type element = ListElement(menuFields[list].FieldType);
                if (element == null || element.Assembly != menuType.Assembly) return null;
                if (categoryType == null) categoryType = element;
                else if (categoryType != element) return null;
            }
            // The current-category field must be typed as object or as the category type.
            if (layout.CurrentCategory < 0 || layout.CurrentCategory >= menuFields.Length
                || (menuFields[layout.CurrentCategory].FieldType != typeof(object) && menuFields[layout.CurrentCategory].FieldType != categoryType)) return null;
            FieldInfo[] categoryFields = Sorted(categoryType, Inst);
            // The category type's field count must match too, and its item-list field must be a
            // List of a type from the menu's assembly.
            if (categoryFields.Length != layout.CategoryFields || layout.CategoryItems < 0 || layout.CategoryItems >= categoryFields.Length) return null;
            Type itemType = ListElement(categoryFields[layout.CategoryItems].FieldType);
            if (itemType == null || itemType.Assembly != menuType.Assembly) return null;
            FieldInfo[] itemFields = Sorted(itemType, Inst);
            // The item's id field must be a long, since ids are read through it and compared with
            // enum values.
            if (itemFields.Length != layout.ItemFields || layout.ItemId < 0 || layout.ItemId >= itemFields.Length || itemFields[layout.ItemId].FieldType != typeof(long)) return null;
            // After the per-position checks, the computed signature of all three types must still
            // equal the layout's signature.
            if (!string.Equals(NibWheelSkills.Signature(menuType, categoryType, itemType), layout.Signature, StringComparison.Ordinal)) return null;
            bool select = e.Owner == "menuselect";
            if (select)
            {
                // Selected category and item indexes must be two distinct int fields, and the
                // cached and extra fields must accept an item object, because Write stores ints
                // and the picked item into them.
                if (e.SelCategory < 0 || e.SelCategory >= menuFields.Length || menuFields[e.SelCategory].FieldType != typeof(int)) return null;
                if (e.SelItem < 0 || e.SelItem >= menuFields.Length || menuFields[e.SelItem].FieldType != typeof(int) || e.SelItem == e.SelCategory) return null;
                if (e.SelCurrent < 0 || e.SelCurrent >= menuFields.Length
                    || (menuFields[e.SelCurrent].FieldType != typeof(object) && menuFields[e.SelCurrent].FieldType != itemType)) return null;
                if (e.SelAlso != null)
                    foreach (int also in e.SelAlso)
                        if (also < 0 || also >= menuFields.Length || also == e.SelCurrent
                            || (menuFields[also].FieldType != typeof(object) && menuFields[also].FieldType != itemType)) return null;
            }
            view.Menu = menu;
            view.MenuFields = menuFields;
            view.CategoryFields = categoryFields;
            view.ItemFields = itemFields;
            List<object> categories = new List<object>();
            List<int> categoryIndex = new List<int>();
            // Adds a category once, by reference, with its list position. Objects of the wrong
            // type and null are skipped.
            Action<object, int> addCategory = delegate (object category, int at)
            {
                if (category == null || !categoryType.IsInstanceOfType(category)) return;
                foreach (object seen in categories) if (seen == category) return;
                categories.Add(category);
                categoryIndex.Add(at);
            };
            foreach (int list in layout.CategoryLists)
            {
                System.Collections.IList rows = menuFields[list].GetValue(menu) as System.Collections.IList;
                // At most 256 categories are collected in all lists together.
                if (rows != null) for (int k = 0; k < rows.Count && categories.Count < 256; k++) addCategory(rows[k], k);
                // In select mode only the first category list is read, so CategoryIndex always
                // refers to that list, which is the one the selected-category index addresses.
                if (select) break;
            }
            // Outside select mode the current category is also offered, at position -1, when no
            // list already holds it.
            if (!select) addCategory(menuFields[layout.CurrentCategory].GetValue(menu), -1);
            // Keyed by id, so the first item with each id wins and rows come out in ascending id
            // order.
            SortedDictionary<long, MenuItemRef> byId = new SortedDictionary<long, MenuItemRef>();
            int scanned = 0;
            for (int c = 0; c < categories.Count; c++)
            {
                System.Collections.IList items = categoryFields[layout.CategoryItems].GetValue(categories[c]) as System.Collections.IList;
                if (items == null) continue;
                // The item budget of 2048 is shared across all categories, and the counter also
                // counts skipped entries.
                for (int k = 0; k < items.Count && ++scanned <= 2048; k++)
                {
                    object item = items[k];
                    if (item == null || !itemType.IsInstanceOfType(item)) continue;
                    long id = Convert.ToInt64(itemFields[layout.ItemId].GetValue(item), CultureInfo.InvariantCulture);
                    if (byId.ContainsKey(id)) continue;
                    // Items whose id is not a defined nonzero enum member produce no row.
                    object member = Member(enumType, id);
                    if (member != null) byId[id] = new MenuItemRef { Id = id, Member = member, Category = categories[c], Item = item, CategoryIndex = categoryIndex[c], ItemIndex = k };
                }
            }
            // Keeps the lowest MaxRows ids. For example, 70 valid items become rows for the 64
            // smallest ids.
            foreach (KeyValuePair<long, MenuItemRef> pair in byId)
            {
                if (view.Items.Count >= MaxRows) break;
                view.Items.Add(pair.Value);
            }
            return view;
        }

        /// <summary>
        /// Enum members of the displayed items in id order. Null when the scan declines; empty when
        /// the menu is unset.
        /// </summary>
        private static List<object> MenuOffered(Entry e, object script, object controller, Type enumType)
        {
            MenuView view = MenuScan(e, script, controller, enumType);
            if (view == null) return null;
            List<object> offered = new List<object>();
            foreach (MenuItemRef entry in view.Items) offered.Add(entry.Member);
            return offered;
        }

        /// <summary>
        /// The cached selected-item field is where a menu-select pin's current choice is read from.
        /// </summary>
        private static int MarkerSlot(Entry e) { return e.SelCurrent; }

        /// <summary>Member of the displayed item the menu's cached selection points at; null when unset or not displayed.</summary>
        private static object MenuCurrent(Entry e, MenuView view, Type enumType)
        {
            if (view == null || view.Menu == null) return null;
            // The cached item is matched by reference against displayed items, so an item outside
            // the scan gives null and the caller falls back to the power field.
            object itemObject = view.MenuFields[MarkerSlot(e)].GetValue(view.Menu);
            if (itemObject == null) return null;
            foreach (MenuItemRef entry in view.Items) if (entry.Item == itemObject) return entry.Member;
            return null;
        }

        /// <summary>Readable label for an enum member: "Mk42" → "Mk 42", underscores → spaces; falls back to the raw name.</summary>
        private static string MenuLabel(object member)
        {
            // Example: member "FireBall_2" becomes "Fire Ball 2".
            string result = Humanize(member.ToString());
            return result.Length == 0 ? member.ToString() : result;
        }

        /// <summary>Splits identifier-shaped keys into words: underscores become spaces, breaks go before capitals and digits, and each word starts upper-case.</summary>
        private static string Humanize(string key)
        {
            // Each character is copied once. A space goes before an upper-case letter after a
            // non-upper one, and before a digit after a non-digit, except directly after an
            // underscore.
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for (int i = 0; i < key.Length; i++)
            {
                char c = key[i];
                // The underscore becomes the space itself, so "A_B" gives "A B" and not "A  B".
                if (c == '_') { sb.Append(' '); continue; }
                if (i > 0 && char.IsUpper(c) && !char.IsUpper(key[i - 1]) && key[i - 1] != '_') sb.Append(' ');
                else if (i > 0 && char.IsDigit(c) && !char.IsDigit(key[i - 1]) && key[i - 1] != '_') sb.Append(' ');
                // The first character and any character after a space are upper-cased, so "mk42"
                // gives "Mk 42".
                sb.Append(sb.Length == 0 || sb[sb.Length - 1] == ' ' ? char.ToUpperInvariant(c) : c);
            }
            // Trimming removes spaces from leading or trailing underscores, so "_x_" gives "X".
            return sb.ToString().Trim();
        }

        /// <summary>The assembly's single enum named "TSpecialPower", memoized per assembly; none or several decline.</summary>
        private static Type PowerEnum(Assembly asm)
        {
            lock (gate)
            {
                Type cached;
                if (enums.TryGetValue(asm, out cached)) return cached;
                Type[] types;
                // When some types fail to load, the types that did load are still searched; the
                // failed entries are null and are skipped below.
                try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException ex) { types = ex.Types; }
                Type found = null;
                int count = 0;
                foreach (Type t in types) if (t != null && t.IsEnum && t.Name == "TSpecialPower") { found = t; count++; }
                // Exactly one match is required. The null result for none or several is cached
                // too.
                if (count != 1) found = null;
                enums[asm] = found;
                return found;
            }
        }

        /// <summary>Single instance field of the controller's inheritance chain whose type is that enum (traversal restricted to the controller's own assembly), memoized per controller type.</summary>
        private static FieldInfo PowerField(Type controller, Type enumType)
        {
            lock (gate)
            {
                FieldInfo cached;
                if (fields.TryGetValue(controller, out cached)) return cached;
                FieldInfo found = null;
                int matches = 0;
                BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                // Walks up the inheritance chain but stops at the first base type from another
                // assembly. Every declared field of the enum type counts toward the match total.
                for (Type t = controller; t != null && t != typeof(object) && t.Assembly == controller.Assembly; t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(flags))
                        if (f.FieldType == enumType) { found = f; matches++; }
                // Two fields of the enum type anywhere in the walked chain make the result null,
                // so the heuristic never guesses between them.
                if (matches != 1) found = null;
                fields[controller] = found;
                return found;
            }
        }

        private sealed class Found { internal Type Enum; internal FieldInfo Field; }
        private sealed class Target { internal FieldInfo Field; internal object Owner; internal Type Enum; }

        /// <summary>Resolve the enum type and the single prospective-power field together; reflection failure or ambiguity declines.</summary>
        private static Found Find(object controller)
        {
            // The enum must come from the controller's own assembly, and the field from that
            // controller type.
            if (controller == null) return null;
            Type enumType = PowerEnum(controller.GetType().Assembly);
            if (enumType == null) return null;
            FieldInfo field = PowerField(controller.GetType(), enumType);
            return field == null ? null : new Found { Enum = enumType, Field = field };
        }

        private static object Member(Type enumType, long value)
        {
            // Zero is never offered, so an unset or "none" value cannot become a row or be
            // written.
            if (value == 0) return null;
            try
            {
                // The value is converted to the enum's underlying type first. A value outside that
                // type's range, such as 300 for a byte enum, throws and yields null instead of
                // wrapping.
                object converted = Convert.ChangeType(value, Enum.GetUnderlyingType(enumType), CultureInfo.InvariantCulture);
                return Enum.IsDefined(enumType, converted) ? Enum.ToObject(enumType, converted) : null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Inverse of the prefix parse in Invoke, so a member with value 5 gets "wpower:5" and
        /// comparing ids compares numeric values.
        /// </summary>
        private static string Id(object member) { return Prefix + Convert.ToInt64(member, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture); }

        /// <summary>
        /// Every row is a live-applied action in one fixed path and quick group. Its value is true
        /// only for the member that equals the current choice.
        /// </summary>
        private static Dictionary<string, object> Row(object member, object current)
        {
            Dictionary<string, object> row = new Dictionary<string, object>();
            row.Add("id", Id(member));
            row.Add("label", member.ToString());
            row.Add("path", new string[] { "Kỹ năng" });
            row.Add("kind", "action");
            row.Add("quickGroup", "skills");
            row.Add("enabled", true);
            row.Add("valueKnown", true);
            row.Add("value", object.Equals(current, member));
            row.Add("applyMode", "live");
            return row;
        }

        /// <summary>
        /// Diagnostic record of the most recent menu-select write. Samples are collected for one
        /// SelectWait at a time, up to TraceMax periodic samples within six seconds.
        /// </summary>
        private const int TraceMax = 60;
        private static readonly List<Dictionary<string, object>> trace = new List<Dictionary<string, object>>();
        private static SelectWait traceWait;
        private static string traceControl;
        private static int traceFrom;

        /// <summary>Diagnostic snapshot of a menu-select pin: menu selection fields, the current power and the last pick's trace; stops at the first failed step and writes nothing.</summary>
        internal static object Diag(object script, object controller, string modId, string binaryHash, bool known, bool active)
        {
            // Lookup results are recorded before anything can fail, so a partial snapshot still
            // shows which pin applied.
            Dictionary<string, object> d = new Dictionary<string, object>();
            d["modId"] = modId;
            d["known"] = known;
            d["active"] = active;
            Entry e = EntryFor(modId, binaryHash);
            d["entry"] = e == null ? null : e.Owner;
            // Only menu-select pins are described in detail; other pins report only supported
            // false.
            if (e == null || e.Owner != "menuselect") { d["supported"] = false; return d; }
            d["supported"] = true;
            try
            {
                Target t = Resolve(e, script, controller);
                if (t == null) { d["reason"] = "POWER_NOT_FOUND"; return d; }
                MenuView view = MenuScan(e, script, controller, t.Enum);
                if (view == null) { d["reason"] = "POWER_SCHEMA_CHANGED"; return d; }
                // Describes an item from the menu fields by its id, its label when the id is a
                // member, and whether the scan displayed that object. A read failure leaves id
                // null.
                Func<object, object> describeItem = delegate (object item)
                {
                    if (item == null) return null;
                    Dictionary<string, object> c = new Dictionary<string, object>();
                    try
                    {
                        long id = Convert.ToInt64(view.ItemFields[view.Layout.ItemId].GetValue(item), CultureInfo.InvariantCulture);
                        c["id"] = id;
                        object m = Member(t.Enum, id);
                        c["label"] = m == null ? null : MenuLabel(m);
                        c["inDisplayed"] = false;
                        foreach (MenuItemRef mItem in view.Items) if (mItem.Item == item) c["inDisplayed"] = true;
                    }
                    catch (Exception) { c["id"] = null; }
                    return c;
                };
                Dictionary<string, object> menu = new Dictionary<string, object>();
                // Reads the fields at the pinned ordinals, which MenuScan has already
                // type-checked; with an unset menu the null Menu makes this throw and the catch
                // reports a failure.
                menu["category"] = view.MenuFields[e.SelCategory].GetValue(view.Menu);
                menu["item"] = view.MenuFields[e.SelItem].GetValue(view.Menu);
                menu["cached"] = describeItem(view.MenuFields[e.SelCurrent].GetValue(view.Menu));
                List<object> pend = new List<object>();
                if (e.SelAlso != null) foreach (int i in e.SelAlso) pend.Add(describeItem(view.MenuFields[i].GetValue(view.Menu)));
                menu["pending"] = pend;
                menu["displayedItems"] = view.Items.Count;
                d["menu"] = menu;
                object cur = Get(t);
                Dictionary<string, object> power = new Dictionary<string, object>();
                // Raw numeric value of the power field next to its name and row id, for comparison
                // with the trace samples.
                power["value"] = Convert.ToInt64(cur, CultureInfo.InvariantCulture);
                power["name"] = cur.ToString();
                power["id"] = Id(cur);
                d["power"] = power;
                // The trace is copied under the lock so the snapshot does not change while a wait
                // keeps adding samples.
                lock (gate) { d["lastPick"] = traceControl; d["trace"] = new List<Dictionary<string, object>>(trace); }
            }
            catch (Exception ex) { d["reason"] = "POWER_DIAG_FAILED"; d["detail"] = ex.GetType().Name; }
            return d;
        }

        /// <summary>
        /// Starts a new trace for this wait, replacing any earlier one, and records the write as
        /// the first sample.
        /// </summary>
        private static void BeginTrace(SelectWait w, long id, string ev)
        {
            lock (gate) { trace.Clear(); traceWait = w; traceControl = Prefix + id.ToString(CultureInfo.InvariantCulture); traceFrom = Environment.TickCount; trace.Add(w.Sample(ev)); }
        }
        /// <summary>
        /// Only the wait that began the trace may add events, and the extra margin of 8 above
        /// TraceMax keeps ok, timeout or cancel events after periodic samples have filled the cap.
        /// </summary>
        private static void AddTrace(SelectWait w, string ev) { lock (gate) { if (traceWait == w && trace.Count < TraceMax + 8) trace.Add(w.Sample(ev)); } }
        /// <summary>
        /// Periodic sample, stopped after TraceMax entries or six seconds from the start of the
        /// trace.
        /// </summary>
        internal static void TraceTick() { lock (gate) { if (traceWait == null || trace.Count >= TraceMax || Environment.TickCount - traceFrom > 6000) return; trace.Add(traceWait.Sample(null)); } }

        /// <summary>Power rows for the mod's reviewed entry, marking the current choice; any failure yields no rows.</summary>
        internal static List<object> Controls(object script, object controller, string modId, string binaryHash, bool known, bool active)
        {
            // Rows are only offered while the suit is known and active; every failure path returns
            // an empty list, not an error.
            List<object> controls = new List<object>();
            if (!known || !active) return controls;
            try
            {
                Entry e = EntryFor(modId, binaryHash);
                if (e == null) return controls;
                if (e.Owner == "heuristic")
                {
                    // The heuristic path only runs when NibWheelSkills reports a reason for this
                    // mod; the rows then list every nonzero member of the found enum, at most
                    // MaxRows.
                    if (NibWheelSkills.Reason(script, controller, modId, binaryHash) == null) return controls;
                    Found found = Find(controller);
                    if (found == null) return controls;
                    object cur = found.Field.GetValue(controller);
                    int added = 0;
                    foreach (object v in Enum.GetValues(found.Enum)) { if (Convert.ToInt64(v, CultureInfo.InvariantCulture) == 0) continue; if (++added > MaxRows) break; controls.Add(Row(v, cur)); }
                    return controls;
                }
                Target t = Resolve(e, script, controller);
                if (t == null) return controls;
                bool menu = e.Owner == "menu" || e.Owner == "menuselect";
                object marker;
                List<object> offered;
                if (e.Owner == "menuselect")
                {
                    MenuView view = MenuScan(e, script, controller, t.Enum);
                    if (view == null) return controls;
                    offered = new List<object>();
                    foreach (MenuItemRef entry in view.Items) offered.Add(entry.Member);
                    // The menu's cached item defines the checked row, and the power field is used
                    // only when that item is unset or not displayed.
                    marker = MenuCurrent(e, view, t.Enum) ?? Get(t);
                }
                else
                {
                    offered = e.Owner == "menu" ? MenuOffered(e, script, controller, t.Enum) : Members(e, t.Enum);
                    if (offered == null) return controls;
                    marker = Get(t);
                }
                foreach (object m in offered)
                {
                    Dictionary<string, object> row = Row(m, marker);
                    // Menu rows always get humanized labels; singular rows only when HumanLabels
                    // is set.
                    if (menu || e.HumanLabels) row["label"] = MenuLabel(m);
                    controls.Add(row);
                }
            }
            catch (Exception) { controls.Clear(); }
            return controls;
        }

        /// <summary>Applies the power named by the control id: menu-select pins write the mod's menu selection and return a pending wait; other pins set the power field directly and verify it.</summary>
        internal static object Invoke(object script, object controller, string modId, string binaryHash, string controlId, bool known, bool active)
        {
            // Preconditions are checked before any reflection. Each error code is the message of
            // an InvalidOperationException.
            if (!known || !active) throw new InvalidOperationException("SUIT_REQUIRED");
            if (!Handles(controlId)) throw new InvalidOperationException("CONTROL_NOT_SUPPORTED");
            Entry e = EntryFor(modId, binaryHash);
            if (e == null) throw new InvalidOperationException("CONTROL_NOT_SUPPORTED");
            Type enumType;
            FieldInfo field;
            object owner;
            object chosen = null;
            try
            {
                long value;
                if (e.Owner == "heuristic")
                {
                    if (NibWheelSkills.Reason(script, controller, modId, binaryHash) == null) throw new InvalidOperationException("CONTROL_NOT_SUPPORTED");
                    Found found = Find(controller);
                    if (found == null) throw new InvalidOperationException("POWER_NOT_FOUND");
                    enumType = found.Enum;
                    field = found.Field;
                    owner = controller;
                    // Handles has already confirmed the prefix, so only the numeric tail is
                    // parsed. Text that does not parse leaves chosen null and ends in
                    // CONTROL_NOT_SUPPORTED.
                    if (long.TryParse(controlId.Substring(Prefix.Length), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value)) chosen = Member(enumType, value);
                }
                else
                {
                    Target t = Resolve(e, script, controller);
                    if (t == null) throw new InvalidOperationException("POWER_NOT_FOUND");
                    enumType = t.Enum;
                    field = t.Field;
                    owner = t.Owner;
                    if (e.Owner == "menuselect")
                    {
                        MenuView view = MenuScan(e, script, controller, enumType);
                        if (view == null) throw new InvalidOperationException("POWER_SCHEMA_CHANGED");
                        MenuItemRef pick = null;
                        // The id is matched against members of the freshly scanned view, so a row
                        // that is no longer displayed cannot be picked.
                        foreach (MenuItemRef item in view.Items) if (string.Equals(Id(item.Member), controlId, StringComparison.Ordinal)) pick = item;
                        // A pick needs a real list position, since its category and item indexes
                        // are written into the menu.
                        if (pick == null || pick.CategoryIndex < 0) throw new InvalidOperationException("CONTROL_NOT_SUPPORTED");
                        SelectWait wait = new SelectWait(e, view, pick, t.Field, t.Owner, pick.Member);
                        wait.Write();
                        // When the power and the prior selection already matched, nothing needs to
                        // be waited for; otherwise the caller receives the wait as a deferred
                        // action.
                        return wait.AlreadyApplied() ? applied : wait;
                    }
                    if (e.Owner == "menu")
                    {
                        List<object> offered = MenuOffered(e, script, controller, enumType);
                        if (offered == null) throw new InvalidOperationException("POWER_SCHEMA_CHANGED");
                        foreach (object m in offered) if (string.Equals(Id(m), controlId, StringComparison.Ordinal)) chosen = m;
                    }
                    else
                    {
                        // All pinned members must still be defined, and the parsed value must be
                        // one of the pinned values, so an id outside the reviewed set is refused
                        // even when the enum defines it.
                        if (Members(e, t.Enum) == null) throw new InvalidOperationException("POWER_SCHEMA_CHANGED");
                        if (long.TryParse(controlId.Substring(Prefix.Length), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value) && Array.IndexOf(e.Offered, value) >= 0)
                            chosen = Member(enumType, value);
                    }
                }
            }
            catch (InvalidOperationException) { throw; }
            catch (Exception) { throw new InvalidOperationException("POWER_SCHEMA_CHANGED"); }
            // The chosen member must give back the exact same id, which rejects forms such as
            // "wpower:+3" or "wpower:03" that parse to a valid value.
            if (chosen == null || !string.Equals(Id(chosen), controlId, StringComparison.Ordinal)) throw new InvalidOperationException("CONTROL_NOT_SUPPORTED");
            // Equal values return success without writing.
            if (object.Equals(field.GetValue(owner), chosen)) return applied;
            field.SetValue(owner, chosen);
            // The field is read back after the write, and a value that does not match is reported
            // as unverified, not as success.
            if (!object.Equals(field.GetValue(owner), chosen)) throw new InvalidOperationException("POWER_UNVERIFIED");
            return applied;
        }

        /// <summary>One pending menu-row selection: writes the pick into the mod's menu fields, then waits until the power field settles on the chosen member; on timeout or cancel it restores the prior selection if the written values still stand.</summary>
        private sealed class SelectWait : IDeferredMenuAction
        {
            /// <summary>
            /// Field handles and captured values of one pick. The prior values are read in the
            /// constructor before Write changes anything.
            /// </summary>
            private readonly object menu;
            private readonly FieldInfo cat, idx, cur, idField;
            private readonly FieldInfo[] pend;
            private readonly MenuItemRef pick;
            private readonly object prevCat, prevIdx, prevCur;
            private readonly object[] prevPend;
            private readonly int start = Environment.TickCount;
            private readonly FieldInfo powerField;
            private readonly object powerOwner, member;
            /// <summary>
            /// stableAt is the tick when the power was first seen equal to the member, or -1;
            /// stableTicks counts consecutive polls since then.
            /// </summary>
            private int stableAt = -1, stableTicks;
            private bool finished, wrote;
            private object result;

            internal SelectWait(Entry e, MenuView view, MenuItemRef pick, FieldInfo powerField, object powerOwner, object member)
            {
                menu = view.Menu;
                cat = view.MenuFields[e.SelCategory];
                idx = view.MenuFields[e.SelItem];
                cur = view.MenuFields[e.SelCurrent];
                idField = view.ItemFields[view.Layout.ItemId];
                this.pick = pick;
                this.powerField = powerField;
                this.powerOwner = powerOwner;
                this.member = member;
                pend = new FieldInfo[e.SelAlso == null ? 0 : e.SelAlso.Length];
                prevPend = new object[pend.Length];
                // Prior values of the extra fields are captured in order, so Restore can put back
                // each one individually.
                for (int i = 0; i < pend.Length; i++) { pend[i] = view.MenuFields[e.SelAlso[i]]; prevPend[i] = pend[i].GetValue(menu); }
                prevCat = cat.GetValue(menu);
                prevIdx = idx.GetValue(menu);
                prevCur = cur.GetValue(menu);
            }

            /// <summary>True while category, item and cached fields still hold the written pick and each additional field holds the pick or null.</summary>
            private bool Holds()
            {
                // The index fields are compared by boxed value, but the cached and extra fields by
                // reference to the picked item object.
                if (!object.Equals(cat.GetValue(menu), pick.CategoryIndex) || !object.Equals(idx.GetValue(menu), pick.ItemIndex) || cur.GetValue(menu) != pick.Item) return false;
                foreach (FieldInfo f in pend) { object v = f.GetValue(menu); if (v != null && v != pick.Item) return false; }
                return true;
            }

            internal void Write()
            {
                try
                {
                    // The flag is set before the first write, so a failure partway still lets
                    // Restore run; Restore then changes nothing unless Holds finds every written
                    // value still in place.
                    wrote = true;
                    cat.SetValue(menu, pick.CategoryIndex);
                    idx.SetValue(menu, pick.ItemIndex);
                    cur.SetValue(menu, pick.Item);
                    foreach (FieldInfo f in pend) f.SetValue(menu, pick.Item);
                }
                catch (Exception) { Restore(); throw new InvalidOperationException("POWER_UNVERIFIED"); }
                // Each written field is read back. If any differs, for example because the mod
                // overwrote it, the prior selection is restored and the call fails as unverified.
                bool landed = object.Equals(cat.GetValue(menu), pick.CategoryIndex) && object.Equals(idx.GetValue(menu), pick.ItemIndex) && cur.GetValue(menu) == pick.Item;
                foreach (FieldInfo f in pend) landed &= f.GetValue(menu) == pick.Item;
                if (!landed) { Restore(); throw new InvalidOperationException("POWER_UNVERIFIED"); }
                // The trace starts only after a verified write, so a failed write leaves the
                // previous trace in place.
                BeginTrace(this, pick.Id, "write");
            }

            /// <summary>True when the power already was the chosen member and the captured prior selection already was the pick; the wait is then finished.</summary>
            internal bool AlreadyApplied()
            {
                // Compares against the values captured before Write, so a selection and power that
                // already matched the pick make the wait finish at once.
                if (!object.Equals(powerField.GetValue(powerOwner), member) || !object.Equals(prevCat, pick.CategoryIndex) || !object.Equals(prevIdx, pick.ItemIndex) || prevCur != pick.Item) return false;
                finished = true;
                return true;
            }

            /// <summary>Restores the captured prior selection after our write, but only while the written values still stand.</summary>
            private void Restore()
            {
                // Runs at most once per write, and only after a write has happened.
                if (!wrote) return;
                wrote = false;
                try
                {
                    // If the mod has since changed any written field, the prior values are not put
                    // back, so a newer selection is not overwritten.
                    if (!Holds()) return;
                    cat.SetValue(menu, prevCat);
                    idx.SetValue(menu, prevIdx);
                    cur.SetValue(menu, prevCur);
                    // An extra field is reset only while it still holds the pick or is null.
                    for (int i = 0; i < pend.Length; i++) { object now = pend[i].GetValue(menu); if (now == null || now == pick.Item) pend[i].SetValue(menu, prevPend[i]); }
                    Mark("restore");
                }
                catch (Exception) { }
            }

            /// <summary>
            /// Success needs the power field to equal the member on at least two consecutive polls,
            /// 100 ms or more after it was first seen equal. For example, equal at 0 ms and 50 ms
            /// is not enough; a third equal poll at 120 ms finishes. Any unequal poll starts the
            /// count again.
            /// </summary>
            public bool Poll()
            {
                if (finished) return true;
                int elapsed = Environment.TickCount - start;
                if (object.Equals(powerField.GetValue(powerOwner), member))
                {
                    if (stableAt < 0) { stableAt = Environment.TickCount; stableTicks = 1; }
                    else stableTicks++;
                    if (stableTicks >= 2 && Environment.TickCount - stableAt >= 100) { finished = true; result = applied; Mark("ok"); return true; }
                }
                else stableAt = -1;
                // 2500 ms after construction the wait ends. Restore then puts back the prior
                // selection when possible, and the poll throws POWER_UNVERIFIED.
                if (elapsed > 2500) { finished = true; Mark("timeout"); Restore(); throw new InvalidOperationException("POWER_UNVERIFIED"); }
                return false;
            }

            /// <summary>
            /// A wait that is already finished ignores cancel. Otherwise it records the code and
            /// puts back the prior selection when the written values still hold.
            /// </summary>
            public void Cancel(string code)
            {
                if (finished) return;
                finished = true;
                Mark("cancel " + code);
                Restore();
            }

            /// <summary>
            /// Stays null until Poll confirms success; a finished AlreadyApplied wait is not
            /// returned to the caller, because Invoke returns the shared applied object instead.
            /// </summary>
            public object Result { get { return result; } }

            /// <summary>
            /// Trace events are dropped once a newer wait has started its own trace.
            /// </summary>
            private void Mark(string ev) { AddTrace(this, ev); }

            /// <summary>Id of a menu item object; null when absent or unreadable.</summary>
            internal long? IdOf(object item)
            {
                // Reads the id through the layout's id field; read or conversion failures give
                // null, not an exception.
                if (item == null) return null;
                try { return Convert.ToInt64(idField.GetValue(item), CultureInfo.InvariantCulture); }
                catch (Exception) { return null; }
            }

            internal Dictionary<string, object> Sample(string ev)
            {
                // One trace sample: milliseconds since this wait was created, the optional event,
                // the selection indexes, the ids of the cached and extra items, and the raw power
                // value, or null when it cannot be read.
                Dictionary<string, object> s = new Dictionary<string, object>();
                s["ms"] = Environment.TickCount - start;
                if (ev != null) s["event"] = ev;
                s["category"] = cat.GetValue(menu);
                s["item"] = idx.GetValue(menu);
                s["cached"] = IdOf(cur.GetValue(menu));
                List<object> ps = new List<object>();
                foreach (FieldInfo f in pend) ps.Add(IdOf(f.GetValue(menu)));
                s["pending"] = ps;
                try { s["power"] = Convert.ToInt64(powerField.GetValue(powerOwner), CultureInfo.InvariantCulture); }
                catch (Exception) { s["power"] = null; }
                return s;
            }
        }
    }
}
