/*
 * Drives a fixed set of menu controls for several mod scripts through reflection alone, reading
 * and writing their private fields and invoking their methods by name. Supports decides which
 * control ids each mod id accepts. Invoke checks the value, applies the change through
 * branch-specific code, then reads the state back and throws RESULT_UNVERIFIED when it does not
 * match. Most branches capture the prior state first and restore it in a catch block before
 * rethrowing, so a failed change tries to leave the script as it was. Persisted options go through
 * Save or SaveCoffinEnum, which write to the script's config object and read the key back to
 * confirm it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace TorlaTro
{
    internal static class LegacyInlineControls
    {
        /// <summary>
        /// Covers public and non-public, instance and static members. Lookups run against the
        /// owner's runtime type, so private members declared only on a base class are not found.
        /// </summary>
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Turns a missing field into MissingFieldException with LEGACY_SCHEMA, so a reflective
        /// read or write below fails as soon as the script's layout differs.
        /// </summary>
        static FieldInfo Field(object owner, string name) {
            FieldInfo field = owner.GetType().GetField(name, Flags);
            if (field == null) throw new MissingFieldException("LEGACY_SCHEMA");
            return field;
        }
        /// <summary>
        /// Returns the field value boxed. This is why callers test flags with object.Equals(...,
        /// true) rather than with reference equality.
        /// </summary>
        static object Read(object owner, string name) { return Field(owner, name).GetValue(owner); }
        /// <summary>
        /// The overload is matched on exact parameter types, so the types array must equal the
        /// target signature, and Type.EmptyTypes selects a parameterless method. Exceptions thrown
        /// by the target arrive wrapped in TargetInvocationException.
        /// </summary>
        static object Call(object owner, string name, Type[] types, object[] args) {
            MethodInfo method = owner.GetType().GetMethod(name, Flags, null, types, null);
            if (method == null) throw new MissingMethodException("LEGACY_SCHEMA");
            return method.Invoke(owner, args);
        }
        /// <summary>
        /// Lists the accepted control ids per mod id. The two actor-clearing ids are accepted for
        /// any mod that LegacyProfileControls.For returns non-null for, and this check runs before
        /// the per-mod lists. An unlisted mod id yields false, and Invoke refuses anything this
        /// rejects.
        /// </summary>
        internal static bool Supports(string modId, string id) {
            if (LegacyProfileControls.For(modId) != null && (id == "actors.clearEnemies" || id == "actors.clearAllies")) return true;
            if (modId == "nib_quantum_break") return id == "mod.enabled" || id == "time.scale";
            if (modId == "nib_simple_meter") return id == "meter.new" || id == "meter.draw.a" || id == "meter.draw.b" || id == "meter.point.add" || id == "meter.point.remove";
            if (modId == "nib_coffin_dance") return id == "coffin.start" || id == "coffin.stop" || id == "coffin.transport" || id == "coffin.pedMode";
            return modId == "nib_oblivion_drones" && (id == "drone.invasion" || id == "drone.mute" || id == "drone.separation" || id == "drone.aiDamage" ||
                id == "drone.aiResistance" || id == "drone.playerDamage" || id == "drone.playerResistance" || id == "drone.ally" || id == "drone.enemy" || id == "drone.killer" || id == "drone.removeAll" || id == "drone.control" || id == "drone.release");
        }
        /// <summary>
        /// For the two coffin enum controls, the shown value comes from a parameterless script
        /// method, not from the stored value. Every other id gets value back unchanged.
        /// </summary>
        internal static object DisplayValue(object script, string id, object value) {
            if (id == "coffin.transport") return Call(script, "̘́", Type.EmptyTypes, null);
            if (id == "coffin.pedMode") return Call(script, "́̆", Type.EmptyTypes, null);
            return value;
        }
        /// <summary>
        /// Writes one key under the general section and then reads it back, so a write that did not
        /// reach the file shows up as a mismatch.
        /// </summary>
        private static void Save(object config, string key, object value) {
            LegacyMappedOptions.RequireIniPath(config, "ᙅ");
            // Booleans use the dedicated writer. A double is formatted with R so that every
            // significant digit survives and the read-back can compare exactly; for example, 0.2
            // is written and parsed back as exactly 0.2. Writing and parsing both use the current
            // culture, so a decimal comma stays consistent.
            if (value is bool) Call(config, "WriteINIBool", new[] { typeof(string), typeof(string), typeof(bool) }, new[] { key, "general", value });
            else Call(config, "WriteINI", new[] { typeof(string), typeof(string), typeof(string) }, new[] { key, "general", value is double ? ((double)value).ToString("R", CultureInfo.CurrentCulture) : Convert.ToString(value, CultureInfo.CurrentCulture) });
            // Because of the sentinel default, an absent key yields text that neither equals 1 or
            // 0 nor parses as a number. A non-string result becomes null, which also fails both
            // checks.
            string text = Call(config, "ReadINI", new[] { typeof(string), typeof(string), typeof(string) }, new object[] { key, "general", "__LANLEFEN_ABSENT__" }) as string;
            if (value is bool) {
                if (text != ((bool)value ? "1" : "0")) throw new InvalidOperationException("RESULT_UNVERIFIED");
            } else {
                double disk;
                if (!double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out disk) || disk != Convert.ToDouble(value))
                    throw new InvalidOperationException("RESULT_UNVERIFIED");
            }
        }
        /// <summary>
        /// Handles one control change. Value must be null for actions, a bool for toggles, or a
        /// number for numeric and enum controls. Branches are tried in this order: actor clearing,
        /// drone remote control, the meter controls, the coffin controls, drone invasion, the
        /// remaining actions, and finally a generic field write with persistence. Several branches
        /// return early when the requested state is already in effect.
        /// </summary>
        internal static void Invoke(object script, LegacyModBinding mod, LegacyControlBinding control, object value) {
            if (!Supports(mod.ModId, control.Id)) throw new InvalidOperationException("MENU_CONTROL_UNAVAILABLE");
            // Passes true when allies rather than enemies are to be cleared.
            if (control.Id == "actors.clearEnemies" || control.Id == "actors.clearAllies") { LegacyProfileControls.Clear(script, mod.ModId, control.Id == "actors.clearAllies", value); return; }
            if (control.Id == "drone.control" || control.Id == "drone.release") {
                if (value != null) throw new InvalidOperationException("OPTION_VALUE_INVALID");
                // BA0AA holds the controller currently under remote control. Null means none is
                // held, and a held controller whose bAIMode is true counts as handed back to AI.
                FieldInfo remoteField = Field(script, "BA0AA");
                object currentRemote = remoteField.GetValue(script);
                if (control.Id == "drone.release") {
                    // Release does nothing when nothing is held or the held controller is already
                    // in AI mode. Otherwise toggleRemoteControl itself must set bAIMode to true
                    // and clear BA0AA, because this path never writes the field.
                    if (currentRemote == null || object.Equals(Read(currentRemote, "bAIMode"), true)) return;
                    Call(currentRemote, "toggleRemoteControl", Type.EmptyTypes, null);
                    if (!object.Equals(Read(currentRemote, "bAIMode"), true) || remoteField.GetValue(script) != null)
                        throw new InvalidOperationException("RESULT_UNVERIFIED");
                    return;
                }
                // Taking control is refused while another controller is still held out of AI mode.
                if (currentRemote != null && !object.Equals(Read(currentRemote, "bAIMode"), true))
                    throw new InvalidOperationException("MENU_CONTROL_UNAVAILABLE");
                // Creates a controller through 75AA1 with flags false, true, false, which are the
                // same arguments the drone.ally action passes below.
                object live = Call(script, "75AA1", new[] { typeof(bool), typeof(bool), typeof(bool) }, new object[] { false, true, false });
                if (live == null) throw new InvalidOperationException("RESULT_UNVERIFIED");
                try {
                    // The new controller must report bOk and canBeControlled. Positioning runs
                    // before BA0AA is set and before the toggle, so a failed placement leaves the
                    // field untouched. The toggle must then leave bAIMode false.
                    if (!object.Equals(Read(live, "bOk"), true) || !object.Equals(Read(live, "canBeControlled"), true))
                        throw new InvalidOperationException("RESULT_UNVERIFIED");
                    PositionRemoteDrone(script, live);
                    remoteField.SetValue(script, live);
                    Call(live, "toggleRemoteControl", Type.EmptyTypes, null);
                    if (remoteField.GetValue(script) != live || !object.Equals(Read(live, "bAIMode"), false))
                        throw new InvalidOperationException("RESULT_UNVERIFIED");
                } catch {
                    // Rollback first toggles back to AI if control was taken. Only when the
                    // controller is then in AI mode does it restore the previous BA0AA value and
                    // set the new drone's droneHealth to 0. The original exception is rethrown.
                    try { if (object.Equals(Read(live, "bAIMode"), false)) Call(live, "toggleRemoteControl", Type.EmptyTypes, null); } catch { }
                    if (object.Equals(Read(live, "bAIMode"), true)) { remoteField.SetValue(script, currentRemote); try { Field(live, "droneHealth").SetValue(live, 0d); } catch { } }
                    throw;
                }
                return;
            }
            // Point edits go to MeterPoint, and bool controls write their named field without
            // persistence. Any other meter control takes a null value, requires a script flag to
            // be true, and installs a freshly constructed meter.
            if (mod.ModId == "nib_simple_meter") {
                if (control.Id == "meter.point.add" || control.Id == "meter.point.remove") {
                    MeterPoint(script, control.Id, value);
                    return;
                }
                // The field must be declared bool, otherwise the code throws LEGACY_SCHEMA before
                // writing.
                if (control.Kind == "bool") {
                    if (!(value is bool)) throw new InvalidOperationException("OPTION_VALUE_INVALID");
                    FieldInfo current = Field(script, control.Field);
                    if (current.FieldType != typeof(bool)) throw new InvalidOperationException("LEGACY_SCHEMA");
                    current.SetValue(script, value);
                    if (!object.Equals(current.GetValue(script), value)) throw new InvalidOperationException("RESULT_UNVERIFIED");
                    return;
                }
                if (value != null) throw new InvalidOperationException("OPTION_VALUE_INVALID");
                if (!object.Equals(Read(script, "̂̍"), true)) throw new InvalidOperationException("MENU_CONTROL_UNAVAILABLE");
                FieldInfo meter = Field(script, "̄̆");
                IList points = Read(script, "̄̇") as IList;
                Type meterType = script.GetType().GetNestedType("́̐̅", Flags);
                ConstructorInfo ctor = meterType == null ? null : meterType.GetConstructor(Flags, null, Type.EmptyTypes, null);
                // Caps the meter list at 1024 entries. With 1023 existing meters the add succeeds
                // and makes 1024; with 1024 it throws before anything is constructed.
                if (points == null || points.Count >= 1024 || ctor == null) throw new InvalidOperationException("LEGACY_SCHEMA");
                object oldMeter = meter.GetValue(script);
                int originalCount = points.Count;
                // The new meter must start with an empty point list. It then becomes both the
                // current meter and the last list entry, and both facts are checked together with
                // the count.
                object newMeter = ctor.Invoke(null);
                IList freshPoints = Read(newMeter, "́̐̇") as IList;
                if (freshPoints == null || freshPoints.Count != 0) throw new InvalidOperationException("RESULT_UNVERIFIED");
                try {
                    meter.SetValue(script, newMeter);
                    points.Add(newMeter);
                    if (meter.GetValue(script) != newMeter || points.Count != originalCount + 1 || points[points.Count - 1] != newMeter)
                        throw new InvalidOperationException("RESULT_UNVERIFIED");
                } catch {
                    // Rollback restores the previous current meter and removes the new one from
                    // the list if the add had already happened.
                    meter.SetValue(script, oldMeter);
                    if (points.Contains(newMeter)) points.Remove(newMeter);
                    throw;
                }
                return;
            }
            if (mod.ModId == "nib_coffin_dance") {
                // Accepts any numeric box, but only whole values within int range that name a
                // defined member of the field's enum type. For example, 2.0 passes if the enum
                // defines 2, while 2.5, NaN or 1e10 are rejected. Enum.IsDefined with an int
                // argument requires the enum's underlying type to be int.
                if (control.Kind == "enum") {
                    if (!(value is int || value is long || value is double || value is float || value is decimal))
                        throw new InvalidOperationException("OPTION_VALUE_INVALID");
                    double raw = Convert.ToDouble(value);
                    FieldInfo option = Field(script, control.Field);
                    if (!option.FieldType.IsEnum) throw new InvalidOperationException("LEGACY_SCHEMA");
                    if (double.IsNaN(raw) || double.IsInfinity(raw) || raw != Math.Truncate(raw) || raw < int.MinValue || raw > int.MaxValue || !Enum.IsDefined(option.FieldType, (int)raw))
                        throw new InvalidOperationException("OPTION_VALUE_INVALID");
                    object next = Enum.ToObject(option.FieldType, (int)raw);
                    object old = option.GetValue(script);
                    // An unchanged value returns without touching the config.
                    if (object.Equals(old, next)) return;
                    try {
                        option.SetValue(script, next);
                        SaveCoffinEnum(script, control, (int)raw);
                        if (!object.Equals(option.GetValue(script), next)) throw new InvalidOperationException("RESULT_UNVERIFIED");
                    } catch {
                        option.SetValue(script, old);
                        try { SaveCoffinEnum(script, control, Convert.ToInt32(old)); } catch { }
                        throw;
                    }
                    return;
                }
                // Start and stop take no value and work on the instance held in a script field.
                if (value != null) throw new InvalidOperationException("OPTION_VALUE_INVALID");
                FieldInfo coffin = Field(script, "̅̊");
                object instance = coffin.GetValue(script);
                if (control.Id == "coffin.start") {
                    // Start requires a script flag to be true and no running instance. It refuses
                    // when a check on a model object returns true. After the start method runs,
                    // the field must hold an instance that a further script check accepts.
                    if (!object.Equals(Read(script, "̂̔"), true) || instance != null) throw new InvalidOperationException("MENU_CONTROL_UNAVAILABLE");
                    object model = Read(script, "̆̓");
                    if (model == null || Convert.ToBoolean(Call(model, "̃̈́", new[] { typeof(bool), typeof(bool), typeof(bool) }, new object[] { false, false, false })))
                        throw new InvalidOperationException("MENU_CONTROL_UNAVAILABLE");
                    Call(script, "̂̀", Type.EmptyTypes, null);
                    instance = coffin.GetValue(script);
                    if (instance == null || !object.Equals(Call(script, "̄̉̄", new[] { typeof(object), typeof(bool) }, new object[] { instance, false }), true))
                        throw new InvalidOperationException("RESULT_UNVERIFIED");
                } else {
                    // Stop does nothing when there is no instance. Otherwise two script methods
                    // receive the instance before the field is cleared.
                    if (instance == null) return;
                    Call(script, "̄̉̅", new[] { typeof(object) }, new[] { instance });
                    Call(script, "̄̉̆", new[] { typeof(object) }, new[] { instance });
                    coffin.SetValue(script, null);
                    if (coffin.GetValue(script) != null) throw new InvalidOperationException("RESULT_UNVERIFIED");
                }
                return;
            }
            // Turning invasion on spawns three drones through 23AAA and needs exactly three new
            // entries that all report bOk. Turning it off zeroes droneHealth on every drone in
            // 8A0AA and empties that list.
            if (control.Id == "drone.invasion") {
                if (!(value is bool)) throw new InvalidOperationException("OPTION_VALUE_INVALID");
                FieldInfo invasion = Field(script, "6A0AA");
                if (object.Equals(invasion.GetValue(script), value)) return;
                IList drones = Read(script, "8A0AA") as IList;
                // The list cap of 1024 and the double type of each drone's droneHealth are both
                // checked before the flag changes, so a layout mismatch fails with no state
                // altered.
                if (drones == null || drones.Count > 1024) throw new InvalidOperationException("LEGACY_SCHEMA");
                // This snapshot lets rollback tell spawned drones apart. For example, with 4
                // originals the new drones sit at indices 4 to 6.
                ArrayList originals = new ArrayList(drones);
                foreach (object drone in originals) if (Field(drone, "droneHealth").FieldType != typeof(double)) throw new InvalidOperationException("LEGACY_SCHEMA");
                invasion.SetValue(script, value);
                if ((bool)value) {
                    try {
                        for (int i = 0; i < 3; i++) Call(script, "23AAA", Type.EmptyTypes, null);
                        if (drones.Count != originals.Count + 3) throw new InvalidOperationException("RESULT_UNVERIFIED");
                        for (int i = originals.Count; i < drones.Count; i++) if (!object.Equals(Read(drones[i], "bOk"), true)) throw new InvalidOperationException("RESULT_UNVERIFIED");
                    } catch {
                        invasion.SetValue(script, false);
                        // Walks backward so that RemoveAt does not shift the indices still to
                        // visit. Only drones absent from the snapshot are killed and removed, and
                        // a failure on a single drone is swallowed.
                        for (int i = drones.Count - 1; i >= 0; i--) {
                            if (originals.Contains(drones[i])) continue;
                            try { Field(drones[i], "droneHealth").SetValue(drones[i], 0d); drones.RemoveAt(i); } catch { }
                        }
                        throw;
                    }
                } else {
                    // Disabling has no rollback: the flag is already false when drones are killed
                    // and the list cleared.
                    foreach (object drone in drones) Field(drone, "droneHealth").SetValue(drone, 0d);
                    drones.Clear();
                    if (drones.Count != 0) throw new InvalidOperationException("RESULT_UNVERIFIED");
                }
                if (!object.Equals(invasion.GetValue(script), value)) throw new InvalidOperationException("RESULT_UNVERIFIED");
                return;
            }
            // drone.ally and drone.enemy choose a side through the first two flags of 75AA1.
            // drone.killer spawns one drone through 23AAA and requires the list to grow by exactly
            // one entry reporting bOk. drone.removeAll calls 82AAA and then checks that a
            // different list, 330A1, is empty.
            if (control.Kind == "action") {
                if (value != null) throw new InvalidOperationException("OPTION_VALUE_INVALID");
                if (control.Id == "drone.ally" || control.Id == "drone.enemy") {
                    object created = Call(script, "75AA1", new[] { typeof(bool), typeof(bool), typeof(bool) }, new object[] { control.Id == "drone.enemy", control.Id == "drone.ally", false });
                    if (created == null || !object.Equals(Read(created, "bOk"), true)) throw new InvalidOperationException("RESULT_UNVERIFIED");
                } else if (control.Id == "drone.killer") {
                    IList drones = Read(script, "8A0AA") as IList;
                    if (drones == null) throw new InvalidOperationException("LEGACY_SCHEMA");
                    int original = drones.Count;
                    Call(script, "23AAA", Type.EmptyTypes, null);
                    if (drones.Count != original + 1 || !object.Equals(Read(drones[drones.Count - 1], "bOk"), true)) throw new InvalidOperationException("RESULT_UNVERIFIED");
                } else if (control.Id == "drone.removeAll") {
                    Call(script, "82AAA", Type.EmptyTypes, null);
                    IList drones = Read(script, "330A1") as IList;
                    if (drones == null || drones.Count != 0) throw new InvalidOperationException("RESULT_UNVERIFIED");
                }
                return;
            }
            // The remaining controls write the field named by the binding. A bool kind needs a
            // bool; any other kind needs a finite number, stored as double. time.scale accepts
            // exactly 0.1 or 0.2, so a float 0.1f, which widens to about 0.1000000015, is
            // rejected.
            FieldInfo field = Field(script, control.Field);
            object newValue;
            if (control.Kind == "bool") {
                if (!(value is bool)) throw new InvalidOperationException("OPTION_VALUE_INVALID");
                newValue = value;
            } else {
                if (!(value is double || value is float || value is int || value is long || value is decimal)) throw new InvalidOperationException("OPTION_VALUE_INVALID");
                double raw = Convert.ToDouble(value);
                if (double.IsNaN(raw) || double.IsInfinity(raw) || (control.Id == "time.scale" && raw != 0.1 && raw != 0.2)) throw new InvalidOperationException("OPTION_VALUE_INVALID");
                newValue = raw;
            }
            object oldValue = field.GetValue(script);
            // An equal boxed value returns early, skipping both the field write and the save.
            if (object.Equals(oldValue, newValue)) return;
            string key;
            // Maps each control id to its config key. The default branch serves
            // drone.playerResistance.
            switch (control.Id) {
                case "mod.enabled": key = "bEnabled"; break;
                case "time.scale": key = "timeScaleDesired"; break;
                case "drone.mute": key = "bDisableShootSound"; break;
                case "drone.separation": key = "droneSeparationRangeCoef"; break;
                case "drone.aiDamage": key = "droneAiCauseDamageCoef"; break;
                case "drone.aiResistance": key = "droneAiReceiveDamageCoef"; break;
                case "drone.playerDamage": key = "dronePlayerCauseDamageCoef"; break;
                default: key = "dronePlayerReceiveDamageCoef"; break;
            }
            // The config object comes from 71AA1 for the mod whose controls are mod.enabled and
            // time.scale, and from 1HAA1 otherwise.
            object config = Read(script, mod.ModId == "nib_quantum_break" ? "71AA1" : "1HAA1");
            if (config == null) throw new InvalidOperationException("ADAPTER_UNVERIFIED");
            try {
                field.SetValue(script, newValue);
                // For that mod, when mod.enabled changes and 31AA1 is true, 70AA1 runs after the
                // field write and before the save.
                if (mod.ModId == "nib_quantum_break" && control.Id == "mod.enabled" && object.Equals(Read(script, "31AA1"), true)) Call(script, "70AA1", Type.EmptyTypes, null);
                Save(config, key, newValue);
                if (!object.Equals(field.GetValue(script), newValue)) throw new InvalidOperationException("RESULT_UNVERIFIED");
            } catch {
                field.SetValue(script, oldValue);
                try { Save(config, key, oldValue); } catch { }
                throw;
            }
        }
        /// <summary>
        /// Builds a read-only info item holding the point count of the current meter, or returns
        /// null when no meter exists. The id embeds the identity hash of the meter object in hex,
        /// so it stays fixed while points change and typically differs after a new meter is
        /// installed.
        /// </summary>
        internal static object MeterPointInfo(object script) {
            object meter = Read(script, "̄̆");
            if (meter == null) return null;
            IList points = Read(meter, "́̐̇") as IList;
            if (points == null || points.Count > 32768) throw new InvalidOperationException("LEGACY_SCHEMA");
            Dictionary<string, object> item = new Dictionary<string, object>();
            item.Add("id", "meter.points:" + RuntimeHelpers.GetHashCode(meter).ToString("x"));
            item.Add("label", "Số điểm đo");
            item.Add("path", new[] { "Tuỳ chọn" });
            item.Add("kind", "info");
            item.Add("enabled", false);
            item.Add("readOnly", true);
            item.Add("valueKnown", true);
            item.Add("value", points.Count);
            return item;
        }
        /// <summary>
        /// Both edits need a script method and a script flag to return true, plus a current meter.
        /// The player position comes from a field that must be a GTA.Math.Vector3 and must not be
        /// exactly the origin. Add appends that vector, and remove deletes the stored point nearest
        /// to it.
        /// </summary>
        private static void MeterPoint(object script, string id, object value) {
            if (value != null) throw new InvalidOperationException("OPTION_VALUE_INVALID");
            if (!object.Equals(Call(script, "́̅", Type.EmptyTypes, null), true) || !object.Equals(Read(script, "̂̍"), true))
                throw new InvalidOperationException("MENU_CONTROL_UNAVAILABLE");
            object meter = Read(script, "̄̆");
            if (meter == null) throw new InvalidOperationException("MENU_CONTROL_UNAVAILABLE");
            IList points = Read(meter, "́̐̇") as IList;
            object player = Read(script, "̄̈");
            if (points == null || points.Count >= 32768 || player == null || player.GetType().FullName != "GTA.Math.Vector3") throw new InvalidOperationException("LEGACY_SCHEMA");
            double x = Coordinate(player, "X"), y = Coordinate(player, "Y"), z = Coordinate(player, "Z");
            if (x == 0d && y == 0d && z == 0d) throw new InvalidOperationException("MENU_CONTROL_UNAVAILABLE");
            int originalCount = points.Count;
            if (id == "meter.point.add") {
                points.Add(player);
                if (points.Count != originalCount + 1 || !object.Equals(points[originalCount], player)) throw new InvalidOperationException("RESULT_UNVERIFIED");
            } else {
                int nearest = -1;
                // Because best starts at 0.5, only points strictly nearer than 0.5 qualify. With
                // points at 0.7 and 0.3 the second is removed, while a lone point at exactly 0.5
                // is refused. On ties the earlier index is kept.
                double best = 0.5;
                for (int i = 0; i < points.Count; i++) {
                    object item = points[i];
                    double dx = Coordinate(item, "X") - x, dy = Coordinate(item, "Y") - y, dz = Coordinate(item, "Z") - z;
                    double distance = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                    if (distance < best) { best = distance; nearest = i; }
                }
                if (nearest < 0) throw new InvalidOperationException("MENU_CONTROL_UNAVAILABLE");
                object removed = points[nearest];
                // IList.Remove drops the first element equal to removed, which for identical
                // coordinates may be an earlier duplicate. The list ends up the same either way.
                points.Remove(removed);
                if (points.Count != originalCount - 1) throw new InvalidOperationException("RESULT_UNVERIFIED");
            }
        }
        /// <summary>
        /// Derives two keys through LegacyMappedOptions.Key: one from the control itself, and one
        /// from a blank binding that keeps only its Decoder and sets KeyOffset to 1056. A script
        /// method then writes the value under those keys into the config. The read-back with the
        /// sentinel default must parse as an int equal to value.
        /// </summary>
        private static void SaveCoffinEnum(object script, LegacyControlBinding control, int value) {
            string mode = LegacyMappedOptions.Key(script, control);
            string device = LegacyMappedOptions.Key(script, new LegacyControlBinding(null, null, null, null, null) { Decoder = control.Decoder, KeyOffset = 1056 });
            object config = Read(script, "̃̂");
            if (config == null) throw new InvalidOperationException("ADAPTER_UNVERIFIED");
            LegacyMappedOptions.RequireIniPath(config, "́̆̉");
            Call(script, "̄̆̇", new[] { typeof(object), typeof(object), typeof(object), typeof(object) }, new object[] { config, mode, device, value.ToString(CultureInfo.CurrentCulture) });
            int disk;
            if (!int.TryParse(Call(config, "́̆̄", new[] { typeof(string), typeof(string), typeof(string) }, new object[] { mode, device, "__LANLEFEN_ABSENT__" }) as string, out disk) || disk != value)
                throw new InvalidOperationException("RESULT_UNVERIFIED");
        }
        /// <summary>
        /// Reads a property of any visibility. A missing or write-only property raises
        /// LEGACY_SCHEMA.
        /// </summary>
        private static object Property(object owner, string name) {
            PropertyInfo property = owner.GetType().GetProperty(name, Flags);
            if (property == null || !property.CanRead) throw new InvalidOperationException("LEGACY_SCHEMA");
            return property.GetValue(owner, null);
        }
        /// <summary>
        /// Rejects NaN or infinite components with RESULT_UNVERIFIED before they enter distance or
        /// placement math.
        /// </summary>
        private static double Coordinate(object vector, string name) { double x = Convert.ToDouble(Read(vector, name)); if (double.IsNaN(x) || double.IsInfinity(x)) throw new InvalidOperationException("RESULT_UNVERIFIED"); return x; }
        /// <summary>
        /// Places the drone 25 units above the ground beneath the player. The player position is
        /// raised 200 units, passed to THelper.getGroundPos, and 25 is added to the returned Z. For
        /// example, a player at Z 30 gives a probe at Z 230, and ground reported at Z 28 gives a
        /// target at Z 53. The write is then confirmed on each axis within 0.01.
        /// </summary>
        private static void PositionRemoteDrone(object script, object controller) {
            object drone = Read(controller, "drone");
            if (drone == null) throw new InvalidOperationException("RESULT_UNVERIFIED");
            // GTA.Game is resolved from the assembly that defines the drone's type. Its static
            // Player property supplies Character.Position.
            PropertyInfo player = drone.GetType().Assembly.GetType("GTA.Game", true).GetProperty("Player", Flags);
            if (player == null || !player.CanRead) throw new InvalidOperationException("LEGACY_SCHEMA");
            object playerPosition = Property(Property(player.GetValue(null, null), "Character"), "Position");
            Type vectorType = playerPosition.GetType();
            if (vectorType.FullName != "GTA.Math.Vector3") throw new InvalidOperationException("LEGACY_SCHEMA");
            ConstructorInfo ctor = vectorType.GetConstructor(new[] { typeof(float), typeof(float), typeof(float) });
            MethodInfo ground = script.GetType().Assembly.GetType("THelper", true).GetMethod("getGroundPos", Flags, null, new[] { vectorType }, null);
            PropertyInfo position = drone.GetType().GetProperty("Position", Flags);
            if (ctor == null || ground == null || !ground.IsStatic || ground.ReturnType != vectorType || position == null || !position.CanWrite || position.PropertyType != vectorType)
                throw new InvalidOperationException("LEGACY_SCHEMA");
            object raised = ctor.Invoke(new object[] { (float)Coordinate(playerPosition, "X"), (float)Coordinate(playerPosition, "Y"), (float)(Coordinate(playerPosition, "Z") + 200d) });
            object groundPosition = ground.Invoke(null, new[] { raised });
            object target = ctor.Invoke(new object[] { (float)Coordinate(groundPosition, "X"), (float)Coordinate(groundPosition, "Y"), (float)(Coordinate(groundPosition, "Z") + 25d) });
            position.SetValue(drone, target, null);
            object actual = position.GetValue(drone, null);
            foreach (string axis in new[] { "X", "Y", "Z" }) if (Math.Abs(Coordinate(actual, axis) - Coordinate(target, axis)) > 0.01) throw new InvalidOperationException("RESULT_UNVERIFIED");
        }
    }
}
