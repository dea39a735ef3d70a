using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace TorlaTro
{
    /// <summary>
    /// Keeps a dormant script's hotkey entries from firing while its mod is inactive.
    ///
    /// The guard walks the object graph of the resolved script, within the script's own
    /// assembly, and finds entry objects by shape: a class with an int-backed 'controls'
    /// enum field and an int-backed 'controllerControls' enum field. An entry that reacts
    /// to V, or whose strings name a role, is replaced at its exact position by a shallow
    /// clone whose key fields all hold the enums' none values. On activation every position
    /// that still holds the clone gets its original back.
    ///
    /// The guard never touches an entry it cannot reach 1:1: entries held through an owner,
    /// in an owner's registry, in a read-only list or in an init-only field stay in place.
    /// Any failure restores what was taken and switches the guard off for good.
    /// </summary>
    internal sealed class NibHotkeyGuard
    {
        // One entry type's key fields: the first 'controls' field and the first
        // 'controllerControls' field in source order, both int-backed enums.
        private sealed class Shape
        {
            internal FieldInfo Keyboard;
            internal FieldInfo Pad;
            // Every field of either enum type, and the none values the clone
            // writes into them.
            internal FieldInfo[] AllKeyboard;
            internal FieldInfo[] AllPad;
            internal object KeyboardNone;
            internal object PadNone;
            // The entry's other fields whose declared type is plain object: the
            // strings found in them pick out role entries.
            internal FieldInfo[] Objects;
            // The entry type's declaring type; an object of this type held in one
            // of the entry's object fields is the entry's owner.
            internal Type Owner;
        }

        // An int-backed enum with the given simple name, whichever assembly declares it.
        private static bool IsEnumNamed(Type t, string name)
        {
            // Only the simple name is compared; namespace and declaring assembly are ignored.
            return t.IsEnum && t.Name == name &&
                   Enum.GetUnderlyingType(t) == typeof(int);
        }

        private static readonly Dictionary<Type, Shape> shapes = new Dictionary<Type, Shape>();

        private static Shape ShapeOf(Type t)
        {
            lock (shapes)
            {
                Shape remembered;
                if (shapes.TryGetValue(t, out remembered))
                    return remembered;
                Shape found = null;
                try
                {
                    if (t.IsClass && !t.IsAbstract && !t.IsArray && !t.IsGenericType &&
                        t.Assembly != typeof(object).Assembly)
                    {
                        const BindingFlags F = BindingFlags.Public | BindingFlags.NonPublic
                                             | BindingFlags.Instance | BindingFlags.DeclaredOnly;
                        // DeclaredOnly: key fields inherited from a base type do not make a type
                        // an entry; shapes are per exact runtime type.
                        List<FieldInfo> declared = new List<FieldInfo>(t.GetFields(F));
                        // Metadata token order is deterministic for any well-formed
                        // assembly: source order for class members, which is what
                        // makes 'the first key field' canonical.
                        declared.Sort(delegate(FieldInfo a, FieldInfo b)
                                      { return a.MetadataToken.CompareTo(b.MetadataToken); });
                        FieldInfo firstKeyboard = null, firstPad = null;
                        List<FieldInfo> objects = new List<FieldInfo>();
                        List<FieldInfo> keyboards = new List<FieldInfo>();
                        List<FieldInfo> pads = new List<FieldInfo>();
                        foreach (FieldInfo f in declared)
                        {
                            if (f.IsStatic) continue;
                            if (IsEnumNamed(f.FieldType, "controls"))
                            {
                                keyboards.Add(f);
                                if (firstKeyboard == null) firstKeyboard = f;
                            }
                            else if (IsEnumNamed(f.FieldType, "controllerControls"))
                            {
                                pads.Add(f);
                                if (firstPad == null) firstPad = f;
                            }
                            else if (f.FieldType == typeof(object) && !f.IsStatic)
                                objects.Add(f);
                        }
                        if (firstKeyboard != null && firstPad != null && !firstKeyboard.IsStatic && !firstPad.IsStatic)
                        {
                            // A type whose key enum has no none value is not treated as an entry.
                            object kNone = BatmanWheelHotkeys.NoneOf(firstKeyboard.FieldType);
                            object pNone = BatmanWheelHotkeys.NoneOf(firstPad.FieldType);
                            if (kNone != null && pNone != null)
                            {
                                found = new Shape();
                                found.Keyboard = firstKeyboard;
                                found.Pad = firstPad;
                                found.KeyboardNone = kNone;
                                found.PadNone = pNone;
                                found.AllKeyboard = keyboards.ToArray();
                                found.AllPad = pads.ToArray();
                                found.Objects = objects.ToArray();
                                // Null for a top-level type; entries of such a type never have an
                                // owner.
                                found.Owner = t.DeclaringType;
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    found = null;
                }
                // The cache is static and shared by every guard. A type that is not an entry, or
                // whose inspection threw, is cached as null, so each type is examined once.
                shapes[t] = found; // negative results are remembered too
                return found;
            }
        }

        // Whether an entry reacts to V: any of its key fields, in either binding,
        // holds 0. Either binding reacting is enough.
        private static bool ReactsToV(object entry, Shape shape)
        {
            // Every key field counts, not only the first pair that ReadKeys reports.
            foreach (FieldInfo f in shape.AllKeyboard)
                if (Convert.ToInt32(f.GetValue(entry)) == 0) return true;
            foreach (FieldInfo f in shape.AllPad)
                if (Convert.ToInt32(f.GetValue(entry)) == 0) return true;
            return false;
        }

        internal static string Escape(string text)
        {
            return BatmanHotkeyGuard.Escape(text);
        }

        // One node of the walk: where its value sits (a field of Parent, or List[Index])
        // and the segment that spells it: [i] for an element, {key} for a dictionary
        // member, .name for a field, 'script' or 'static:' at the root.
        private sealed class Node
        {
            // The navigation chain of one node: link to the parent plus how to reach
            // this node's value. The path is spelled from these on demand.
            internal Node Up;
            internal string Seg;
            internal object Parent;
            internal FieldInfo Field;
            internal IList List;
            internal int Index = -1;
            internal object Value;
            // Reached through an owner object; such entries are never masked.
            internal bool ViaOwner;
            internal int Depth;
            internal Shape Shape; // non-null when Value is one of our entries
            internal string Path()
            {
                List<string> parts = new List<string>();
                for (Node n = this; n != null; n = n.Up)
                    parts.Add(n.Seg);
                parts.Reverse();
                return string.Join("", parts.ToArray());
            }
        }

        private sealed class Scan
        {
            internal int Nodes;
            internal bool Truncated;
            internal readonly List<Node> Entries = new List<Node>();
            // Objects of an entry's owner type found in the entry's object fields.
            internal readonly HashSet<object> Owners = new HashSet<object>(RefEq.Instance);
            // Collections held by the owners' fields; entries in them stay in place.
            internal readonly HashSet<object> Registry = new HashSet<object>(RefEq.Instance);
        }

        // Whether a type is the declaring type of a known entry shape.
        private static bool IsOwnerOf(Type t)
        {
            lock (shapes)
            {
                foreach (Shape sh in shapes.Values)
                    if (sh != null && sh.Owner == t) return true;
            }
            return false;
        }

        internal static int DefaultScanIntervalMs = 750;
        // Structural bounds of the walk.
        private const BindingFlags Flags = BindingFlags.Public | BindingFlags.NonPublic
                                         | BindingFlags.Instance;
        /// <summary>
        /// The root is depth 0. A node at depth 9 is not expanded, but an entry at that depth is
        /// still recorded, because the entry test comes first.
        /// </summary>
        private const int MaxDepth = 9;
        private const int MaxNodes = 20000;
        /// <summary>
        /// Collections are visited up to their first 512 items; later items are never seen or
        /// masked.
        /// </summary>
        private const int MaxItems = 512;
        /// <summary>
        /// Report bounds: at most 400 rows and 6 holder paths per row.
        /// </summary>
        private const int MaxListed = 400;
        private const int MaxHolders = 6;

        // Entries whose object-field strings contain one of these are masked even
        // when they do not react to V.
        internal static readonly string[] RoleMarkers =
            { "CallBatmobile", "callBatmobile" };

        private static List<string> Names(object entry, Shape shape)
        {
            List<string> names = new List<string>();
            foreach (FieldInfo f in shape.Objects)
            {
                object v;
                try { v = f.GetValue(entry); } catch (Exception) { continue; }
                string s = v as string;
                if (string.IsNullOrEmpty(s)) continue;
                // At most the first 4 non-empty strings are kept, each cut to 80 characters, so a
                // role marker past that point is not matched.
                if (names.Count < 4)
                    names.Add(s.Length > 80 ? s.Substring(0, 80) : s);
            }
            return names;
        }

        private static bool IsRole(List<string> names)
        {
            foreach (string n in names)
                foreach (string m in RoleMarkers)
                    if (n.IndexOf(m, StringComparison.Ordinal) >= 0) return true;
            return false;
        }

        private static bool Skippable(Type t)
        {
            // All value types are skipped, so struct values, including boxed ones in object
            // fields, are never walked into.
            return t.IsPrimitive || t.IsEnum || t == typeof(string)
                || t.IsPointer || t.IsValueType
                || typeof(Delegate).IsAssignableFrom(t)
                || typeof(System.Reflection.MemberInfo).IsAssignableFrom(t);
        }

        // Graph walk from the resolved script object. Fields are only read on types of
        // the script's own assembly; arrays, lists and dictionaries are enumerated. Every
        // node carries its position, so an entry can later be replaced exactly there.
        private static Scan Walk(object script, bool includeStatics)
        {
            Scan scan = new Scan();
            if (script == null)
                return scan;
            Assembly asm = script.GetType().Assembly;
            if (asm == typeof(object).Assembly)
                return scan;
            HashSet<object> seen = new HashSet<object>(RefEq.Instance);
            // The root is marked seen so a back-reference to the script is not walked again.
            seen.Add(script);
            VisitChildren(scan, asm, seen, new Node { Seg = "script", Value = script });
            if (includeStatics)
            {
                // The statics pass gets a fresh node budget.
                scan.Nodes = 0;
                // Static fields of the assembly's own types.
                Node root = new Node { Seg = "static:" };
                Type[] types;
                // The Types of a ReflectionTypeLoadException hold null for types that failed to
                // load; the loop skips them.
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types; }
                catch (Exception) { types = new Type[0]; }
                foreach (Type t in types)
                {
                    if (t == null || t.ContainsGenericParameters) continue;
                    FieldInfo[] fs;
                    try { fs = t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly); }
                    catch (Exception) { continue; }
                    foreach (FieldInfo f in fs)
                    {
                        // Literal fields are constants with no storage to read.
                        if (f.IsLiteral || Skippable(f.FieldType)) continue;
                        object sv;
                        try { sv = f.GetValue(null); } catch (Exception) { continue; }
                        // The static root has no Value, so the owner test in VisitValue is skipped
                        // for static fields.
                        VisitValue(scan, asm, seen, root,
                                   Escape(t.FullName) + "." + Escape(f.Name),
                                   null, f, null, -1, sv);
                    }
                }
            }
            // An object of an entry's declaring type held in one of the entry's
            // object fields is that entry's owner.
            foreach (Node n in scan.Entries)
                foreach (FieldInfo f in n.Shape.Objects)
                {
                    object o;
                    try { o = f.GetValue(n.Value); } catch (Exception) { continue; }
                    if (o != null && n.Shape.Owner != null && o.GetType() == n.Shape.Owner)
                        scan.Owners.Add(o);
                }
            // Entries held directly by an owner are never masked.
            foreach (Node n in scan.Entries)
                if (n.Parent != null && scan.Owners.Contains(n.Parent))
                    n.ViaOwner = true;
            // Registries: every reference-typed field of an owner's own types whose
            // value is a collection.
            foreach (object o in scan.Owners)
                for (Type c = o.GetType();
                     c != null && c.Assembly == asm && c != typeof(object); c = c.BaseType)
                    foreach (FieldInfo f in c.GetFields(Flags | BindingFlags.DeclaredOnly))
                    {
                        if (f.FieldType.IsValueType) continue;
                        object v;
                        try { v = f.GetValue(o); } catch (Exception) { continue; }
                        // Only lists and dictionaries become registries; other reference-typed
                        // field values are ignored.
                        if (v is IList || v is IDictionary) scan.Registry.Add(v);
                    }
            return scan;
        }

        private static void VisitChildren(Scan scan, Assembly asm, HashSet<object> seen, Node node)
        {
            object v = node.Value;
            Type vt = v.GetType();
            if (vt.IsArray)
            {
                Type elem = vt.GetElementType();
                if (Skippable(elem)) return;
                Array arr = (Array)v;
                // Arrays are tested before IList. Array elements have a list and an index, and
                // arrays of skippable element types are not entered.
                int len = Math.Min(arr.Length, MaxItems);
                for (int i = 0; i < len; i++)
                    VisitValue(scan, asm, seen, node, "[" + i + "]", arr, null, arr, i, arr.GetValue(i));
            }
            else if (v is IDictionary)
            {
                IDictionary d = (IDictionary)v;
                // Copied out first: a script rebuilding its maps between frames must not
                // break the walker mid-enumeration.
                List<DictionaryEntry> entries = new List<DictionaryEntry>();
                try
                {
                    foreach (DictionaryEntry kv in d)
                    {
                        if (entries.Count >= MaxItems) break;
                        entries.Add(kv);
                    }
                }
                catch (InvalidOperationException)
                {
                }
                foreach (DictionaryEntry kv in entries)
                    VisitValue(scan, asm, seen, node, "{" + Escape(Convert.ToString(kv.Key)) + "}",
                               d, null, null, -1, kv.Value);
            }
            else if (v is IList)
            {
                IList l = (IList)v;
                int len = Math.Min(l.Count, MaxItems);
                for (int i = 0; i < len; i++)
                    VisitValue(scan, asm, seen, node, "[" + i + "]", l, null, l, i, l[i]);
            }
            else if (vt.Assembly == asm)
            {
                // The base chain is followed only while it stays in the script's assembly.
                for (Type c = vt; c != null && c.Assembly == asm && c != typeof(object); c = c.BaseType)
                    foreach (FieldInfo f in c.GetFields(Flags | BindingFlags.DeclaredOnly))
                    {
                        if (Skippable(f.FieldType)) continue;
                        object fv;
                        try { fv = f.GetValue(v); } catch (Exception) { continue; }
                        VisitValue(scan, asm, seen, node, "." + Escape(f.Name), v, f, null, -1, fv);
                    }
            }
        }

        private static void VisitValue(Scan scan, Assembly asm, HashSet<object> seen, Node parent,
                                       string seg, object holder, FieldInfo field, IList list,
                                       int index, object value)
        {
            if (value == null)
                return;
            Type t = value.GetType();
            if (Skippable(t))
                return;
            // ViaOwner passes down from the parent, or is set when the parent's type owns a cached
            // shape.
            Node node = new Node { Up = parent, Seg = seg, Parent = holder, Field = field, List = list,
                                   Index = index, Value = value, Depth = parent.Depth + 1,
                                   ViaOwner = parent.ViaOwner
                                       || (parent.Value != null && IsOwnerOf(parent.Value.GetType())) };
            // Entries are recognised only on types of the script's own assembly. An entry node is
            // recorded and not expanded, and it is not added to 'seen', so an entry held at
            // several positions is recorded once per position.
            if (t.Assembly == asm)
            {
                Shape sh = ShapeOf(t);
                if (sh != null)
                {
                    node.Shape = sh;
                    scan.Entries.Add(node);
                    return;
                }
            }
            // Depth is tested before 'seen', so an object met too deep is not marked and can still
            // be expanded through a shorter path. Nodes counts only newly expanded objects.
            if (node.Depth >= MaxDepth || !seen.Add(value) || ++scan.Nodes > MaxNodes)
            {
                if (scan.Nodes > MaxNodes) scan.Truncated = true;
                return;
            }
            VisitChildren(scan, asm, seen, node);
        }

        private static bool ReadKeys(object entry, Shape shape, out int keyboard, out int pad)
        {
            // Reads only the first key field of each binding, as an int.
            keyboard = Convert.ToInt32(shape.Keyboard.GetValue(entry));
            pad = Convert.ToInt32(shape.Pad.GetValue(entry));
            return true;
        }

        /// <summary>
        /// One swapped entry: the exact position it resides at, its original value, the
        /// inert clone the position must read back, and the path for the log.
        /// </summary>
        private sealed class Swap
        {
            internal object Parent;
            internal FieldInfo Field;
            internal IList List;
            internal int Index = -1;
            internal object Original;
            internal object Clone;
            internal string Path;
        }

        // Reference identity for the walker's own bookkeeping: entries, owners and
        // clone maps are keyed by the instance that was seen, never by Equals, so no
        // operator== or GetHashCode of the script is ever invoked.
        private sealed class RefEq : IEqualityComparer<object>
        {
            internal static readonly RefEq Instance = new RefEq();
            public bool Equals(object a, object b) { return ReferenceEquals(a, b); }
            /// <summary>
            /// Identity hash that ignores any override of GetHashCode.
            /// </summary>
            public int GetHashCode(object o) { return RuntimeHelpers.GetHashCode(o); }
        }

        internal int ScanIntervalMs = DefaultScanIntervalMs;
        private readonly string label;
        private readonly Action<string> log;
        private readonly List<Swap> swaps = new List<Swap>();
        private readonly Dictionary<object, object> clones = new Dictionary<object, object>(RefEq.Instance);
        private bool disabled;
        private DateTime nextScan = DateTime.MinValue;
        private int interval = -1;

        internal NibHotkeyGuard(string modLabel, Action<string> logger)
        {
            // Without a label, "NIB" is used; without a logger, messages are discarded.
            label = modLabel ?? "NIB";
            log = logger ?? delegate(string s) { };
        }

        internal int MaskedCount { get { return swaps.Count; } }
        internal bool Disabled { get { return disabled; } }

        private static object Current(Swap s)
        {
            if (s.Field != null)
                return s.Field.GetValue(s.Parent);
            // An index out of range reads as null, which never equals the clone, so the swap
            // counts as replaced.
            return (s.Index >= 0 && s.Index < s.List.Count) ? s.List[s.Index] : null;
        }

        private static void Put(Swap s, object value)
        {
            if (s.Field != null)
                s.Field.SetValue(s.Parent, value);
            else
                s.List[s.Index] = value;
        }

        // One clone per entry, shared across replacements, so two positions of the same
        // entry keep sharing one object. The clone is the entry's shallow copy with every
        // key field set to its none value; strings and all other fields are shared.
        private object CloneInert(object entry, Shape shape)
        {
            object clone;
            // Clones are keyed by the original's identity. Two positions holding one entry get the
            // same clone, and IsOurClone recognises both.
            if (clones.TryGetValue(entry, out clone))
                return clone;
            // MemberwiseClone is protected, hence the reflective call. It copies every field
            // shallowly and runs no constructor.
            clone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic)
                                  .Invoke(entry, null);
            foreach (FieldInfo f in shape.AllKeyboard) f.SetValue(clone, shape.KeyboardNone);
            foreach (FieldInfo f in shape.AllPad) f.SetValue(clone, shape.PadNone);
            // Every key field must read back as its none value before the clone is used.
            foreach (FieldInfo f in shape.AllKeyboard)
                if (!object.Equals(f.GetValue(clone), shape.KeyboardNone))
                    throw new InvalidOperationException("clone readback");
            foreach (FieldInfo f in shape.AllPad)
                if (!object.Equals(f.GetValue(clone), shape.PadNone))
                    throw new InvalidOperationException("clone readback");
            // Cached only after every key field read back its none value; a failed clone is never
            // reused.
            clones[entry] = clone;
            return clone;
        }

        // Whether an object is one of this guard's own inert clones, so item discovery
        // can skip a position that already holds one.
        private bool IsOurClone(object entry)
        {
            foreach (object c in clones.Values)
                if (ReferenceEquals(c, entry))
                    return true;
            return false;
        }

        /// <summary>
        /// Enforcement tick, called per frame while the mod is inactive. At most once per
        /// scan interval it drops positions something else replaced and masks every
        /// eligible entry that reacts to V or names a role.
        /// </summary>
        internal void Mask(object script)
        {
            // Disabled stays set until Reset; Restore does not clear it, so a failed guard keeps
            // returning here.
            if (disabled || script == null)
                return;
            // The interval is read from ScanIntervalMs only on the first tick after construction,
            // Restore or Reset, so a changed ScanIntervalMs takes effect only then.
            if (interval < 0)
                interval = ScanIntervalMs;
            DateTime now = DateTime.UtcNow;
            if (now < nextScan)
                return;
            // Scheduled before any work, so a tick that finds nothing still waits a full interval;
            // a successful scan reschedules with the backed-off value.
            nextScan = now.AddMilliseconds(interval);
            // Discovery runs at the scan interval; the interval doubles over clean
            // intervals and drops back to the floor once a swap was found.
            int before = swaps.Count;
            try
            {
                // A position is dropped, not counted, once something outside this guard
                // replaced its object: the mod activating is what produces that.
                before -= swaps.RemoveAll(delegate(Swap s)
                {
                    // A swap whose position no longer holds the clone is dropped, never restored,
                    // so an object put there by someone else is not overwritten. A read that
                    // throws counts as replaced. 'before' loses the dropped swaps so that only new
                    // swaps reset the backoff: with 3 swaps and 1 dropped, 'before' is 2, and one
                    // new swap makes Count 3 > 2.
                    try { return !ReferenceEquals(Current(s), s.Clone); }
                    catch (Exception) { return true; }
                });
                Scan scan = Walk(script, false);
                foreach (Node n in scan.Entries)
                {
                    // Entries reached through an owner stay in place.
                    if (n.ViaOwner) continue;
                    // Only a writable field or a writable list outside the owners'
                    // registries is a position that can be swapped.
                    bool hasPosition = n.Field != null || n.List != null;
                    // Init-only (readonly) fields are excluded.
                    bool init = n.Field != null && n.Field.IsInitOnly;
                    if (!hasPosition || init) continue;
                    // Read-only lists and lists held by an owner are excluded as well.
                    if (n.List != null && (scan.Registry.Contains(n.List) || n.List.IsReadOnly)) continue;
                    // A role entry's clone still shares the original's strings; without this check
                    // it would match again and be cloned a second time, with the clone recorded as
                    // an original.
                    if (IsOurClone(n.Value)) continue;
                    int k, pad;
                    ReadKeys(n.Value, n.Shape, out k, out pad);
                    bool reactive = ReactsToV(n.Value, n.Shape);
                    bool role = IsRole(Names(n.Value, n.Shape));
                    // Swap only entries reacting to V or naming a role; every other
                    // entry is left exactly as it is.
                    if (reactive || role)
                    {
                        Swap s = new Swap { Parent = n.Parent, Field = n.Field, List = n.List,
                                            Index = n.Index, Original = n.Value,
                                            Path = n.Path() };
                        s.Clone = CloneInert(n.Value, n.Shape);
                        Put(s, s.Clone);
                        // Readback is the contract: a position that does not hold the
                        // clone afterwards gets its original back.
                        if (!ReferenceEquals(Current(s), s.Clone))
                        {
                            // Put back before throwing. RestoreAll only visits recorded swaps, so
                            // a clone left here would never be undone.
                            Put(s, s.Original);
                            throw new InvalidOperationException("holder readback");
                        }
                        // Recorded only after the readback holds, so every recorded swap's
                        // position held its clone at least once.
                        swaps.Add(s);
                        log(label + " hotkey guard: " + (reactive ? "V-reactive" : "role")
                            + " entry at " + s.Path + " masked while the mod is inactive");
                    }
                }
                // Back off over clean intervals, up to 8 seconds.
                interval = swaps.Count > before ? ScanIntervalMs
                         : Math.Min(Math.Max(interval * 2, ScanIntervalMs),
                                    Math.Max(ScanIntervalMs, 8000));
                // With ScanIntervalMs 750 the clean-interval sequence is 750, 1500, 3000, 6000,
                // 8000, 8000. If ScanIntervalMs is above 8000 it is both floor and cap.
                nextScan = now.AddMilliseconds(interval);
            }
            catch (Exception e)
            {
                // A shape change, a renamed type, a moved field: restore what was
                // taken, switch off for good, and say exactly once.
                if (!disabled)
                {
                    disabled = true;
                    // Failures while restoring are swallowed so the single message is still
                    // logged; RestoreAll skips a position that fails and carries on with the rest.
                    try { RestoreAll(); } catch (Exception) { }
                    log(label + " hotkey guard: unsupported shape ("
                        + (e is InvalidOperationException ? e.Message : e.GetType().Name)
                        + "); left untouched");
                }
            }
        }

        /// <summary>
        /// Activation: restore every position that still holds this guard's clone. A
        /// position something else replaced meanwhile is left exactly as found.
        /// </summary>
        private void RestoreAll()
        {
            foreach (Swap s in swaps)
            {
                try
                {
                    if (ReferenceEquals(Current(s), s.Clone))
                    {
                        Put(s, s.Original);
                        log(label + " hotkey guard: entry at " + s.Path + " restored (activation)");
                    }
                }
                catch (Exception) { }
            }
            // Both lists are cleared even when some positions could not be restored, so those
            // clones are no longer recognised as the guard's own.
            swaps.Clear();
            clones.Clear();
        }

        internal void Restore()
        {
            RestoreAll();
            // MinValue makes the next Mask call scan at once instead of waiting out the old
            // schedule.
            nextScan = DateTime.MinValue;
            interval = -1;
        }

        /// <summary>Forget everything: masking a new root/build must neither restore
        /// into a graph that is gone nor leak the previous graph's clone references.</summary>
        internal void Reset()
        {
            // Nothing is written back here; positions still holding clones keep them.
            swaps.Clear();
            clones.Clear();
            disabled = false;
            nextScan = DateTime.MinValue;
            interval = -1;
        }

        // Diagnostics only - never called from enforcement. Includes statics of the
        // mod's own types.
        internal Dictionary<string, object> Diagnose(object script)
        {
            Scan scan = Walk(script, true);
            // Our own clones are flagged in their rows.
            HashSet<object> ours = new HashSet<object>(RefEq.Instance);
            foreach (object c in clones.Values)
                ours.Add(c);
            Dictionary<object, Dictionary<string, object>> byEntry =
                new Dictionary<object, Dictionary<string, object>>(RefEq.Instance);
            // One row per entry, first position found first: shared entries keep
            // their first position and gain holders behind it.
            List<object> order = new List<object>();
            foreach (Node n in scan.Entries)
            {
                Dictionary<string, object> row;
                // Rows are keyed by entry identity, so one entry at several positions gives one
                // row with several holders.
                if (!byEntry.TryGetValue(n.Value, out row))
                {
                    row = new Dictionary<string, object>();
                    int k, pad;
                    ReadKeys(n.Value, n.Shape, out k, out pad);
                    row["keyboard"] = k;
                    row["keyboardName"] = Enum.GetName(n.Shape.Keyboard.FieldType, k);
                    row["pad"] = pad;
                    row["padName"] = Enum.GetName(n.Shape.Pad.FieldType, pad);
                    row["reactsToV"] = ReactsToV(n.Value, n.Shape);
                    row["names"] = Names(n.Value, n.Shape);
                    row["maskedClone"] = ours.Contains(n.Value);
                    row["registry"] = false;
                    row["type"] = Escape(n.Value.GetType().FullName);
                    row["holders"] = new List<object>();
                    byEntry[n.Value] = row;
                    order.Add(n.Value);
                }
                List<object> holders = (List<object>)row["holders"];
                if (holders.Count < MaxHolders)
                    holders.Add(n.Path());
                // The flag is sticky: one position through an owner or a registry marks the whole
                // row.
                if (n.ViaOwner || (n.List != null && scan.Registry.Contains(n.List)))
                    row["registry"] = true;
            }
            // Every reactive entry first, then as many of the rest as the report
            // bound allows.
            List<object> entries = new List<object>();
            int reactiveShown = 0;
            // Two passes: reactive rows fill the list first. reactiveShown counts every reactive
            // entry, including those cut off by MaxListed.
            foreach (bool reactive in new[] { true, false })
                foreach (object entry in order)
                {
                    Dictionary<string, object> r = byEntry[entry];
                    bool reacts = (bool)r["reactsToV"];
                    if (reacts != reactive) continue;
                    if (reactive) reactiveShown++;
                    if (entries.Count < MaxListed)
                        entries.Add(r);
                }
            List<object> holderReport = new List<object>();
            foreach (Swap s in swaps)
                holderReport.Add(s.Path);
            return new Dictionary<string, object> {
                { "entryObjects", order.Count },
                { "reactToV", reactiveShown },
                { "entries", entries },
                { "owners", scan.Owners.Count },
                { "scanNodes", scan.Nodes },
                { "scanTruncated", scan.Truncated },
                { "guardDisabled", disabled },
                { "maskedHolders", holderReport }
            };
        }

        // Description of the running scripts: type, assembly and file name only,
        // never reflected into.
        internal static List<object> DescribeRunningScripts(object mine)
        {
            List<object> report = new List<object>();
            List<GTA.Script> list = NibReflectionHelper.GetRunningScripts();
            int idx = 0;
            foreach (GTA.Script gs in list)
            {
                Dictionary<string, object> row = new Dictionary<string, object>();
                row["index"] = idx++;
                // A null script keeps its index in an otherwise empty row.
                if (gs == null)
                {
                    report.Add(row);
                    continue;
                }
                row["type"] = Escape(gs.GetType().FullName);
                row["assembly"] = Escape(gs.GetType().Assembly.GetName().Name);
                // Left out of the row if reading Filename throws.
                try { row["file"] = gs.Filename; } catch (Exception) { }
                row["thisMod"] = ReferenceEquals(gs, mine);
                report.Add(row);
            }
            return report;
        }
    }

}
