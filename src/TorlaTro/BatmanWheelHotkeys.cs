/*
 * Hides the opening hotkey of two wheel objects reached through reflection from a script object.
 * Mask is called with that script: for each slot it swaps the wheel's entry for a shallow copy
 * whose two device keys are set to None and whose two suppress flags are cleared, and then it
 * hands the script to BatmanHotkeyGuard. Each slot records the wheel, the entry it replaced and
 * the copy it placed, and Restore uses that record. If any field, type or readback does not match,
 * slot masking stops until Reset, but the guard is still called.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace TorlaTro
{
    /// <summary>
    /// Suppresses the Batman suit wheel's opening hotkey. Each wheel slot's selector entry is
    /// replaced by a masked copy whose keyboard and controller keys are None and whose
    /// suppress flags are false. The original entry is put back on restore, but only while
    /// the wheel still holds the masked copy.
    ///
    /// Other hotkey masks are handled by <see cref="BatmanHotkeyGuard"/>, which is swept
    /// after the wheel slots.
    /// </summary>
    internal sealed class BatmanWheelHotkeys
    {
        /// <summary>
        /// Non-public instance fields are included, so private fields of the script, wheel and
        /// entry can be found.
        /// </summary>
        private const BindingFlags Flags =
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>
        /// Index i names the script field for slots[i], so this array and slots must keep the same
        /// length and order.
        /// </summary>
        internal static readonly string[] WheelFields = { "̖̉", "̖̊" };
        internal const string WheelType = "̘̆.̘̅+̖̈̆";
        internal const string EntryType = "̘̆.̘̅+̆̔̑+̌̈̄";
        internal const string EntryField = "̈̈̆";

        internal const string KeyboardField = "̌̉̃";
        internal const string ControllerField = "̌̉̄";
        internal const string KeyboardSuppress = "̌̉̌";
        internal const string ControllerSuppress = "̌̉̍";

        private readonly Action<string> log;
        private readonly BatmanHotkeyGuard guard;
        /// <summary>
        /// Set by Fail. Once set, MaskSlots does nothing until Reset clears it. Restore does not
        /// clear it.
        /// </summary>
        private bool disabled;

        // Per-slot state so a wheel swap is undone to the right record.
        private readonly Slot[] slots = { new Slot(), new Slot() };

        /// <summary>
        /// All three fields are null when the slot holds no mask. Original and Mask are only set
        /// after a verified swap on Wheel.
        /// </summary>
        private sealed class Slot
        {
            internal object Wheel;
            internal object Original;
            internal object Mask;
        }

        internal BatmanWheelHotkeys(Action<string> logger)
        {
            // A null logger becomes a no-op, so every log call can skip the null check.
            log = logger ?? (s => { });
            guard = new BatmanHotkeyGuard(log);
        }

        /// <summary>The generic masking guard.</summary>
        internal BatmanHotkeyGuard Guard => guard;

        /// <summary>
        /// Counts the slots that hold a recorded mask, so the result is 0, 1 or 2.
        /// </summary>
        internal int MaskedCount
        {
            get
            {
                var n = 0;
                foreach (var slot in slots) if (slot.Mask != null) n++;
                return n;
            }
        }

        /// <summary>Per-slot wheel/entry state for diagnostics.</summary>
        internal List<object> SlotDiagnostics(object script)
        {
            var list = new List<object>();
            for (var i = 0; i < slots.Length; i++)
            {
                var row = new Dictionary<string, object>();
                row["slot"] = i;
                row["field"] = BatmanHotkeyGuard.Escape(WheelFields[i]);
                object wheel = null;
                object entry = null;
                // Reflection errors are swallowed so diagnostics never throw. Anything that could
                // not be read is reported as absent.
                try
                {
                    var wf = script?.GetType().GetField(WheelFields[i], Flags);
                    wheel = wf?.GetValue(script);
                    var ef = wheel?.GetType().GetField(EntryField, Flags);
                    entry = ef?.GetValue(wheel);
                }
                catch (Exception) { }
                row["wheelPresent"] = wheel != null;
                // This is a reference comparison. It is true only while the wheel still holds the
                // exact copy this class placed.
                row["slotMasked"] = slots[i].Mask != null && entry == slots[i].Mask;
                row["entry"] = entry == null ? null : BatmanHotkeyGuard.DescribeEntry(entry);
                list.Add(row);
            }
            return list;
        }

        /// <summary>
        /// Only the first failure is logged. Later calls return at once until Reset.
        /// </summary>
        private void Fail(string reason)
        {
            if (disabled) return;
            disabled = true;
            log("Batman wheel hotkeys: unsupported shape (" + reason + "); left untouched");
        }

        /// <summary>The None of a 32-bit device enum, resolved by name; null if unresolvable.</summary>
        internal static object NoneOf(Type enumType)
        {
            // Anything other than an enum backed by int gets null, so the caller's Fail path runs.
            if (enumType == null || !enumType.IsEnum
                || Enum.GetUnderlyingType(enumType) != typeof(int)) return null;
            // The None value is taken to be -1. It is returned only when the enum's name for -1 is
            // "None".
            var none = Enum.ToObject(enumType, -1);
            return Enum.GetName(enumType, none) == "None" ? none : null;
        }

        /// <summary>Re-mask every slot, then sweep the generic guard set.</summary>
        internal void Mask(object script)
        {
            // Slots go first, then the guard. Guard.Mask still runs when slot masking is disabled
            // or returns early.
            MaskSlots(script);
            guard.Mask(script);
        }

        private void MaskSlots(object script)
        {
            // A null script leaves all slot records unchanged.
            if (disabled || script == null) return;

            for (var w = 0; w < slots.Length; w++)
            {
                var slot = slots[w];
                var wf = script.GetType().GetField(WheelFields[w], Flags);
                // The declared type must be exactly object. Any other shape disables slot masking,
                // and the rest of the slots are skipped.
                if (wf == null || wf.FieldType != typeof(object)) { Fail("script field " + w); return; }

                var wheel = wf.GetValue(script);
                // The wheel is gone, so its record is dropped. The old wheel is not written to
                // again.
                if (wheel == null)
                {
                    slot.Wheel = null;
                    slot.Original = null;
                    slot.Mask = null;
                    continue;
                }

                // A different wheel instance replaces the record. Any mask on the previous wheel
                // is forgotten and will not be restored.
                if (slot.Wheel != wheel)
                {
                    slot.Wheel = wheel;
                    slot.Original = null;
                    slot.Mask = null;
                }
                if (wheel.GetType().FullName != WheelType) { Fail("wheel type " + w); return; }

                var ef = wheel.GetType().GetField(EntryField, Flags);
                if (ef == null || ef.FieldType != typeof(object)) { Fail("wheel entry field " + w); return; }

                var entry = ef.GetValue(wheel);
                // A null entry is skipped and the slot record is kept as it is.
                if (entry == null) continue;
                // A masked copy we placed is left alone; only a different record is masked.
                if (slot.Mask != null && entry == slot.Mask) continue;
                if (entry.GetType().FullName != EntryType) { Fail("entry type " + w); return; }

                var kf = entry.GetType().GetField(KeyboardField, Flags);
                var cf = entry.GetType().GetField(ControllerField, Flags);
                var ks = entry.GetType().GetField(KeyboardSuppress, Flags);
                var cs = entry.GetType().GetField(ControllerSuppress, Flags);
                if (kf == null || cf == null || ks == null || cs == null
                    || ks.FieldType != typeof(bool) || cs.FieldType != typeof(bool)) { Fail("entry fields " + w); return; }

                var kNone = NoneOf(kf.FieldType);
                var cNone = NoneOf(cf.FieldType);
                if (kNone == null || cNone == null) { Fail("entry None value " + w); return; }

                // MemberwiseClone is protected, so it is called through reflection. The shallow
                // copy shares every other field value with the original entry.
                var mask = typeof(object).GetMethod("MemberwiseClone", Flags).Invoke(entry, null);
                kf.SetValue(mask, kNone);
                cf.SetValue(mask, cNone);
                ks.SetValue(mask, false);
                cs.SetValue(mask, false);

                // The swap is read back: the wheel must hold the copy, and the copy must hold both
                // None values. On a mismatch the original entry is put back and the class disables
                // itself.
                ef.SetValue(wheel, mask);
                if (!ReferenceEquals(ef.GetValue(wheel), mask)
                    || !Equals(kf.GetValue(mask), kNone)
                    || !Equals(cf.GetValue(mask), cNone))
                {
                    ef.SetValue(wheel, entry);
                    Fail("readback " + w);
                    return;
                }

                // The record is written only after a verified swap, so Restore only acts on masks
                // that really took effect.
                slot.Original = entry;
                slot.Mask = mask;
                log("Batman wheel hotkeys: wheel " + w + " opening hotkey masked while Batman is inactive");
            }
        }

        /// <summary>
        /// Put each masked entry back, but only while its wheel still holds the mask,
        /// then restore the generic guard set.
        /// </summary>
        internal void Restore()
        {
            // The finally block makes sure the guard is restored even if restoring a slot throws.
            try
            {
                RestoreSlots();
            }
            finally
            {
                guard.Restore();
            }
        }

        private void RestoreSlots()
        {
            foreach (var slot in slots)
            {
                if (slot.Mask == null) continue;
                try
                {
                    var ef = slot.Wheel?.GetType().GetField(EntryField, Flags);
                    // The original is written back only while the mask is still in place. If the
                    // wheel has been given another entry since then, that entry is left alone.
                    if (ef != null && ReferenceEquals(ef.GetValue(slot.Wheel), slot.Mask))
                    {
                        ef.SetValue(slot.Wheel, slot.Original);
                        log("Batman wheel hotkeys: opening hotkey restored (author activation)");
                    }
                }
                finally
                {
                    // The record is cleared even if reflection throws, so a failed restore is
                    // never tried again.
                    slot.Wheel = null;
                    slot.Original = null;
                    slot.Mask = null;
                }
            }
        }

        /// <summary>
        /// Forgets all slot records without writing to any wheel, clears the disabled flag, and
        /// resets the guard.
        /// </summary>
        internal void Reset()
        {
            foreach (var slot in slots)
            {
                slot.Wheel = null;
                slot.Original = null;
                slot.Mask = null;
            }
            disabled = false;
            guard.Reset();
        }

        internal Dictionary<string, object> Diagnose(object script)
        {
            // Wheel keys are added to the guard's dictionary. If the guard already used one of
            // these keys, its value is overwritten.
            var d = guard.Diagnose(script);
            d["wheelSlots"] = SlotDiagnostics(script);
            d["wheelSlotsMasked"] = MaskedCount;
            d["guardMasked"] = guard.MaskedCount;
            d["slotShapeDisabled"] = disabled;
            return d;
        }
    }
}
