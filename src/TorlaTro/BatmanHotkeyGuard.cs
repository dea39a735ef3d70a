/*
 * Masks selected hotkey entries by reflection: Mask, called repeatedly and throttled by
 * ScanIntervalMs, walks the object graph from the given script object, picks entries that have a
 * writable slot, and writes an inert clone into each slot while keeping a Swap record of slot,
 * original and clone. Watch runs at the start of each Mask call on its own timer and logs flag
 * changes of wheel and HUD objects. Restore, Reset and Fail undo or forget the swaps. Diagnose and
 * DiagnoseHuds run the same walk on demand and return nested dictionaries. All state lives in one
 * guard instance, and the class takes no locks except around the static-field cache.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows.Forms;

namespace TorlaTro
{
    // Batman's hotkey entries that react to the default key (or carry one of the
    // Batmobile call roles) are swapped with inert clones while Batman is
    // inactive. Batman type and member names contain combining marks; they
    // live behind constants and are matched by their exact names.
    //
    // The guard walks every reference path from the host script to the
    // entries. It never touches entries reached through Batman's owner or held
    // in its registries. To restore, it only puts the original back into slots
    // that still hold the clone it wrote.
    // A shape it does not recognise disables the guard, restores, and leaves
    // the game default. Host-assembly statics are walked for the watch and the
    // diagnostics only.
    internal sealed class BatmanHotkeyGuard
    {
        /// <summary>
        /// Instance fields of any visibility; Static is absent, so a static field with one of these
        /// names is never matched by name lookups.
        /// </summary>
        private const BindingFlags Flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>
        /// Compared with Type.FullName by exact ordinal equality in VisitValue, so the strings must
        /// match the runtime name including its nesting separators.
        /// </summary>
        internal const string OwnerType = "\u0318\u0306.\u0318\u0305+\u0306\u0314\u0311";
        private const string EntryType = "\u0318\u0306.\u0318\u0305+\u0306\u0314\u0311+\u030C\u0308\u0304";
        private const string WheelType = "\u0318\u0306.\u0318\u0305+\u0316\u0308\u0306";
        internal const string HudType = "\u0318\u0306.\u0318\u0305+\u0308\u0300\u0313";

        /// <summary>
        /// Looked up by name on the running entry type; a missing or non-enum key field makes
        /// ReadKeys fail, which Mask turns into Fail.
        /// </summary>
        private const string OwnerField = "\u030C\u0309\u0302";
        private const string NameField = "\u030C\u0309\u0307";
        private const string TextField = "\u030C\u0309\u0308";
        private const string KeyboardField = "\u030C\u0309\u0303";
        private const string PadField = "\u030C\u0309\u0304";
        private const string SuppressKeyboardField = "\u030C\u0309\u030C";
        private const string SuppressPadField = "\u030C\u0309\u030D";

        // Wheel fields: open flag, arming flag, title and the wheel's hotkey entry.
        private const string WheelOpenFlag = "\u0308\u0309\u0302";
        private const string WheelArmFlag = "\u0308\u0309\u0303";
        private const string WheelTitleField = "\u0308\u0308\u0313";
        private const string HotkeyField = "\u0308\u0308\u0306";

        /// <summary>
        /// One step of a reference path from the root. Up links toward the root, Seg is the text
        /// this step adds to Path, and Parent with Field, or List with Index, names the slot that
        /// holds Value so Mask can write into it. Index stays -1 for field and dictionary slots.
        /// Depth is 0 at the root.
        /// </summary>
        private sealed class Node
        {
            internal Node Up; internal string Seg;
            internal object Parent; internal FieldInfo Field; internal IList List; internal int Index = -1;
            internal object Value; internal bool ViaOwner; internal int Depth;
            /// <summary>
            /// Joins the segments from the root down: field f, then list index 2 under the script
            /// root, gives "script.f[2]".
            /// </summary>
            internal string Path()
            {
                List<string> parts = new List<string>();
                for (Node n = this; n != null; n = n.Up) parts.Add(n.Seg);
                parts.Reverse();
                return string.Join("", parts.ToArray());
            }
        }

        /// <summary>
        /// Identity comparison, so instances that override Equals or GetHashCode are still told
        /// apart; RuntimeHelpers.GetHashCode returns the identity hash.
        /// </summary>
        private sealed class RefEq : IEqualityComparer<object>
        {
            internal static readonly RefEq Instance = new RefEq();
            public bool Equals(object a, object b) { return a == b; }
            public int GetHashCode(object o) { return RuntimeHelpers.GetHashCode(o); }
        }

        /// <summary>
        /// Result of one Walk. Nodes counts expanded objects, and Truncated records that MaxNodes
        /// was exceeded.
        /// </summary>
        private sealed class Scan
        {
            internal int Nodes; internal bool Truncated;
            internal int StaticTypes, StaticFields, StaticRefs;
            internal readonly List<Node> Entries = new List<Node>();
            internal readonly List<Node> Wheels = new List<Node>();
            internal readonly List<Node> Huds = new List<Node>();
            /// <summary>
            /// Filled both by owner instances met as nodes and by the OwnerField values of found
            /// entries.
            /// </summary>
            internal readonly HashSet<object> Owners = new HashSet<object>(RefEq.Instance);
            /// <summary>
            /// Collections held directly in an owner's fields; Mask leaves entries that sit in any
            /// of them.
            /// </summary>
            internal readonly HashSet<object> Registry = new HashSet<object>(RefEq.Instance);
            // Every control enum field seen in walked graphs: where key and
            // controller wiring can live beyond the known registries.
            internal readonly List<ControlField> Controls = new List<ControlField>();
        }

        /// <summary>
        /// IsV is true for a Keys field holding Keys.V, and for a controls or controllerControls
        /// field holding 0.
        /// </summary>
        private sealed class ControlField
        {
            internal string Path, Kind, EnumName;
            internal int Value;
            internal bool Static, IsV;
        }

        // Host-assembly statics are enumerated once per assembly and the field
        // list is kept; the per-walk work stays the live values only.
        private static readonly Dictionary<Assembly, List<FieldInfo>> staticCache
            = new Dictionary<Assembly, List<FieldInfo>>();
        /// <summary>
        /// Kept in step with staticCache under the same lock, so a cache hit can report the type
        /// count without calling GetTypes again.
        /// </summary>
        private static readonly Dictionary<Assembly, int> staticTypeCount = new Dictionary<Assembly, int>();

        /// <summary>
        /// Keys matches by full name; the two other kinds match by simple Name only, so an enum
        /// with either name in any namespace is counted.
        /// </summary>
        private static string ControlKind(Type t)
        {
            if (t == null || !t.IsEnum) return null;
            // Batman's controller enums (controls, controllerControls) and
            // WinForms Keys.
            if (t.FullName == "System.Windows.Forms.Keys") return "Keys";
            if (t.Name == "controls") return "controls";
            if (t.Name == "controllerControls") return "controllerControls";
            return null;
        }
        /// <summary>
        /// Unreadable fields are skipped. EnumName is null when the value has no defined name, for
        /// example a combined flags value.
        /// </summary>
        private static void AddControl(Scan scan, string path, FieldInfo f, object holder, bool isStatic)
        {
            string kind = ControlKind(f.FieldType);
            if (kind == null) return;
            object value;
            try { value = f.GetValue(holder); }
            catch (Exception) { return; }
            int iv = Convert.ToInt32(value);
            scan.Controls.Add(new ControlField
            {
                Path = path, Kind = kind, EnumName = Enum.GetName(f.FieldType, value),
                Value = iv, Static = isStatic, IsV = kind == "Keys" ? iv == (int)Keys.V : iv == 0
            });
        }
        /// <summary>
        /// Builds the list on the first call for an assembly and serves later calls from the cache.
        /// Only enum control fields and fields whose type Skippable rejects are kept.
        /// </summary>
        private static List<FieldInfo> StaticFieldsOf(Assembly asm, Scan scan)
        {
            List<FieldInfo> cached;
            lock (staticCache)
                if (staticCache.TryGetValue(asm, out cached))
                {
                    scan.StaticTypes = staticTypeCount[asm];
                    return cached;
                }
            cached = new List<FieldInfo>();
            Type[] types;
            try { types = asm.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { types = ex.Types; }
            catch (Exception) { types = new Type[0]; }
            int typeCount = 0;
            foreach (Type t in types)
            {
                // Open generic types are skipped because their static fields cannot be read
                // without type arguments.
                if (t == null || t.ContainsGenericParameters) continue;
                typeCount++;
                FieldInfo[] fs;
                try { fs = t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic); }
                catch (Exception) { continue; }
                foreach (FieldInfo f in fs)
                {
                    if (f.IsLiteral) continue; // compile-time constants cannot hold instances
                    if (ControlKind(f.FieldType) != null || !Skippable(f.FieldType)) cached.Add(f);
                }
            }
            scan.StaticTypes = typeCount;
            lock (staticCache)
            {
                staticCache[asm] = cached;
                staticTypeCount[asm] = typeCount;
            }
            return cached;
        }
        /// <summary>
        /// These instance intervals take the static defaults at construction, so a later change to
        /// the statics affects only guards created afterwards.
        /// </summary>
        internal int WatchIntervalMs = DefaultWatchIntervalMs;
        internal int ScanIntervalMs = DefaultScanIntervalMs;
        internal static int DefaultWatchIntervalMs = 1500;
        internal static int DefaultScanIntervalMs = 750;

        /// <summary>
        /// Records exactly where a clone was written and what it replaced; Current and Put read and
        /// write through Field when it is set, otherwise through List and Index.
        /// </summary>
        private sealed class Swap
        {
            internal object Parent; internal FieldInfo Field; internal IList List; internal int Index;
            internal object Original, Clone;
            internal string Path;
        }

        private readonly Action<string> log;
        private readonly List<Swap> swaps = new List<Swap>();
        /// <summary>
        /// Maps each original entry to its inert clone by identity, so an original held in several
        /// slots gets the same clone in every slot.
        /// </summary>
        private readonly Dictionary<object, object> clones = new Dictionary<object, object>(RefEq.Instance);
        /// <summary>
        /// MinValue lets the first Mask and Watch calls run at once.
        /// </summary>
        private DateTime nextScan = DateTime.MinValue;
        private DateTime nextWatch = DateTime.MinValue;
        /// <summary>
        /// Maps a wheel or HUD path to the last logged signature of its true flags.
        /// </summary>
        private readonly Dictionary<string, string> watched = new Dictionary<string, string>(StringComparer.Ordinal);

        // Hotkey roles of Batman's Batmobile call, matched by entry name.
        internal static readonly string[] RoleNames = new string[]
        {
            "hk" + "CallBatmobile",
            "hk" + "CallBatmobile_mustHoldKey",
            "hk" + "Controller_enterOrCallBatmobile",
            "hk" + "ControllerAuxButton_callBatmobile_override1"
        };
        /// <summary>
        /// Set only by Fail and cleared only by Reset; while set, Mask does nothing.
        /// </summary>
        private bool disabled;
        private int watchLines;

        /// <summary>
        /// A null logger becomes a no-op delegate, so log calls need no null check.
        /// </summary>
        internal BatmanHotkeyGuard(Action<string> logger) { log = logger ?? delegate { }; }

        /// <summary>
        /// Counts live swaps only; Prune drops a swap once its slot no longer holds the clone.
        /// </summary>
        internal int MaskedCount { get { return swaps.Count; } }
        internal bool Disabled { get { return disabled; } }

        /// <summary>
        /// Clears only the scan throttle; the watch throttle keeps its time.
        /// </summary>
        internal void ForceNextScan()
        {
            nextScan = DateTime.MinValue;
        }

        // Every character outside printable ASCII is written as \uXXXX.
        internal static string Escape(string text)
        {
            StringBuilder sb = new StringBuilder();
            string t = text ?? "";
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                if (c > 31 && c < 127) sb.Append(c);
                else sb.Append("\\u").Append(((int)c).ToString("X4"));
            }
            return sb.ToString();
        }

        // Value types, strings, pointers, delegates and reflection members are
        // never walked.
        private static bool Skippable(Type t)
        {
            // IsValueType covers every struct, so reference fields inside a struct are never
            // reached; the check uses the declared type in VisitChildren and the runtime type in
            // VisitValue.
            return t.IsPrimitive || t.IsEnum || t == typeof(string) || t.IsPointer
                || t.IsValueType
                || typeof(Delegate).IsAssignableFrom(t) || typeof(MemberInfo).IsAssignableFrom(t);
        }

        /// <summary>
        /// Walks the script graph, optionally the host-assembly statics, then collects owners from
        /// the found entries and finally their registries. It returns an empty scan for a null
        /// script or a script whose type comes from the core library. One seen set is shared by
        /// both walks, so an object already expanded from the script is not expanded again under a
        /// static path.
        /// </summary>
        private static Scan Walk(object script, bool includeStatics)
        {
            Scan scan = new Scan();
            if (script == null) return scan;
            Assembly asm = script.GetType().Assembly;
            if (asm == typeof(object).Assembly) return scan;
            HashSet<object> seen = new HashSet<object>(RefEq.Instance);
            // Marking the root keeps cycles that lead back to the script from expanding it again.
            seen.Add(script);
            Node root = new Node { Seg = "script", Value = script };
            VisitChildren(scan, asm, seen, root);
            if (includeStatics)
            {
                VisitStatics(scan, asm, seen);
            }
            // Owners are collected after the walk because an entry's owner may never have been
            // reached as a node.
            foreach (Node entry in scan.Entries)
            {
                object owner = ReadObject(entry.Value, OwnerField);
                if (owner != null) scan.Owners.Add(owner);
            }
            foreach (object owner in scan.Owners) AddRegistry(scan, asm, owner);
            return scan;
        }

        // Host-assembly statics, walked from a synthetic root.
        private static void VisitStatics(Scan scan, Assembly asm, HashSet<object> seen)
        {
            // The node counter restarts here, so the static walk gets its own MaxNodes budget.
            scan.Nodes = 0;
            // This root has no Value; paths below it read "static:" plus the escaped declaring
            // type and field name.
            Node root = new Node { Seg = "static:" };
            List<FieldInfo> statics = StaticFieldsOf(asm, scan);
            scan.StaticFields = statics.Count;
            foreach (FieldInfo sf in statics)
            {
                string path = Escape(sf.DeclaringType.FullName) + "." + Escape(sf.Name);
                // Static control enums are recorded with a null holder and are not walked further.
                if (ControlKind(sf.FieldType) != null)
                { AddControl(scan, root.Seg + path, sf, null, true); continue; }
                object v;
                try { v = sf.GetValue(null); }
                catch (Exception) { continue; }
                if (v == null) continue;
                scan.StaticRefs++;
                VisitValue(scan, asm, seen, root, path, null, sf, null, -1, v);
            }
        }

        /// <summary>
        /// Returns null for a missing field, a value-type field, or any exception, a null target
        /// included.
        /// </summary>
        private static object ReadObject(object target, string name)
        {
            try
            {
                FieldInfo f = target.GetType().GetField(name, Flags);
                return f == null || f.FieldType.IsValueType ? null : f.GetValue(target);
            }
            catch (Exception) { return null; }
        }

        // Every list or dictionary an owner holds counts as its registry.
        private static void AddRegistry(Scan scan, Assembly asm, object owner)
        {
            // Climbs the base types only while they belong to the host assembly; fields of outside
            // base types are not read.
            for (Type t = owner.GetType(); t != null && t.Assembly == asm && t != typeof(object); t = t.BaseType)
            {
                FieldInfo[] fs = t.GetFields(BindingFlags.DeclaredOnly | Flags);
                foreach (FieldInfo f in fs)
                {
                    if (f.FieldType.IsValueType) continue;
                    object v;
                    try { v = f.GetValue(owner); }
                    catch (Exception) { continue; }
                    // Only the collection object is recorded; Mask compares an entry's List
                    // against these by identity.
                    if (v is IList || v is IDictionary) scan.Registry.Add(v);
                }
            }
        }

        /// <summary>
        /// Expands one node: arrays, then dictionaries, then other lists, then plain host-assembly
        /// objects through their declared fields. A type that is both a dictionary and a list is
        /// walked as a dictionary, and objects from other assemblies that are not collections are
        /// not expanded.
        /// </summary>
        private static void VisitChildren(Scan scan, Assembly asm, HashSet<object> seen, Node node)
        {
            object value = node.Value;
            Type t = value.GetType();

            if (t.IsArray)
            {
                // An array whose element type is skippable is left out as a whole.
                if (Skippable(t.GetElementType())) return;
                Array a = (Array)value;
                // At most MaxItems elements: an array of 1000 visits indexes 0 through 511.
                int n = Math.Min(a.Length, MaxItems);
                for (int i = 0; i < n; i++)
                    VisitValue(scan, asm, seen, node, "[" + i + "]", a, null, a, i, a.GetValue(i));
                return;
            }
            IDictionary d = value as IDictionary;
            if (d != null)
            {
                int taken = 0;
                foreach (DictionaryEntry de in d)
                {
                    // The post-increment lets 512 values through and stops at the 513th.
                    if (taken++ >= MaxItems) break;
                    // Only values are walked, and the list argument is null, so an entry held in a
                    // dictionary has no writable slot and Mask skips it. An integer key 5 gives
                    // the segment "{5}".
                    VisitValue(scan, asm, seen, node, "{" + Escape(Convert.ToString(de.Key)) + "}", d, null, null, -1, de.Value);
                }
                return;
            }
            IList l = value as IList;
            if (l != null)
            {
                int n = Math.Min(l.Count, MaxItems);
                for (int i = 0; i < n; i++)
                    VisitValue(scan, asm, seen, node, "[" + i + "]", l, null, l, i, l[i]);
                return;
            }
            // plain object: reflect declared reference fields up its chain, host assembly only
            if (t.Assembly != asm) return;
            for (Type c = t; c != null && c.Assembly == asm && c != typeof(object); c = c.BaseType)
            {
                FieldInfo[] fs = c.GetFields(BindingFlags.DeclaredOnly | Flags);
                foreach (FieldInfo f in fs)
                {
                    // Control enum fields are recorded as they are found and never walked.
                    if (ControlKind(f.FieldType) != null)
                    { AddControl(scan, node.Path() + "." + Escape(f.Name), f, value, false); continue; }
                    if (Skippable(f.FieldType)) continue;
                    object v;
                    try { v = f.GetValue(value); }
                    catch (Exception) { continue; }
                    VisitValue(scan, asm, seen, node, "." + Escape(f.Name), value, f, null, -1, v);
                }
            }
        }

        /// <summary>
        /// Wheels, HUDs, owners and entries are recorded before the depth and seen checks. A shared
        /// instance is therefore listed once for every path that reaches it, but it is expanded
        /// only once.
        /// </summary>
        private static void VisitValue(Scan scan, Assembly asm, HashSet<object> seen, Node parent,
            string seg, object holder, FieldInfo field, IList list, int index, object value)
        {
            if (value == null) return;
            Type t = value.GetType();
            if (Skippable(t)) return;
            string name = t.FullName;

            Node n = new Node { Up = parent, Seg = seg, Parent = holder, Field = field, List = list, Index = index, Value = value, Depth = parent.Depth + 1 };
            // Set when the parent is an owner instance or was itself reached through one, so the
            // flag carries down to every descendant.
            n.ViaOwner = parent.ViaOwner || (parent.Value != null && parent.Value.GetType().FullName == OwnerType);

            if (name == EntryType)
            {
                scan.Entries.Add(n);
                return; // a key entry needs no further reflection
            }
            if (name == WheelType) scan.Wheels.Add(n);
            if (name == HudType) scan.Huds.Add(n);
            if (name == OwnerType) scan.Owners.Add(value);
            // Direct fields of the root are at depth 1; a node at depth 8 is still recorded, but
            // its children are not visited.
            if (n.Depth >= MaxDepth) return;
            if (!seen.Add(value)) return;       // visit each instance once
            // Once the budget is exceeded, this and each later call return without expanding,
            // while matches at that level are still recorded.
            if (++scan.Nodes > MaxNodes) { scan.Truncated = true; return; }
            VisitChildren(scan, asm, seen, n);
        }

        private const int MaxDepth = 8;
        private const int MaxNodes = 8000;
        private const int MaxItems = 512;
        /// <summary>
        /// MaxListed bounds the lists in diagnostics; MaxFlagsListed bounds the string fields
        /// listed per object.
        /// </summary>
        private const int MaxListed = 500;
        private const int MaxFlagsListed = 24;

        /// <summary>
        /// Both key fields must exist and be enums; on failure the outputs stay int.MinValue.
        /// </summary>
        private static bool ReadKeys(object entry, out int keyboard, out int pad)
        {
            keyboard = pad = int.MinValue;
            Type et = entry.GetType();
            FieldInfo k = et.GetField(KeyboardField, Flags);
            FieldInfo p = et.GetField(PadField, Flags);
            if (k == null || p == null || !k.FieldType.IsEnum || !p.FieldType.IsEnum) return false;
            keyboard = Convert.ToInt32(k.GetValue(entry));
            pad = Convert.ToInt32(p.GetValue(entry));
            return true;
        }

        private static bool ReactsToV(int keyboard, int pad)
        {
            // Either key field at zero is enough: keyboard 5 with pad 0 returns true.
            return keyboard == 0 || pad == 0;
        }

        // Names are resolved on the running type, never assumed.
        internal static Dictionary<string, object> DescribeEntry(object entry)
        {
            // Each key is added only when its field resolves on the running type; reactsToV is
            // absent when ReadKeys fails, and text is left out when it is empty.
            Dictionary<string, object> d = new Dictionary<string, object>();
            if (entry == null) return d;
            Type t = entry.GetType();
            FieldInfo kf = t.GetField(KeyboardField, Flags);
            FieldInfo pf = t.GetField(PadField, Flags);
            if (kf != null && kf.FieldType.IsEnum)
            {
                object v = kf.GetValue(entry);
                d["keyboard"] = Convert.ToInt32(v);
                d["keyboardName"] = Enum.GetName(kf.FieldType, v);
            }
            if (pf != null && pf.FieldType.IsEnum)
            {
                object v = pf.GetValue(entry);
                d["pad"] = Convert.ToInt32(v);
                d["padName"] = Enum.GetName(pf.FieldType, v);
            }
            int keyboard, pad;
            if (ReadKeys(entry, out keyboard, out pad)) d["reactsToV"] = ReactsToV(keyboard, pad);
            FieldInfo sk = t.GetField(SuppressKeyboardField, Flags);
            FieldInfo sp = t.GetField(SuppressPadField, Flags);
            if (sk != null && sk.FieldType == typeof(bool)) d["suppressKeyboard"] = (bool)sk.GetValue(entry);
            if (sp != null && sp.FieldType == typeof(bool)) d["suppressPad"] = (bool)sp.GetValue(entry);
            string n = ReadObject(entry, NameField) as string;
            string tx = ReadObject(entry, TextField) as string;
            if (n != null) d["name"] = n;
            if (!string.IsNullOrEmpty(tx)) d["text"] = tx;
            return d;
        }

        // Inert clone: MemberwiseClone, both key fields to their None values and
        // both suppress flags cleared. No enum zero is assumed; if None cannot be
        // resolved, fail closed.
        private object CloneInert(object entry)
        {
            // Returns the memoized clone for an original that was cloned before. Every field is
            // checked and both None values are resolved before anything is written. Each throw
            // here reaches Mask's catch and disables the guard.
            object existing;
            if (clones.TryGetValue(entry, out existing)) return existing;
            Type t = entry.GetType();
            FieldInfo kf = t.GetField(KeyboardField, Flags);
            FieldInfo pf = t.GetField(PadField, Flags);
            FieldInfo sk = t.GetField(SuppressKeyboardField, Flags);
            FieldInfo sp = t.GetField(SuppressPadField, Flags);
            if (kf == null || pf == null || sk == null || sp == null || sk.FieldType != typeof(bool) || sp.FieldType != typeof(bool))
                throw new InvalidOperationException("entry fields");
            object noneK = BatmanWheelHotkeys.NoneOf(kf.FieldType);
            object noneP = BatmanWheelHotkeys.NoneOf(pf.FieldType);
            if (noneK == null || noneP == null) throw new InvalidOperationException("entry None value");

            // MemberwiseClone is protected, so it is called by reflection; the copy is shallow,
            // and reference fields such as the name stay shared with the original.
            MethodInfo memberwise = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
            object clone = memberwise.Invoke(entry, null);
            kf.SetValue(clone, noneK);
            pf.SetValue(clone, noneP);
            sk.SetValue(clone, false);
            sp.SetValue(clone, false);
            // Boxed enum values are compared with object.Equals, so equal values count as a match
            // even when the boxes differ.
            if (!object.Equals(kf.GetValue(clone), noneK) || !object.Equals(pf.GetValue(clone), noneP))
                throw new InvalidOperationException("clone readback");
            clones[entry] = clone;
            return clone;
        }

        private static object Current(Swap s)
        {
            // For a list slot an index outside the current count yields null, which Prune and
            // RestoreAll treat as a slot that no longer holds the clone.
            if (s.Field != null) return s.Field.GetValue(s.Parent);
            if (s.Index < 0 || s.Index >= s.List.Count) return null;
            return s.List[s.Index];
        }

        private static void Put(Swap s, object value)
        {
            // The indexer may throw when the list has shrunk; RestoreAll catches that.
            if (s.Field != null) s.Field.SetValue(s.Parent, value);
            else s.List[s.Index] = value;
        }

        // Reference identity against the clones this guard created.
        private bool IsOurClone(object entry)
        {
            // A linear search over the values, because the map is keyed by originals. Without it a
            // clone found in a slot would match again, since its shared name keeps the role, and
            // would be cloned a second time.
            foreach (object c in clones.Values)
                if (c == entry) return true;
            return false;
        }

        // Match Batman entries by their role name.
        private static bool IsRoleMasked(object entry)
        {
            // Ordinal comparison: a name that differs only in case does not match.
            string name = ReadObject(entry, NameField) as string;
            if (name == null) return false;
            foreach (string role in RoleNames)
                if (string.Equals(name, role, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// Mask gives way to its throttle. It runs Watch, drops stale swaps, walks the script graph
        /// without statics, and masks each entry that passes the filters. Any exception disables
        /// the guard through Fail, which first restores every swap made so far.
        /// </summary>
        internal void Mask(object script)
        {
            if (disabled || script == null) return;
            DateTime now = DateTime.UtcNow;
            if (now < nextScan) return;
            // The next time is set before the work, so a run that throws still waits a full
            // interval.
            nextScan = now.AddMilliseconds((double)ScanIntervalMs);

            Watch(script, now);

            try
            {
                Prune();
                Scan scan = Walk(script, false);
                foreach (Node e in scan.Entries)
                {
                    if (e.ViaOwner) continue; // reached through Batman's owner
                    // Roots and dictionary values have neither a field nor a list slot to write.
                    if (e.Field == null && e.List == null) continue;
                    // Lists held by an owner, and read-only lists, are left as they are.
                    if (e.List != null && (scan.Registry.Contains(e.List) || e.List.IsReadOnly)) continue;
                    if (e.Field != null && e.Field.IsInitOnly) continue;
                    int key, pad;
                    // An entry without both enum key fields is a shape this code does not handle,
                    // so the whole guard stops.
                    if (!ReadKeys(e.Value, out key, out pad)) throw new InvalidOperationException("entry fields");
                    if (IsOurClone(e.Value)) continue;                       // already masked
                    if (!ReactsToV(key, pad) && !IsRoleMasked(e.Value)) continue; // neither V-reactive nor a masked role
                    // Example: an entry at index 3 of a list in script field f, with keyboard 0,
                    // passes the filters; its clone is written to [3] and the swap is recorded
                    // with path "script.f[3]".
                    Swap s = new Swap { Parent = e.Parent, Field = e.Field, List = e.List, Index = e.Index, Original = e.Value, Path = e.Path() };
                    s.Clone = CloneInert(e.Value);
                    Put(s, s.Clone);
                    // A holder that does not return the written clone gets the original back
                    // before the guard fails.
                    if (Current(s) != s.Clone) { Put(s, s.Original); throw new InvalidOperationException("holder readback"); }
                    swaps.Add(s);
                    // An entry that both reacts to zero and carries a role name is logged as
                    // "V-reactive".
                    log("Batman hotkey guard: " + (ReactsToV(key, pad) ? "V-reactive" : "role")
                        + " entry at " + s.Path + " masked while Batman is inactive");
                }
            }
            catch (Exception ex) { Fail(ex is InvalidOperationException ? ex.Message : ex.GetType().Name); }
        }

        private void Fail(string reason)
        {
            // Only the first failure restores and logs; later ones return here.
            if (disabled) return;
            disabled = true; // violated shape: stop, leave the game default
            // A failure inside the restore is swallowed, so the disable flag and the log line
            // still take effect.
            try { RestoreAll(); } catch (Exception) { /* best effort */ }
            log("Batman hotkey guard: unsupported shape (" + reason + "); left untouched");
        }

        private void Prune()
        {
            // If Batman reconstructed an entry/list, the old object is no longer ours.
            swaps.RemoveAll(delegate(Swap s)
            {
                try { return Current(s) != s.Clone; }
                catch (Exception) { return true; }
            });
        }

        /// <summary>
        /// Puts originals back only where the slot still holds the clone, then forgets all swaps
        /// and clones either way, so later masking builds fresh clones.
        /// </summary>
        private void RestoreAll()
        {
            foreach (Swap s in swaps)
            {
                try
                {
                    if (Current(s) == s.Clone)
                    {
                        Put(s, s.Original);
                        log("Batman hotkey guard: entry at " + s.Path + " restored (author activation)");
                    }
                }
                catch (Exception) { /* slot gone: nothing of ours there */ }
            }
            swaps.Clear();
            clones.Clear();
        }

        /// <summary>
        /// The throttles and watch signatures are cleared as well, so the next Mask call runs at
        /// once and can mask again unless the guard is disabled.
        /// </summary>
        internal void Restore()
        {
            RestoreAll();
            nextScan = DateTime.MinValue;
            nextWatch = DateTime.MinValue;
            watched.Clear();
        }

        /// <summary>
        /// Forgets swaps and clones without writing originals back, so clones still sitting in
        /// slots stay there. It also re-enables a guard that Fail disabled and restarts the watch
        /// line budget.
        /// </summary>
        internal void Reset()
        {
            swaps.Clear();
            clones.Clear();
            disabled = false;
            nextScan = DateTime.MinValue;
            nextWatch = DateTime.MinValue;
            watched.Clear();
            watchLines = 0;
        }

        private static List<string> TrueFlags(object obj)
        {
            List<string> flags = new List<string>();
            // Unlike VisitChildren, this climbs the whole inheritance chain whatever the assembly.
            for (Type t = obj.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                FieldInfo[] fs = t.GetFields(BindingFlags.DeclaredOnly | Flags);
                foreach (FieldInfo f in fs)
                {
                    if (f.FieldType != typeof(bool)) continue;
                    try { if ((bool)f.GetValue(obj)) flags.Add(Escape(f.Name)); }
                    catch (Exception) { /* unreadable field */ }
                }
            }
            // The ordinal sort makes the signature independent of the order reflection returns
            // fields in.
            flags.Sort(StringComparer.Ordinal);
            return flags;
        }

        // One-line diagnostics, each line signature-gated: logs changes of the
        // true bool flags of every visited wheel and HUD widget.
        private const int MaxWatchLines = 300;
        private void Watch(object script, DateTime now)
        {
            // Once the line cap is reached, Watch stays silent until Reset.
            if (now < nextWatch || watchLines >= MaxWatchLines) return;
            nextWatch = now.AddMilliseconds((double)WatchIntervalMs);
            try
            {
                // Statics are included, so wheels and HUDs reachable only from host-assembly
                // statics are watched too.
                Scan scan = Walk(script, true);
                HashSet<string> live = new HashSet<string>(StringComparer.Ordinal);
                foreach (List<Node> family in new List<Node>[] { scan.Wheels, scan.Huds })
                foreach (Node n in family)
                {
                    string path = n.Path();
                    // The same instance reached twice by one path is logged once; a different path
                    // counts as a different object.
                    if (!live.Add(path)) continue;
                    List<string> flags = TrueFlags(n.Value);
                    string sig = string.Join(",", flags.ToArray());
                    string prev;
                    bool known = watched.TryGetValue(path, out prev);
                    // The signature is stored before the filters, so a first silent sighting still
                    // sets the baseline.
                    watched[path] = sig;
                    // Example: a new wheel with no true flags is stored as "" without a line; when
                    // flag X later turns true, the line reads "flags [] -> [X]".
                    if (!known && sig.Length == 0) continue;          // new and without flags
                    if (known && prev == sig) continue;               // unchanged
                    // With the cap at 300, the 301st change is counted but not logged, and from
                    // then on Watch returns early.
                    if (++watchLines > MaxWatchLines) return;
                    log("Batman HUD watch: " + (n.Value.GetType().FullName == HudType ? "hud " : "wheel ") + path
                        + " flags [" + (known ? prev : "new") + "] -> [" + sig + "]");
                }
            }
            catch (Exception) { /* diagnostics only */ }
        }

        // Evidence for a wheel/HUD-widget instance: path, type, parent types,
        // every true bool flag and non-empty string fields.
        private static Dictionary<string, object> DescribeObject(Node node)
        {
            // Parents lists up to four ancestors that have a value, so the static root is left
            // out; string values are cut to 80 characters.
            Dictionary<string, object> d = new Dictionary<string, object>();
            d["path"] = node.Path();
            d["type"] = Escape(node.Value.GetType().FullName);
            d["trueFlags"] = TrueFlags(node.Value);
            List<object> up = new List<object>();
            for (Node n = node.Up; n != null && up.Count < 4; n = n.Up)
                if (n.Value != null) up.Add(Escape(n.Value.GetType().FullName));
            d["parents"] = up;
            List<object> strings = new List<object>();
            // The climb stops once 24 strings are collected.
            for (Type t = node.Value.GetType(); t != null && t != typeof(object) && strings.Count < MaxFlagsListed; t = t.BaseType)
            {
                FieldInfo[] fs = t.GetFields(BindingFlags.DeclaredOnly | Flags);
                foreach (FieldInfo f in fs)
                {
                    if (f.FieldType != typeof(string)) continue;
                    string v;
                    try { v = (string)f.GetValue(node.Value); }
                    catch (Exception) { continue; }
                    if (!string.IsNullOrEmpty(v) && strings.Count < MaxFlagsListed)
                        strings.Add(Escape(f.Name) + "=" + Escape(v.Length > 80 ? v.Substring(0, 80) : v));
                }
            }
            d["strings"] = strings;
            return d;
        }

        // Bounded HUD and wheel instance diagnostics.
        internal Dictionary<string, object> DiagnoseHuds(object script)
        {
            // Ignores both throttles and walks with statics; the counts are totals, while each
            // list is capped at MaxListed.
            Scan scan = Walk(script, true);
            List<object> descs = new List<object>();
            foreach (Node n in scan.Huds)
            {
                if (descs.Count >= MaxListed) break;
                descs.Add(DescribeObject(n));
            }
            List<object> wheels = new List<object>();
            foreach (Node n in scan.Wheels)
            {
                if (wheels.Count >= MaxListed) break;
                wheels.Add(DescribeObject(n));
            }
            return new Dictionary<string, object>
            {
                { "huds", descs }, { "hudCount", scan.Huds.Count },
                { "wheels", wheels }, { "wheelCount", scan.Wheels.Count },
                { "scanNodes", scan.Nodes }, { "scanTruncated", scan.Truncated },
                { "watchLines", watchLines }
            };
        }

        internal Dictionary<string, object> Diagnose(object script)
        {
            // Builds one report from a fresh walk with statics: entries grouped by object, wheels
            // with their hotkey entry and flags, control enum fields, and the guard's own
            // counters.
            Scan scan = Walk(script, true);
            // A set of the clones for identity lookups; the clone map itself is keyed by
            // originals.
            HashSet<object> ours = new HashSet<object>(RefEq.Instance);
            foreach (object c in clones.Values) ours.Add(c);
            List<object> maskedPaths = new List<object>();
            foreach (Swap s in swaps) maskedPaths.Add(s.Path);

            // De-duplicated physical entries: the walk can reach one entry from
            // several holders; each entry object is described once with its
            // holder paths.
            Dictionary<object, Dictionary<string, object>> byObject
                = new Dictionary<object, Dictionary<string, object>>(RefEq.Instance);
            List<object> order = new List<object>();
            foreach (Node e in scan.Entries)
            {
                Dictionary<string, object> dd;
                if (!byObject.TryGetValue(e.Value, out dd))
                {
                    dd = DescribeEntry(e.Value);
                    dd["holders"] = new List<object>();
                    dd["maskedClone"] = ours.Contains(e.Value);
                    dd["registry"] = false;
                    byObject[e.Value] = dd;
                    order.Add(e.Value);
                }
                List<object> holders = (List<object>)dd["holders"];
                // At most eight holder paths are kept per entry; further paths are dropped.
                if (holders.Count < 8) holders.Add(e.Path());
                // Set once any path reaches the entry through an owner or an owner's list, and
                // never reset by a later path.
                if (e.ViaOwner || (e.List != null && scan.Registry.Contains(e.List))) dd["registry"] = true;
            }
            // V-reactive entries first, so the bound never cuts them off.
            List<object> entries = new List<object>();
            int reactiveCount = 0;
            int emitted = 0;
            // Two passes list reactive entries first. reactiveCount counts every reactive entry
            // even past the cap: 600 reactive and 10 others list 500 reactive entries and report
            // 600.
            foreach (bool wantReactive in new bool[] { true, false })
                foreach (object o in order)
                {
                    Dictionary<string, object> dd = byObject[o];
                    // An entry whose key fields could not be read has no reactsToV key and is
                    // treated as not reactive.
                    bool reactive = dd.ContainsKey("reactsToV") && (bool)dd["reactsToV"];
                    if (reactive != wantReactive) continue;
                    if (reactive) reactiveCount++;
                    if (emitted >= MaxListed) continue;
                    entries.Add(dd);
                    emitted++;
                }

            List<object> wheels = new List<object>();
            foreach (Node n in scan.Wheels)
            {
                Dictionary<string, object> wd = new Dictionary<string, object>();
                wd["path"] = n.Path();
                FieldInfo sf = n.Value.GetType().GetField(HotkeyField, Flags);
                // The hotkey field is read without a type check, and whatever object it holds is
                // passed to DescribeEntry.
                object entryObj = sf == null ? null : sf.GetValue(n.Value);
                wd["entry"] = entryObj == null ? null : DescribeEntry(entryObj);
                // True only while the wheel's field holds one of this guard's clones.
                wd["entryMasked"] = entryObj != null && ours.Contains(entryObj);
                string title = ReadObject(n.Value, WheelTitleField) as string;
                if (title != null) wd["title"] = title;

                FieldInfo openF = n.Value.GetType().GetField(WheelOpenFlag, Flags);
                if (openF != null && openF.FieldType == typeof(bool)) wd["openFlag"] = (bool)openF.GetValue(n.Value);
                FieldInfo armF = n.Value.GetType().GetField(WheelArmFlag, Flags);
                if (armF != null && armF.FieldType == typeof(bool)) wd["armFlag"] = (bool)armF.GetValue(n.Value);
                wheels.Add(wd);
            }

            List<object> controls = new List<object>();
            int vCount = 0;
            // V-mapped fields first, so the bound never cuts them off.
            int emittedControls = 0;
            // As with entries, V-mapped fields come first, and vCount counts all of them even past
            // the cap.
            foreach (bool wantV in new bool[] { true, false })
            foreach (ControlField cf in scan.Controls)
            {
                if (cf.IsV != wantV) continue;
                if (cf.IsV) vCount++;
                if (emittedControls >= MaxListed) continue;
                Dictionary<string, object> cdict = new Dictionary<string, object>();
                cdict["path"] = cf.Path;
                cdict["kind"] = cf.Kind;
                cdict["value"] = cf.Value;
                cdict["name"] = cf.EnumName;
                cdict["static"] = cf.Static;
                cdict["isV"] = cf.IsV;
                controls.Add(cdict);
                emittedControls++;
            }

            return new Dictionary<string, object>
            {
                { "controlFields", controls }, { "controlFieldsV", vCount }, { "controlFieldsTotal", scan.Controls.Count },
                { "staticFields", scan.StaticFields }, { "staticRefs", scan.StaticRefs },
                { "staticTypes", scan.StaticTypes }, { "scanNodes", scan.Nodes },
                { "scanTruncated", scan.Truncated }, { "guardDisabled", disabled },
                { "owners", scan.Owners.Count }, { "entryObjects", order.Count },
                { "reactToV", reactiveCount }, { "maskedHolders", maskedPaths },
                { "wheels", wheels }, { "entries", entries }
            };
        }
    }
}
