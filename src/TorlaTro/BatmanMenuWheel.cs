/*
 * Exposes another script's ability wheel as a list of remote controls and drives it through
 * reflection on private instance fields. OriginalControls and OpenOriginal check that the powers
 * are active and owned by the player before offering or opening the wheel menu. Choices flattens
 * the wheel's groups and items into Choice records. Controls turns those records into control
 * dictionaries, and Invoke writes the chosen indices and item back into the wheel. Every check
 * raises InvalidOperationException with a code string, and callers either report it or let it
 * propagate.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using GTA;

namespace TorlaTro
{
    internal static class BatmanMenuWheel
    {
        /// <summary>
        /// Instance fields of any visibility, so private state of the target objects is reachable.
        /// </summary>
        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// Full type name the wheel object must have; Wheel compares against it so that an
        /// unexpected type is rejected rather than misread.
        /// </summary>
        const string WheelType = "\u0318\u0306.\u0318\u0305+\u0316\u0308\u0306";

        /// <summary>
        /// GetField returns null for an unknown name, so a missing field surfaces as a
        /// NullReferenceException here rather than a null result.
        /// </summary>
        static object Read(object owner, string name)
        {
            return owner.GetType().GetField(name, Flags).GetValue(owner);
        }

        /// <summary>
        /// Writes straight into the object with no type or range check; callers must pass a value
        /// of the field's type.
        /// </summary>
        static void Write(object owner, string name, object value)
        {
            owner.GetType().GetField(name, Flags).SetValue(owner, value);
        }

        /// <summary>
        /// Returns null when the owner or wheel is absent, and throws only when a wheel exists but
        /// has the wrong type.
        /// </summary>
        static object Wheel(object script)
        {
            object owner = Read(script, "\u0352\u0308");
            if (owner == null)
                return null;
            object wheel = Read(owner, "\u0318\u0304\u030E");
            if (wheel != null && wheel.GetType().FullName != WheelType)
                throw new InvalidOperationException("BATMAN_WHEEL_SCHEMA_CHANGED");
            return wheel;
        }

        /// <summary>
        /// Stricter than Wheel: every failed precondition throws instead of returning null.
        /// </summary>
        static object OwnedWheel(object script)
        {
            // A nonzero value in this script field blocks access; Invoke performs the same check.
            if (Convert.ToInt32(Read(script, "\u030E\u0306")) != 0)
                throw new InvalidOperationException("BATMAN_TRANSITION_BUSY");
            object owner = Read(script, "\u0352\u0308");
            object ai = Read(script, "\u0306\u0313");
            if (owner == null || ai == null)
                throw new InvalidOperationException("BATMAN_POWERS_NOT_ACTIVE");
            Ped suit = Read(owner, "\u0318\u0304\u030F") as Ped;
            // The stored ped must still exist, must be the current player character, and the
            // owner's field must hold the very same object as the script's ai field.
            if (suit == null || !suit.Exists() || suit.Handle != Game.Player.Character.Handle ||
                !object.ReferenceEquals(Read(owner, "\u0318\u0304\u030D"), ai))
                throw new InvalidOperationException("BATMAN_AI_OWNERSHIP_UNKNOWN");
            object wheel = Wheel(script);
            if (wheel == null)
                throw new InvalidOperationException("BATMAN_POWERS_NOT_ACTIVE");
            return wheel;
        }

        /// <summary>
        /// Resolves the parameterless instance method that opens the wheel, validated by signature
        /// and metadata token so a renamed or changed method is refused.
        /// </summary>
        static MethodInfo OpenHandler(object wheel)
        {
            MethodInfo method = wheel.GetType().GetMethod(
                "\u0318\u0308\u0306", Flags, null, Type.EmptyTypes, null);
            if (method == null || method.IsStatic || method.ReturnType != typeof(void) || method.MetadataToken != 0x06000B90)
                throw new InvalidOperationException("BATMAN_WHEEL_SCHEMA_CHANGED");
            return method;
        }

        /// <summary>
        /// Builds the key name by passing the keyboard value from the hotkey entry to a static
        /// formatter found in the wheel's assembly, with false as the second argument.
        /// </summary>
        static string KeyLabel(object wheel)
        {
            object input = Read(wheel, BatmanWheelHotkeys.EntryField);
            if (input == null)
                throw new InvalidOperationException("NIB_MENU_KEY_UNAVAILABLE");
            object key = Read(input, BatmanWheelHotkeys.KeyboardField);
            // Passing true makes GetType throw when the type is missing instead of returning null.
            var type = wheel.GetType().Assembly.GetType("\u0318\u0306.\u0318\u0305", true);
            MethodInfo method = type.GetMethod(
                "\u0301\u0300\u0314", BindingFlags.Static | BindingFlags.Public |
                BindingFlags.NonPublic, null, new[] { key.GetType(), typeof(bool) }, null);
            if (method == null)
                throw new InvalidOperationException("BATMAN_WHEEL_SCHEMA_CHANGED");
            // A non-string result becomes null, which OriginalControls treats as no key to show.
            return method.Invoke(null, new[] { key, false }) as string;
        }

        /// <summary>
        /// Always returns exactly one control; it starts disabled and is enabled only if every
        /// check below passes.
        /// </summary>
        internal static List<object> OriginalControls(object script)
        {
            var control = new Dictionary<string, object> {
                { "id", "menu:open_original" }, { "label", "Mở menu mod" },
                { "path", new[] { "Menu mod" } }, { "kind", "action" },
                { "enabled", false }, { "valueKnown", false }, { "applyMode", "live" }
            };
            try
            {
                object wheel = OwnedWheel(script);
                OpenHandler(wheel);
                string key = KeyLabel(wheel);
                if (!string.IsNullOrWhiteSpace(key))
                    control["label"] = "Mở menu mod (" + key + ")";
                control["enabled"] = true;
            }
            catch (Exception e)
            {
                // Errors other than InvalidOperationException, such as a missing field or a
                // reflection failure, are all reported as a schema change.
                control["reason"] = e is InvalidOperationException ? e.Message : "BATMAN_WHEEL_SCHEMA_CHANGED";
            }
            return new List<object> { control };
        }

        /// <summary>
        /// Runs the same checks as OriginalControls but lets their exceptions reach the caller.
        /// </summary>
        internal static object OpenOriginal(object script)
        {
            object wheel = OwnedWheel(script);
            MethodInfo handler = OpenHandler(wheel);
            // The label itself is discarded; the call runs so that opening fails in the same cases
            // where the control would be disabled.
            KeyLabel(wheel);
            return Open(wheel, handler);
        }

        internal static object Open(object wheel, MethodInfo method)
        {
            // The handler is called only when this flag is false, so repeated requests do not
            // re-run it.
            bool wasOpen = (bool)Read(wheel, "\u0308\u0309\u0302");
            if (!wasOpen)
                method.Invoke(wheel, null);
            // Re-reading the flag after the call confirms the open took effect; alreadyOpen
            // reports whether it was set beforehand.
            if (!(bool)Read(wheel, "\u0308\u0309\u0302"))
                throw new InvalidOperationException("NIB_MENU_OPEN_UNVERIFIED");
            return new { ok = true, applied = true, alreadyOpen = wasOpen };
        }

        /// <summary>
        /// Snapshot of one wheel item, with its position, a derived id and its selection state at
        /// read time.
        /// </summary>
        sealed class Choice
        {
            internal object Item, Group;
            internal int GroupIndex, ItemIndex;
            internal string Id, Label, Path;
            internal bool Enabled, Selected;
        }

        /// <summary>
        /// A null wheel gives an empty list, which lets Controls return nothing when powers are
        /// inactive.
        /// </summary>
        static List<Choice> Choices(object wheel)
        {
            var result = new List<Choice>();
            if (wheel == null) return result;
            var groups = (IList)Read(wheel, "\u0308\u030A\u0308");
            for (int groupIndex = 0; groupIndex < groups.Count; groupIndex++)
            {
                object group = groups[groupIndex];
                var items = (IList)Read(group, "\u030C\u030E\u030C");
                for (int itemIndex = 0; itemIndex < items.Count; itemIndex++)
                {
                    object item = items[itemIndex];
                    var words = new List<string>();
                    // Non-string words become empty strings, so the joined label keeps its word
                    // positions.
                    foreach (object word in (IList)Read(item, "\u030C\u030D\u0302"))
                        words.Add(word as string ?? "");
                    long callback = Convert.ToInt64(Read(item, "\u030C\u030D\u0308"));
                    // Items with callback 1000 or 1001 are left out completely, so they get no
                    // Choice and no id.
                    if (callback == 1000 || callback == 1001) continue;
                    // An item is enabled only when its callback lies in 500..601, its boolean
                    // field is false, its own and its group's reference fields are null.
                    bool mapped = callback >= 500 && callback <= 601 &&
                        !(bool)Read(item, "\u030C\u030D\u030A") && Read(item, "\u030C\u030D\u0314") == null &&
                        Read(group, "\u030C\u030E\u030A") == null;
                    // The id combines the group index with the callback, for example group 2 and
                    // callback 512 give "wheel:2:512"; the item index is not part of it.
                    result.Add(new Choice {
                        Item = item, Group = group, GroupIndex = groupIndex, ItemIndex = itemIndex,
                        Id = "wheel:" + groupIndex + ":" + callback, Label = string.Join(" ", words),
                        Path = Read(group, "\u030C\u030E\u030B") as string, Enabled = mapped,
                        Selected = Convert.ToInt32(Read(wheel, "\u0308\u030B\u0305")) == groupIndex &&
                            Convert.ToInt32(Read(wheel, "\u0308\u030B\u0304")) == itemIndex
                    });
                }
            }
            return result;
        }

        /// <summary>
        /// Only enabled choices become controls; the value field reports whether that item is
        /// currently selected.
        /// </summary>
        internal static List<object> Controls(object script)
        {
            var result = new List<object>();
            foreach (Choice choice in Choices(Wheel(script)))
            {
                if (!choice.Enabled) continue;
                var control = new Dictionary<string, object> {
                    { "id", choice.Id }, { "label", string.IsNullOrEmpty(choice.Label) ? choice.Id : choice.Label },
                    { "path", new[] { "Trang bị", string.IsNullOrEmpty(choice.Path) ? "Batman" : choice.Path } },
                    { "kind", "action" }, { "enabled", choice.Enabled }, { "valueKnown", true },
                    { "value", choice.Selected }, { "applyMode", "live" }, { "quickGroup", "skills" }
                };
                result.Add(control);
            }
            return result;
        }

        internal static object Invoke(object script, string id)
        {
            object wheel = Wheel(script);
            if (wheel == null) throw new InvalidOperationException("BATMAN_POWERS_NOT_ACTIVE");
            // Checked after the wheel lookup, so inactive powers are reported before a busy
            // transition.
            if (Convert.ToInt32(Read(script, "\u030E\u0306")) != 0) throw new InvalidOperationException("BATMAN_TRANSITION_BUSY");
            // Refuses while the wheel is open or while the flag set at the end of this method is
            // still true.
            if ((bool)Read(wheel, "\u0308\u0309\u0302") || (bool)Read(wheel, "\u0308\u030B\u0310"))
                throw new InvalidOperationException("BATMAN_WHEEL_BUSY");
            Choice found = null;
            foreach (Choice choice in Choices(wheel))
                if (choice.Id == id) { if (found != null) throw new InvalidOperationException("BATMAN_WHEEL_SCHEMA_CHANGED"); found = choice; }
            if (found == null || !found.Enabled) throw new InvalidOperationException("CONTROL_NOT_SUPPORTED");
            // Selecting the current item writes nothing and reports changed as false.
            if (found.Selected) return new { ok = true, applied = true, changed = false, busy = false };
            // Both indices, the group's index and the item reference are written before the flag,
            // so the flag is raised only once the selection is complete.
            Write(wheel, "\u0308\u030B\u0305", found.GroupIndex);
            Write(wheel, "\u0308\u030B\u0304", found.ItemIndex);
            Write(found.Group, "\u030C\u030E\u030D", found.ItemIndex);
            Write(wheel, "\u0308\u030B\u030E", found.Item);
            // Once this is true, further Invoke calls fail with BATMAN_WHEEL_BUSY while it stays
            // set.
            Write(wheel, "\u0308\u030B\u0310", true);
            // Reading the item field back confirms the write held the same object reference.
            if (!object.ReferenceEquals(Read(wheel, "\u0308\u030B\u030E"), found.Item))
                throw new InvalidOperationException("BATMAN_WHEEL_UNVERIFIED");
            return new { ok = true, applied = true, changed = true, busy = false };
        }
    }
}
