/*
 * Lists the script's key-binding entries as keyboard and controller controls and applies new keys
 * or suppression flags to them. For each platform an entry allows, Controls emits the binding plus
 * a bool that suppresses default handling. Invoke strips a ":suppress" suffix, finds the single
 * entry whose identity-based id matches, and dispatches to Apply or ApplySuppression. Both capture
 * persisted key state, set the field, call the entry's save method, and verify the field and the
 * matching state slot. They roll back on any failure.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace TorlaTro
{
    // Projects Batman's own control graph into the existing keybind contract.
    internal static partial class BatmanMenuKeys
    {
        /// <summary>
        /// Includes Static, unlike the other readers, so Read also finds static fields.
        /// </summary>
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        private const string EntryType = "̘̆.̘̅+̆̔̑+̌̈̄";

        private static object Read(object owner, string name)
        {
            // There is no null check, so a missing field throws NullReferenceException.
            return owner.GetType().GetField(name, Flags).GetValue(owner);
        }

        private static System.Collections.IList Entries(object script)
        {
            // A missing field or null container yields null, which Controls and Invoke treat as
            // having no entries.
            FieldInfo f = script.GetType().GetField("̊̀", Flags);
            object m = f == null ? null : f.GetValue(script);
            return m == null ? null : Read(m, "̆̊̕") as System.Collections.IList;
        }

        private static bool Allowed(object entry, bool gamepad)
        {
            int platform = Convert.ToInt32(Read(entry, "̌̉̐"));
            // Platform 0 allows both, 1 allows keyboard only, and 2 allows controller only. Any
            // other value allows neither; for example, 2 with gamepad false returns false.
            return platform == 0 || (!gamepad ? platform == 1 : platform == 2);
        }

        private static string Id(object entry, bool gamepad)
        {
            // The id comes from the runtime identity hash, not content. It is stable only while
            // the same entry object lives, and two entries could share a hash.
            return "key:" + (gamepad ? "controller:" : "keyboard:") + System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(entry).ToString("x8");
        }

        internal static List<object> Controls(object script)
        {
            var list = new List<object>();
            System.Collections.IList entries = Entries(script);
            if (entries == null) return list;
            foreach (object e in entries)
            {
                // Unlike the enum controls, an unexpected entry type throws and discards the whole
                // list.
                if (e.GetType().FullName != EntryType) throw new InvalidOperationException("BATMAN_KEYS_SCHEMA_CHANGED");
                foreach (bool gamepad in new[] {false,true})
                {
                    if (!Allowed(e,gamepad)) continue;
                    // A null label falls back to the generic section title, and the suppress
                    // control repeats that label as the last element of its path.
                    list.Add(new Dictionary<string,object>{
                        {"id",Id(e,gamepad)},
                        {"label",Read(e,"̌̉̇") as string ?? "Phím điều khiển"},
                        {"path",new[] {"Phím điều khiển",gamepad?"Tay cầm":"Bàn phím"}},
                        {"kind","keybind"},
                        {"enabled",true},
                        {"valueKnown",true},
                        {"value",Read(e,gamepad?BatmanWheelHotkeys.ControllerField:BatmanWheelHotkeys.KeyboardField).ToString()},
                        {"applyMode","live"}
                    });
                    list.Add(new Dictionary<string,object>{
                        {"id",Id(e,gamepad)+":suppress"},
                        {"label","Chặn thao tác mặc định"},
                        {"path",new[] {"Phím điều khiển",gamepad?"Tay cầm":"Bàn phím",Read(e,"̌̉̇") as string ?? "Phím điều khiển"}},
                        {"kind","bool"},
                        {"enabled",true},
                        {"valueKnown",true},
                        {"value",Read(e,gamepad?BatmanWheelHotkeys.ControllerSuppress:BatmanWheelHotkeys.KeyboardSuppress)},
                        {"applyMode","live"}
                    });
                }
            }
            return list;
        }

        internal static object Invoke(object script, string id, object value)
        {
            bool suppress = id != null && id.EndsWith(":suppress", StringComparison.Ordinal);
            // Removes the nine characters of ":suppress" so the remaining id has the same form
            // that Id produces.
            if (suppress) id = id.Substring(0, id.Length - 9);
            System.Collections.IList entries = Entries(script);
            object found = null;
            bool gamepad = false;
            if (entries != null) foreach (object e in entries)
                foreach (bool g in new[] {false,true})
                    if (Id(e,g) == id) { if (found != null) throw new InvalidOperationException("BATMAN_KEYS_SCHEMA_CHANGED"); found=e; gamepad=g; }
            // Id matches for both platforms regardless of the filter, so Allowed is rechecked to
            // block a hidden platform.
            if (found == null || !Allowed(found,gamepad)) throw new InvalidOperationException("CONTROL_NOT_SUPPORTED");
            return suppress ? ApplySuppression(found,gamepad,value) : Apply(found,gamepad,value);
        }

        internal static object Apply(object entry, bool gamepad, object value)
        {
            FieldInfo field = entry.GetType().GetField(gamepad ? BatmanWheelHotkeys.ControllerField : BatmanWheelHotkeys.KeyboardField, Flags);
            MethodInfo save = entry.GetType().GetMethod("̌̈̉", Flags, null, Type.EmptyTypes, null);
            if (field == null || save == null) throw new InvalidOperationException("BATMAN_KEYS_SCHEMA_CHANGED");
            // The incoming value is converted to the field's type by NormalizeKey before anything
            // is written, so conversion errors leave the entry untouched.
            object next = BatmanMenuNested.NormalizeKey(field.FieldType, value);
            object before = field.GetValue(entry);
            // The captured array is indexed 0 for keyboard and 1 for controller keys here, and 2
            // and 3 for the suppression flags in ApplySuppression.
            NibConfigPersistence.State[] state = BatmanMenuPersistence.CaptureKeys(entry);
            try
            {
                field.SetValue(entry, next);
                save.Invoke(entry, null);
                // Reads back both the live field and the captured persisted slot for this
                // platform. Either mismatch throws inside the try so the catch undoes the write.
                if (!object.Equals(field.GetValue(entry), next) || !NibConfigPersistence.Matches(state[gamepad?1:0], next))
                    throw new InvalidOperationException("BATMAN_KEYS_UNVERIFIED");
                return new { handled=true, value=next.ToString() };
            }
            catch
            {
                // Rollback receives actions to restore the field, save again, and confirm the old
                // value. The original exception is rethrown afterwards.
                NibConfigPersistence.Rollback(state, () => field.SetValue(entry,before), () => save.Invoke(entry,null), () => {
                    if (!object.Equals(field.GetValue(entry), before)) throw new InvalidOperationException("OPTION_ROLLBACK_FAILED");
                });
                throw;
            }
        }

        internal static object ApplySuppression(object entry, bool gamepad, object value)
        {
            // Only a boxed bool passes, so a string "true" or an int 1 is rejected.
            if (!(value is bool)) throw new InvalidOperationException("OPTION_VALUE_INVALID");
            FieldInfo field = entry.GetType().GetField(gamepad ? BatmanWheelHotkeys.ControllerSuppress : BatmanWheelHotkeys.KeyboardSuppress, Flags);
            MethodInfo save = entry.GetType().GetMethod("̌̈̉", Flags, null, Type.EmptyTypes, null);
            if (field == null || save == null) throw new InvalidOperationException("BATMAN_KEYS_SCHEMA_CHANGED");
            object before = field.GetValue(entry);
            NibConfigPersistence.State[] state = BatmanMenuPersistence.CaptureKeys(entry);
            try
            {
                field.SetValue(entry, value);
                save.Invoke(entry, null);
                // The suppression slots are 3 for controller and 2 for keyboard, offset by two
                // from the key slots used in Apply.
                if (!object.Equals(field.GetValue(entry), value) || !NibConfigPersistence.Matches(state[gamepad?3:2], value))
                    throw new InvalidOperationException("BATMAN_KEYS_UNVERIFIED");
                return new { handled=true, value=value };
            }
            catch
            {
                // This mirrors Apply's rollback: restore, save again, then confirm the field holds
                // the previous flag.
                NibConfigPersistence.Rollback(state, () => field.SetValue(entry,before), () => save.Invoke(entry,null), () => {
                    if (!object.Equals(field.GetValue(entry), before)) throw new InvalidOperationException("OPTION_ROLLBACK_FAILED");
                });
                throw;
            }
        }
    }
}
