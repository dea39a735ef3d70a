/*
 * Lists the entries of a skill selection wheel inside a loaded mod as "wskill:" action rows, and
 * selects one by writing the wheel's fields through reflection. A Rule, keyed by mod id and binary
 * hash, says where the wheel lives. Find or FindPinned locates the wheel object, and Resolve
 * matches its type graph against a Layout using a SHA-256 signature of field types. Choices then
 * reads categories and items into Choice records. Controls turns those records into row
 * dictionaries, while Invoke rebuilds the same records, matches the control id, writes the
 * selection fields and reads them back. Layouts, rules and the per-type caches share one lock, and
 * registering a layout or rule empties the caches.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace TorlaTro
{
    internal static class NibWheelSkills
    {
        /// <summary>
        /// Only members declared on the type itself, public or not, are seen. Inherited members are
        /// excluded, which is why PinnedField and Scan walk the base types themselves.
        /// </summary>
        private const BindingFlags Decl = BindingFlags.Instance | BindingFlags.Public
            | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        /// <summary>
        /// Control ids take the form "wskill:&lt;groupIndex&gt;:&lt;authorId&gt;", for example
        /// "wskill:2:17". Controls builds them, Handles tests the prefix and Invoke compares whole
        /// ids against rebuilt choices.
        /// </summary>
        private const string Prefix = "wskill:";
        /// <summary>
        /// Caps both the number of categories Choices visits and the total number of choices it
        /// collects.
        /// </summary>
        private const int MaxRows = 256;
        /// <summary>
        /// Bounds the fields Scan inspects across its whole base-type walk, not per type.
        /// </summary>
        private const int MaxFields = 512;

        /// <summary>
        /// Field positions are indices into the FieldsOf arrays of the wheel, category and item
        /// types. Build checks the three counts exactly and checks each indexed field's type.
        /// ImageLabels makes Choices replace text labels with an enum name or a file stem.
        /// </summary>
        internal sealed class Layout
        {
            internal string Signature;
            internal int WheelFields, CategoryFields, ItemFields;
            internal int Categories, SelGroupIdx, SelItemIdx, SelectedItem, Pending, OpenLatch;
            internal int CatName, CatItems, CatSelectedIdx, CatGroupCallback;
            internal int ItemLabels, ItemId, ItemFlag, ItemCallback;
            internal bool ImageLabels;
        }

        /// <summary>
        /// Binds a mod id and hash to a pinned wheel field: an owner of "script" or "controller",
        /// an escaped field name, a declared index and an optional layout Signature. When EnumOwner
        /// is set, the Enum fields point at an enum holder that overrides the wheel's own selection
        /// marks.
        /// </summary>
        internal sealed class Rule
        {
            internal string ModId, Hash, WheelOwner, WheelField, Signature;
            internal int WheelIndex;
            internal string EnumOwner, EnumField, EnumType;
            internal int EnumIndex;
        }

        /// <summary>
        /// Sink for diagnostics; while it is null, messages are dropped but still recorded as
        /// logged.
        /// </summary>
        internal static System.Action<string> Log;
        /// <summary>
        /// Holds the keys of messages already logged, so each mod and outcome pair is reported once
        /// until ResetDiagnostics.
        /// </summary>
        private static readonly HashSet<string> diagLogged = new HashSet<string>();

        /// <summary>
        /// Deduplicates on mod id plus outcome, so details such as a changed hash or controller
        /// type are not reported again. Exceptions from the sink are swallowed so that logging
        /// cannot fail a caller.
        /// </summary>
        private static void Diag(string modId, string outcome, string detail)
        {
            string key = modId + "|" + outcome;
            lock (diagLogged) { if (!diagLogged.Add(key)) return; }
            try
            {
                System.Action<string> l = Log;
                if (l != null) l("NIB wheel skills " + modId + ": no rows (" + outcome + ")" +
                                 (detail == null ? "" : " " + detail));
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Shares the dedupe set under the key "&lt;mod&gt;|OK", so success is logged once per mod
        /// even if the row count later changes.
        /// </summary>
        private static void Info(string modId, string detail)
        {
            lock (diagLogged) { if (!diagLogged.Add(modId + "|OK")) return; }
            try { System.Action<string> l = Log; if (l != null) l("NIB wheel skills " + modId + ": " + detail); }
            catch (Exception) { }
        }
        internal static void ResetDiagnostics() { lock (diagLogged) diagLogged.Clear(); }

        private static Rule WheelRule(string modId, string hash, string owner, string field,
            int index, string signature, string enumOwner, string enumField, int enumIndex,
            string enumType)
        {
            return new Rule { ModId = modId, Hash = hash, WheelOwner = owner, WheelField = field,
                WheelIndex = index, Signature = signature, EnumOwner = enumOwner,
                EnumField = enumField, EnumIndex = enumIndex, EnumType = enumType };
        }

        /// <summary>
        /// Built-in rules. They are loaded into rules at start-up and restored by ResetLayouts.
        /// Every entry here pins a wheel field, so Find takes the pinned path for them; only one
        /// entry also names an enum holder.
        /// </summary>
        private static readonly Rule[] reviewedRules = new Rule[]
        {
            WheelRule("nib_thor", "1C051BA8E26DD2BBE8779BB274156F43854C331290156352AF836B8869132AA0",
                "controller", "\\u0303\\u0312\\u0308", 43, "3974b72d01c9", null, null, 0, null),
            WheelRule("nib_god_of_war",
                "B6568AAC9A4CD1718545B66A3CB05D9C066317C17A736E25DAF15517397656A4",
                "controller", "\\u0303\\u0316\\u0311", 45, "3974b72d01c9", null, null, 0, null),
            WheelRule("nib_peacemaker",
                "A4A637DDFB3ADC7AE083AC78EA449E952754EDCB03A44DEF0025C307F56D6532",
                "controller", "\\u0303\\u0310\\u0306", 43, "3974b72d01c9", null, null, 0, null),
            WheelRule("nib_chainsaw_man",
                "377A3B35C00B938555872BA298F431DD3FDFFEC49C60C42CE6679AD9F53D176F",
                "controller", "\\u0304\\u0300\\u0301", 8, "3974b72d01c9", null, null, 0, null),
            WheelRule("nib_hogwarts_wizardsv",
                "EC615AD60A39D04A74F7D562033967649F8308272D4E47C5CC98D6C99CCAD9A4",
                "controller", "\\u0304\\u030f\\u030a", 7, "3974b72d01c9", null, null, 0, null),
            WheelRule("nib_spiderman",
                "6557F9B56D8A5D4D164C5B0AF0695C2AA4B9072D5100DC18008730F54704380C",
                "script", "\\u0309\\u0309", 83, "c6b3a1c12b19",
                "controller",
                "\\u0303\\u0311\\u0316", 3, "\\u0301\\u0314.\\u0301\\u0313+TSpecialAttack"),
            WheelRule("nib_predator",
                "BB21763824E1A7C27AA89F9C974348D127C3365CAF35D6DECD797C5DDE8CEF50",
                "script", "\\u0307\\u0306", 61, "c6b3a1c12b19", null, null, 0, null),
            WheelRule("nib_chainsaw_weapon",
                "2400D38BCFC51D55866ADACA3A653933508A8ECCCAF3AC7D5D190048E9C97E9B",
                "controller", "\\u0305\\u0303\\u030a", 18, "c6b3a1c12b19", null, null, 0, null),
        };

        /// <summary>
        /// Built-in layouts, keyed by the signature computed from their own field types. Their
        /// indices must agree with the metadata order FieldsOf produces.
        /// </summary>
        private static readonly Layout WheelB = new Layout
        {
            Signature = "c6b3a1c12b19",
            WheelFields = 94, CategoryFields = 9, ItemFields = 27,
            Categories = 50, SelGroupIdx = 72, SelItemIdx = 71, SelectedItem = 81,
            Pending = 83, OpenLatch = 19, CatName = 3, CatItems = 4, CatSelectedIdx = 5,
            CatGroupCallback = 2, ItemLabels = 2, ItemId = 8, ItemFlag = 10, ItemCallback = 20,
        };
        private static readonly Layout WheelC = new Layout
        {
            Signature = "3974b72d01c9",
            WheelFields = 99, CategoryFields = 9, ItemFields = 29,
            Categories = 53, SelGroupIdx = 77, SelItemIdx = 76, SelectedItem = 85,
            Pending = 87, OpenLatch = 20, CatName = 3, CatItems = 4, CatSelectedIdx = 5,
            CatGroupCallback = 2, ItemLabels = 1, ItemId = 7, ItemFlag = 9, ItemCallback = 17,
            ImageLabels = true,
        };

        /// <summary>
        /// Guards layouts, rules, anchors, resolved and enums.
        /// </summary>
        private static readonly object gate = new object();
        private static readonly Dictionary<string, Layout> layouts = new Dictionary<string, Layout>(StringComparer.Ordinal)
        {
            { WheelB.Signature, WheelB },
            { WheelC.Signature, WheelC },
        };
        /// <summary>
        /// Static initialisers run in textual order, so this must stay below reviewedRules or
        /// LoadRules would read a null array.
        /// </summary>
        private static readonly Dictionary<string, Rule> rules = LoadRules();
        /// <summary>
        /// Caches per type whether it declares the addCategory anchor; negative results are cached
        /// too.
        /// </summary>
        private static readonly Dictionary<Type, bool> anchors = new Dictionary<Type, bool>();
        /// <summary>
        /// Caches per wheel type, null included for types that failed to resolve, until
        /// ClearCaches.
        /// </summary>
        private static readonly Dictionary<Type, Resolved> resolved = new Dictionary<Type, Resolved>();
        /// <summary>
        /// Caches per assembly the single TSpecialAttack enum, or null.
        /// </summary>
        private static readonly Dictionary<Assembly, Type> enums = new Dictionary<Assembly, Type>();

        /// <summary>
        /// The matched layout with the three types and their ordered field arrays. The layout
        /// indices address W, C and I.
        /// </summary>
        private sealed class Resolved
        {
            internal Layout L;
            internal Type Wheel, Category, Item;
            internal FieldInfo[] W, C, I;
        }

        /// <summary>
        /// One selectable wheel item. Group and Item are the live objects that Invoke writes
        /// through. Selected comes from the wheel's current indices or, later, from MarkFromEnum.
        /// </summary>
        private sealed class Choice
        {
            internal object Group, Item;
            internal int GroupIndex, ItemIndex;
            internal long AuthorId;
            internal string Label, Path;
            internal bool Selected;
        }

        private sealed class Found
        {
            internal Resolved R;
            internal object Wheel;
        }

        /// <summary>
        /// A later rule with the same key replaces an earlier one.
        /// </summary>
        private static Dictionary<string, Rule> LoadRules()
        {
            var table = new Dictionary<string, Rule>(StringComparer.Ordinal);
            foreach (Rule r in reviewedRules) table[RuleKey(r.ModId, r.Hash)] = r;
            return table;
        }

        /// <summary>
        /// Upper-cases the hash so hash matching ignores case; the mod id stays case-sensitive. For
        /// example, ("nib_x", "ab12") gives "nib_x|AB12", and a null hash gives "nib_x|".
        /// </summary>
        private static string RuleKey(string modId, string hash)
        {
            return modId + "|" + (hash ?? "").ToUpperInvariant();
        }

        private static Rule RuleFor(string modId, string hash)
        {
            lock (gate) { Rule r; return rules.TryGetValue(RuleKey(modId, hash), out r) ? r : null; }
        }

        internal static bool Handles(string controlId)
        {
            return controlId != null && controlId.StartsWith(Prefix, StringComparison.Ordinal);
        }

        /// <summary>
        /// Replaces any layout with the same signature and empties the caches, because cached
        /// resolutions, including failures, may depend on the set of layouts.
        /// </summary>
        internal static void RegisterLayout(Layout layout)
        {
            lock (gate) { layouts[layout.Signature] = layout; ClearCaches(); }
        }

        internal static void RegisterRule(Rule rule)
        {
            lock (gate) { rules[RuleKey(rule.ModId, rule.Hash)] = rule; ClearCaches(); }
        }

        /// <summary>
        /// Drops every registered layout and rule and restores the built-ins. Diagnostics are not
        /// reset.
        /// </summary>
        internal static void ResetLayouts()
        {
            lock (gate)
            {
                layouts.Clear();
                layouts[WheelB.Signature] = WheelB;
                layouts[WheelC.Signature] = WheelC;
                rules.Clear();
                foreach (Rule r in reviewedRules) rules[RuleKey(r.ModId, r.Hash)] = r;
                ClearCaches();
            }
        }

        /// <summary>
        /// Callers hold gate.
        /// </summary>
        private static void ClearCaches()
        {
            anchors.Clear(); resolved.Clear(); enums.Clear();
        }

        /// <summary>
        /// Sorts by MetadataToken so that index n means the nth declared field in metadata order.
        /// Layout indices, pinned indices and signatures all depend on this order.
        /// </summary>
        private static FieldInfo[] FieldsOf(Type t)
        {
            FieldInfo[] fields = t.GetFields(Decl);
            Array.Sort(fields, (a, b) => a.MetadataToken.CompareTo(b.MetadataToken));
            return fields;
        }

        /// <summary>
        /// The anchor is an instance method addCategory(string, bool, short). Build treats its
        /// return type as the category type.
        /// </summary>
        private static bool IsAddCategory(MethodInfo m)
        {
            if (m.Name != "addCategory" || m.IsStatic) return false;
            ParameterInfo[] p = m.GetParameters();
            return p.Length == 3 && p[0].ParameterType == typeof(string)
                && p[1].ParameterType == typeof(bool) && p[2].ParameterType == typeof(short);
        }

        /// <summary>
        /// Checks declared methods only and returns the first match.
        /// </summary>
        private static MethodInfo AnchorOf(Type t)
        {
            foreach (MethodInfo m in t.GetMethods(Decl))
                if (IsAddCategory(m)) return m;
            return null;
        }

        /// <summary>
        /// Reflection failures count as "no anchor" and are cached as false.
        /// </summary>
        private static bool HasAnchor(Type t)
        {
            lock (gate)
            {
                bool result;
                if (anchors.TryGetValue(t, out result)) return result;
                bool has = false;
                try { has = AnchorOf(t) != null; }
                catch (Exception) { has = false; }
                anchors[t] = has;
                return has;
            }
        }

        /// <summary>
        /// Matches only the exact List&lt;T&gt; type; subclasses and interfaces give null.
        /// </summary>
        private static Type ListElement(Type t)
        {
            if (!t.IsGenericType || t.GetGenericTypeDefinition() != typeof(List<>)) return null;
            return t.GetGenericArguments()[0];
        }

        /// <summary>
        /// Names a field type while replacing the wheel, category and item types with ~W, ~C and
        /// ~I, and other types from the mod assembly with ~T. The signature therefore ignores those
        /// types' names. For example, a List of the category type becomes
        /// "System.Collections.Generic.List`1&lt;~C&gt;", and framework types keep their full
        /// names.
        /// </summary>
        private static string TypeName(Type t, Assembly asm, Type wheel, Type category, Type item)
        {
            if (t.IsArray) return TypeName(t.GetElementType(), asm, wheel, category, item) + "[]";
            if (t.IsGenericType)
            {
                var args = new List<string>();
                foreach (Type a in t.GetGenericArguments()) args.Add(TypeName(a, asm, wheel, category, item));
                return t.GetGenericTypeDefinition().FullName + "<" + string.Join(",", args.ToArray()) + ">";
            }
            if (t.IsGenericParameter) return t.Name;
            if (t == wheel) return "~W";
            if (t == category) return "~C";
            if (t == item) return "~I";
            if (t.Assembly == asm) return "~T";
            return t.FullName ?? t.Name;
        }

        /// <summary>
        /// Builds one line per type by joining its field type names with "|", joins the lines with
        /// newlines, hashes the result with SHA-256 and keeps the first 12 hex digits in lower
        /// case. Field names do not contribute: renaming a field keeps the signature, while adding,
        /// removing, reordering or retyping a field changes it.
        /// </summary>
        internal static string Signature(Type wheel, Type category, Type item)
        {
            Assembly asm = wheel.Assembly;
            var lines = new List<string>();
            foreach (Type type in new[] { wheel, category, item })
            {
                var parts = new List<string>();
                foreach (FieldInfo f in FieldsOf(type)) parts.Add(TypeName(f.FieldType, asm, wheel, category, item));
                lines.Add(string.Join("|", parts.ToArray()));
            }
            using (SHA256 sha = SHA256.Create())
            {
                byte[] digest = sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join("\n", lines.ToArray())));
                return BitConverter.ToString(digest).Replace("-", "").Substring(0, 12).ToLowerInvariant();
            }
        }

        /// <summary>
        /// An out-of-range index gives false instead of throwing, so Build can probe any layout.
        /// </summary>
        private static bool Is(FieldInfo[] fields, int index, Type type)
        {
            return index >= 0 && index < fields.Length && fields[index].FieldType == type;
        }
        /// <summary>
        /// Accepts a field typed either object or other. When other is object, this is the same as
        /// Is.
        /// </summary>
        private static bool IsObjectOr(FieldInfo[] fields, int index, Type other)
        {
            return index >= 0 && index < fields.Length
                && (fields[index].FieldType == typeof(object) || fields[index].FieldType == other);
        }

        /// <summary>
        /// A failed Build, whether null or an exception, is cached as null. The type then stays
        /// unresolved until ClearCaches.
        /// </summary>
        private static Resolved Resolve(Type wheel)
        {
            lock (gate)
            {
                Resolved cached;
                if (resolved.TryGetValue(wheel, out cached)) return cached;
                Resolved built = null;
                try { built = Build(wheel); }
                catch (Exception) { built = null; }
                resolved[wheel] = built;
                return built;
            }
        }

        /// <summary>
        /// Chains from the anchor's return type to the category type, and from the category's first
        /// same-assembly List&lt;T&gt; field to the item type. It then looks up the layout by
        /// signature and checks the field counts and every indexed field type. Any mismatch yields
        /// null.
        /// </summary>
        private static Resolved Build(Type wheel)
        {
            MethodInfo anchor = AnchorOf(wheel);
            if (anchor == null) return null;
            Type category = anchor.ReturnType;
            if (category == null || category.Assembly != wheel.Assembly) return null;

            Type item = null;
            foreach (FieldInfo f in FieldsOf(category))
            {
                Type element = ListElement(f.FieldType);
                if (element != null && element.Assembly == wheel.Assembly) { item = element; break; }
            }
            if (item == null) return null;
            Layout layout;
            // The layout is chosen by signature alone; the counts and types below must then agree
            // with it.
            if (!layouts.TryGetValue(Signature(wheel, category, item), out layout)) return null;

            FieldInfo[] w = FieldsOf(wheel), c = FieldsOf(category), i = FieldsOf(item);
            if (w.Length != layout.WheelFields || c.Length != layout.CategoryFields || i.Length != layout.ItemFields)
                return null;
            Type categoryList = typeof(List<>).MakeGenericType(category);
            Type itemList = typeof(List<>).MakeGenericType(item);
            // Every index that Choices and Invoke read or write is type-checked here. This is what
            // makes their later bool casts and Convert calls line up with real field types.
            if (!(Is(w, layout.Categories, categoryList) && Is(w, layout.SelGroupIdx, typeof(int))
                  && Is(w, layout.SelItemIdx, typeof(int)) && IsObjectOr(w, layout.SelectedItem, item)
                  && Is(w, layout.Pending, typeof(bool)) && Is(w, layout.OpenLatch, typeof(bool))
                  && Is(c, layout.CatItems, itemList) && Is(c, layout.CatSelectedIdx, typeof(int))
                  && IsObjectOr(c, layout.CatName, typeof(string))
                  && IsObjectOr(c, layout.CatGroupCallback, typeof(object))
                  && Is(i, layout.ItemLabels, typeof(List<string>))
                  && Is(i, layout.ItemId, typeof(long)) && Is(i, layout.ItemFlag, typeof(bool))
                  && IsObjectOr(i, layout.ItemCallback, typeof(object))))
                return null;
            return new Resolved { L = layout, Wheel = wheel, Category = category, Item = item, W = w, C = c, I = i };
        }

        internal static string Unescape(string text)
        {
            if (text == null) return null;
            return Regex.Replace(text, @"\\u([0-9a-fA-F]{4})",
                m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());
        }

        /// <summary>
        /// Walks from the type up through base types of the same assembly. At each level it returns
        /// the field at the given declared index if its name matches the unescaped name. A negative
        /// or out-of-range index gives null.
        /// </summary>
        internal static FieldInfo PinnedField(Type type, string escapedName, int index)
        {
            if (type == null || escapedName == null) return null;
            string name = Unescape(escapedName);
            for (Type t = type; t != null && t != typeof(object) && t.Assembly == type.Assembly; t = t.BaseType)
            {
                FieldInfo[] fields = FieldsOf(t);
                if (index >= 0 && index < fields.Length && fields[index].Name == name) return fields[index];
            }
            return null;
        }

        /// <summary>
        /// Collects distinct field values of the owner whose runtime type has the anchor. The
        /// field's declared type must be object or itself anchored. Once MaxFields is exceeded,
        /// every further field is skipped.
        /// </summary>
        private static void Scan(object owner, List<object> candidates)
        {
            int inspected = 0;
            Assembly asm = owner.GetType().Assembly;
            for (Type t = owner.GetType(); t != null && t != typeof(object) && t.Assembly == asm; t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(Decl))
                {
                    if (++inspected > MaxFields) break;
                    if (f.FieldType != typeof(object) && !HasAnchor(f.FieldType)) continue;
                    object value;
                    try { value = f.GetValue(owner); } catch (Exception) { continue; }
                    if (value == null || !HasAnchor(value.GetType())) continue;
                    bool listed = false;
                    // object == compares references, so the same wheel reached through two fields
                    // is listed once.
                    foreach (object c in candidates) if (c == value) listed = true;
                    if (!listed) candidates.Add(value);
                }
            }
        }

        /// <summary>
        /// Without a pinned owner, the controller is scanned first and the script only if the
        /// controller yielded nothing. Exactly one candidate must resolve: none gives
        /// WHEEL_SCHEMA_CHANGED and more than one gives WHEEL_AMBIGUOUS. A null reason means
        /// success.
        /// </summary>
        private static Found Find(object script, object controller, Rule rule, out string reason)
        {
            if (rule == null) { reason = "WHEEL_NOT_FOUND"; return null; }
            if (rule.WheelOwner != null) return FindPinned(script, controller, rule, out reason);
            if (controller == null && script == null) { reason = "WHEEL_NOT_FOUND"; return null; }
            var candidates = new List<object>();
            if (controller != null) Scan(controller, candidates);
            if (candidates.Count == 0 && script != null) Scan(script, candidates);
            if (candidates.Count == 0) { reason = "WHEEL_NOT_FOUND"; return null; }

            Found found = null; int count = 0;
            foreach (object candidate in candidates)
            {
                Resolved resolved = Resolve(candidate.GetType());
                if (resolved != null) { count++; found = new Found { R = resolved, Wheel = candidate }; }
            }
            if (count == 0) { reason = "WHEEL_SCHEMA_CHANGED"; return null; }
            if (count > 1) { reason = "WHEEL_AMBIGUOUS"; return null; }
            reason = null;
            return found;
        }

        // Pinned: resolve the declared field by name and declared index.
        // If its type no longer matches the reviewed proof, never substitute another candidate.
        private static Found FindPinned(object script, object controller, Rule rule, out string reason)
        {
            // An owner name other than "script" or "controller" yields WHEEL_NOT_FOUND.
            object owner = rule.WheelOwner == "script" ? script
                : (rule.WheelOwner == "controller" ? controller : null);
            if (owner == null) { reason = "WHEEL_NOT_FOUND"; return null; }
            FieldInfo field = PinnedField(owner.GetType(), rule.WheelField, rule.WheelIndex);
            if (field == null || (field.FieldType != typeof(object) && !HasAnchor(field.FieldType)))
            { reason = "WHEEL_SCHEMA_CHANGED"; return null; }
            object wheel = field.GetValue(owner);
            if (wheel == null) { reason = "WHEEL_NOT_FOUND"; return null; }
            if (!HasAnchor(wheel.GetType())) { reason = "WHEEL_SCHEMA_CHANGED"; return null; }
            Resolved resolved = Resolve(wheel.GetType());
            // A rule with a null Signature accepts whichever layout the wheel resolved to.
            if (resolved == null
                || (rule.Signature != null && !string.Equals(resolved.L.Signature, rule.Signature, StringComparison.Ordinal)))
            { reason = "WHEEL_SCHEMA_CHANGED"; return null; }
            reason = null;
            return new Found { R = resolved, Wheel = wheel };
        }

        /// <summary>
        /// Returns only Find's reason code: null when the wheel is found, WHEEL_NOT_FOUND when no
        /// rule exists. Any exception is reported as WHEEL_SCHEMA_CHANGED.
        /// </summary>
        internal static string Reason(object script, object controller, string modId, string hash)
        {
            string reason;
            try { Find(script, controller, RuleFor(modId, hash), out reason); }
            catch (Exception) { reason = "WHEEL_SCHEMA_CHANGED"; }
            return reason;
        }

        /// <summary>
        /// Matches enums by simple name across all loadable types, using the partial list when some
        /// types fail to load. The result is null unless exactly one match exists, and null is
        /// cached too.
        /// </summary>
        private static Type SpecialAttack(Assembly asm)
        {
            lock (gate)
            {
                Type cached;
                if (enums.TryGetValue(asm, out cached)) return cached;
                Type[] all;
                try { all = asm.GetTypes(); }
                catch (ReflectionTypeLoadException ex) { all = ex.Types; }
                Type found = null; int count = 0;
                foreach (Type type in all)
                {
                    if (type != null && type.IsEnum && type.Name == "TSpecialAttack") { found = type; count++; }
                }
                if (count != 1) found = null;
                enums[asm] = found;
                return found;
            }
        }

        /// <summary>
        /// No bounds checks; the indices were validated in Build.
        /// </summary>
        private static object Get(FieldInfo[] fields, int index, object owner) { return fields[index].GetValue(owner); }
        private static void Set(FieldInfo[] fields, int index, object owner, object value) { fields[index].SetValue(owner, value); }

        /// <summary>
        /// Drops control characters, then trims; null gives "".
        /// </summary>
        private static string Clean(string text)
        {
            if (text == null) return "";
            var sb = new StringBuilder();
            foreach (char ch in text) if (!char.IsControl(ch)) sb.Append(ch);
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Walks at most MaxRows categories and skips any that have a group callback. It skips
        /// items whose flag is true or that carry a callback. When a TSpecialAttack enum exists,
        /// items whose id is not a defined member are filtered out. Labels are built, and rows are
        /// then filtered by KeepUnique.
        /// </summary>
        private static List<Choice> Choices(Found f)
        {
            Resolved r = f.R; object wheel = f.Wheel;
            var result = new List<Choice>();
            Type enumType = SpecialAttack(r.Wheel.Assembly);
            Type enumUnderlying = enumType == null ? null : Enum.GetUnderlyingType(enumType);
            IList categories = Get(r.W, r.L.Categories, wheel) as IList;
            if (categories == null) return result;
            // The wheel's current group and item indices; the choice at exactly that pair starts
            // as Selected.
            int current = Convert.ToInt32(Get(r.W, r.L.SelGroupIdx, wheel));
            int currentItem = Convert.ToInt32(Get(r.W, r.L.SelItemIdx, wheel));
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);

            for (int g = 0; g < categories.Count && g < MaxRows; g++)
            {
                object category = categories[g];
                if (category == null) continue;
                IList items = Get(r.C, r.L.CatItems, category) as IList;
                if (items == null) continue;
                // A non-null group callback excludes every item of that category.
                bool groupCallback = Get(r.C, r.L.CatGroupCallback, category) != null;
                string path = Get(r.C, r.L.CatName, category) as string;
                for (int j = 0; j < items.Count; j++)
                {
                    // Stops at MaxRows but still applies KeepUnique, so duplicates are counted
                    // only among the rows collected.
                    if (result.Count >= MaxRows) return KeepUnique(result, counts);
                    object item = items[j];
                    if (item == null) continue;
                    // Because flagged and callback items are never listed, Invoke can only select
                    // plain items.
                    if (((bool)Get(r.I, r.L.ItemFlag, item) || Get(r.I, r.L.ItemCallback, item) != null) || groupCallback) continue;
                    long authorId = Convert.ToInt64(Get(r.I, r.L.ItemId, item));
                    string enumName = null;
                    if (enumType != null)
                    {
                        object typed;
                        // A conversion failure drops the item. For example, id 300 into a
                        // byte-backed enum throws OverflowException.
                        try { typed = Convert.ChangeType(authorId, enumUnderlying, CultureInfo.InvariantCulture); }
                        catch (Exception) { continue; }
                        if (!Enum.IsDefined(enumType, typed)) continue;
                        enumName = Enum.GetName(enumType, typed);
                    }
                    var labels = new List<string>();
                    IList labelList = Get(r.I, r.L.ItemLabels, item) as IList;
                    if (labelList != null) foreach (object part in labelList)
                    {
                        string clean = Clean(part as string);
                        if (clean.Length > 0) labels.Add(clean);
                    }
                    string label = string.Join(" ", labels.ToArray());
                    // For image-style labels, the enum name is used if known, otherwise the stem
                    // of the first label part; for example, "icons/fire.png" becomes "fire". An
                    // empty label falls back to the enum name or to "#" plus the id, such as
                    // "#17". Labels are cut to 240 characters.
                    if (r.L.ImageLabels || Regex.IsMatch(label, @"\.(png|dds|jpg)$", RegexOptions.IgnoreCase))
                        label = enumName != null ? enumName : Stem(labels.Count > 0 ? labels[0] : "");
                    if (label.Length == 0)
                        label = enumName != null ? enumName
                            : "#" + authorId.ToString(CultureInfo.InvariantCulture);
                    if (label.Length > 240) label = label.Substring(0, 240);
                    var choice = new Choice
                    {
                        Group = category, Item = item, GroupIndex = g, ItemIndex = j,
                        AuthorId = authorId, Label = label, Path = Clean(path),
                        Selected = current == g && currentItem == j
                    };
                    // Two items with the same id in one category would share a control id.
                    // KeepUnique therefore drops both of them.
                    string rowKey = g.ToString() + ":" + authorId.ToString();
                    int priorCount;
                    counts.TryGetValue(rowKey, out priorCount);
                    counts[rowKey] = priorCount + 1;
                    result.Add(choice);
                }
            }
            return KeepUnique(result, counts);
        }

        /// <summary>
        /// Removes everything up to the last slash or backslash, then the extension after the last
        /// dot if that dot is not the first character. For example, "a/b.c.png" becomes "b.c",
        /// while ".png" stays ".png".
        /// </summary>
        private static string Stem(string text)
        {
            int slash = Math.Max(text.LastIndexOf('/'), text.LastIndexOf('\\'));
            if (slash >= 0) text = text.Substring(slash + 1);
            int dot = text.LastIndexOf('.');
            if (dot > 0) text = text.Substring(0, dot);
            return text.Trim();
        }

        /// <summary>
        /// Returns null unless the pinned field is an enum whose FullName equals the rule's
        /// unescaped EnumType. Controls then returns no rows, and Invoke throws
        /// WHEEL_SCHEMA_CHANGED.
        /// </summary>
        private static FieldInfo EnumFieldOf(Rule rule, object script, object controller, out object owner)
        {
            owner = rule.EnumOwner == "script" ? script
                : (rule.EnumOwner == "controller" ? controller : null);
            if (owner == null) return null;
            FieldInfo field = PinnedField(owner.GetType(), rule.EnumField, rule.EnumIndex);
            if (field == null || !field.FieldType.IsEnum || rule.EnumType == null) return null;
            if (!string.Equals(field.FieldType.FullName, Unescape(rule.EnumType), StringComparison.Ordinal))
                return null;
            return field;
        }

        /// <summary>
        /// Returns null for ids that are undefined in the enum or that do not fit its underlying
        /// type.
        /// </summary>
        private static object EnumMember(Type enumType, long id)
        {
            try
            {
                object typed = Convert.ChangeType(id, Enum.GetUnderlyingType(enumType),
                    CultureInfo.InvariantCulture);
                return Enum.IsDefined(enumType, typed) ? Enum.ToObject(enumType, typed) : null;
            }
            catch (Exception) { return null; }
        }

        // For enum-indexed holders the holder is the authoritative selection signal.
        private static void MarkFromEnum(List<Choice> all, long current)
        {
            var selected = new List<Choice>();
            foreach (Choice c in all) if (c.AuthorId == current) selected.Add(c);
            if (selected.Count > 1)
            {
                var refined = new List<Choice>();
                foreach (Choice c in selected) if (c.Selected) refined.Add(c);
                selected = refined.Count > 0 ? refined : selected.GetRange(0, 1);
            }
            foreach (Choice c in all) c.Selected = selected.Contains(c);
        }

        /// <summary>
        /// Keeps choices whose group-and-id key occurred exactly once, preserving their order.
        /// </summary>
        private static List<Choice> KeepUnique(List<Choice> all, Dictionary<string, int> counts)
        {
            var good = new List<Choice>();
            foreach (Choice c in all)
                if (counts[c.GroupIndex.ToString() + ":" + c.AuthorId.ToString()] == 1) good.Add(c);
            return good;
        }

        /// <summary>
        /// Always returns a list, possibly empty. It is empty when the suit is not known or active,
        /// when no rule matches, when the wheel is not found or when the enum holder does not
        /// resolve. A readiness miss is logged only for mods that have a rule.
        /// </summary>
        internal static List<object> Controls(object script, object controller,
            string modId, string binaryHash, bool known, bool active)
        {
            var rows = new List<object>();
            if (!known || !active)
            {
                if (RuleFor(modId, binaryHash) != null)
                    Diag(modId, "NOT_READY_" + (known ? "known" : "unknown")
                        + "_" + (active ? "active" : "inactive"), null);
                return rows;
            }
            try
            {
                Rule rule = RuleFor(modId, binaryHash);
                if (rule == null) { Diag(modId, "NO_RULE", "hash=" + (binaryHash ?? "null")); return rows; }
                string reason;
                Found f = Find(script, controller, rule, out reason);
                if (f == null) { Diag(modId, reason == null ? "WHEEL_NOT_FOUND" : reason,
                    controller == null ? "controller=null" : "controller=" + controller.GetType().FullName); return rows; }
                List<Choice> all = Choices(f);
                // Logged but not fatal; the empty list simply yields no rows.
                if (all.Count == 0) Diag(modId, "NO_CHOICES", "wheel=" + f.Wheel.GetType().FullName);
                if (rule.EnumOwner != null)
                {
                    object owner;
                    FieldInfo field = EnumFieldOf(rule, script, controller, out owner);
                    // An unresolved enum holder returns no rows without a diagnostic.
                    if (field == null) return rows;
                    MarkFromEnum(all, Convert.ToInt64(field.GetValue(owner), CultureInfo.InvariantCulture));
                }
                // The path is the fixed top-level segment alone, or followed by the cleaned
                // category name when that name is non-empty.
                foreach (Choice choice in all)
                    rows.Add(new Dictionary<string, object>{ {"id", Prefix + choice.GroupIndex.ToString()
                        + ":" + choice.AuthorId.ToString(CultureInfo.InvariantCulture)},
                        {"label", choice.Label}, {"path", choice.Path.Length == 0
                            ? new[]{ "Kỹ năng" } : new[]{ "Kỹ năng", choice.Path } },
                        {"kind", "action"}, {"quickGroup", "skills"}, {"enabled", true},
                        {"valueKnown", true}, {"value", choice.Selected}, {"applyMode", "live"} });
                if (rows.Count > 0) Info(modId, "rows=" + rows.Count.ToString());
            }
            catch (Exception ex)
            {
                // Rows built before the exception are discarded, so callers never see a partial
                // list.
                rows.Clear();
                Diag(modId, "EXCEPTION", ex.GetType().Name + ": " + ex.Message);
            }
            return rows;
        }

        /// <summary>
        /// Reports failure by throwing InvalidOperationException with a reason code as its message.
        /// Steps run in order: readiness, prefix, rule, wheel lookup, busy latch, rebuilt choices,
        /// id match, enum value, an already-selected short-circuit, then the writes and a read-back
        /// check.
        /// </summary>
        internal static object Invoke(object script, object controller, string modId,
            string binaryHash, string controlId, bool known, bool active)
        {
            if (!known || !active) throw new InvalidOperationException("SUIT_REQUIRED");
            if (!Handles(controlId)) throw new InvalidOperationException("CONTROL_NOT_SUPPORTED");
            Rule rule = RuleFor(modId, binaryHash);
            if (rule == null) throw new InvalidOperationException("CONTROL_NOT_SUPPORTED");
            string reason;
            Found f; try { f = Find(script, controller, rule, out reason); }
            catch (Exception) { throw new InvalidOperationException("WHEEL_SCHEMA_CHANGED"); }
            if (f == null) throw new InvalidOperationException(reason ?? "WHEEL_SCHEMA_CHANGED");
            Resolved r = f.R; object wheel = f.Wheel;
            Choice target = null; List<Choice> all;
            FieldInfo enumField = null; object enumOwner = null;
            try
            {
                // While the latch is set, nothing is written and WHEEL_BUSY is thrown.
                if ((bool)Get(r.W, r.L.OpenLatch, wheel)) throw new InvalidOperationException("WHEEL_BUSY");
                all = Choices(f);
                if (rule.EnumOwner != null)
                {
                    enumField = EnumFieldOf(rule, script, controller, out enumOwner);
                    if (enumField == null) throw new InvalidOperationException("WHEEL_SCHEMA_CHANGED");
                    MarkFromEnum(all, Convert.ToInt64(enumField.GetValue(enumOwner),
                        CultureInfo.InvariantCulture));
                }
            }
            catch (InvalidOperationException) { throw; }
            catch (Exception) { throw new InvalidOperationException("WHEEL_SCHEMA_CHANGED"); }
            // KeepUnique has already removed duplicate keys, so a second match means the choices
            // are inconsistent and the call is refused.
            foreach (Choice c in all)
            {
                if (string.Equals(Prefix + c.GroupIndex.ToString() + ":" + c.AuthorId.ToString(CultureInfo.InvariantCulture),
                    controlId, StringComparison.Ordinal))
                {
                    if (target != null) throw new InvalidOperationException("CONTROL_NOT_SUPPORTED");
                    target = c;
                }
            }
            if (target == null) throw new InvalidOperationException("CONTROL_NOT_SUPPORTED");
            object selectionValue = null;
            if (enumField != null)
            {
                // The enum value is computed before any write, so an undefined id fails without
                // touching the wheel.
                selectionValue = EnumMember(enumField.FieldType, target.AuthorId);
                if (selectionValue == null) throw new InvalidOperationException("CONTROL_NOT_SUPPORTED");
            }
            // Selecting the current choice returns success without writing anything.
            if (target.Selected) return new { ok = true, applied = true, pending = false, restartRequired = false };

            // Callbacks never run, and Pending is cleared before the enum is written.
            Set(r.W, r.L.SelGroupIdx, wheel, target.GroupIndex);
            // The category's own selected index is set alongside the wheel's group and item
            // indices and its selected item. Pending is written only when it is set.
            Set(r.W, r.L.SelItemIdx, wheel, target.ItemIndex);
            Set(r.C, r.L.CatSelectedIdx, target.Group, target.ItemIndex);
            Set(r.W, r.L.SelectedItem, wheel, target.Item);
            if ((bool)Get(r.W, r.L.Pending, wheel)) Set(r.W, r.L.Pending, wheel, false);
            if (enumField != null) enumField.SetValue(enumOwner, selectionValue);
            // Reads every written field back; the item is compared by reference. Any difference
            // throws WHEEL_UNVERIFIED, and the values already written stay in place.
            if (Get(r.W, r.L.SelectedItem, wheel) != target.Item
                || (bool)Get(r.W, r.L.Pending, wheel)
                || Convert.ToInt32(Get(r.W, r.L.SelGroupIdx, wheel)) != target.GroupIndex
                || Convert.ToInt32(Get(r.W, r.L.SelItemIdx, wheel)) != target.ItemIndex
                || (enumField != null && !Object.Equals(enumField.GetValue(enumOwner), selectionValue)))
                throw new InvalidOperationException("WHEEL_UNVERIFIED");
            return new { ok = true, applied = true, pending = false, restartRequired = false };
        }
    }
}
