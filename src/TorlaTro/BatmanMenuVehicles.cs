/*
 * Turns another script's vehicle definitions and its list of spawned vehicles into menu controls
 * and carries them out through reflection and game natives. Controls lists one spawn action for
 * each definition whose model passes three model checks, plus five rows for each spawned vehicle.
 * Invoke parses ids shaped "vehicle:action:identity", finds the object whose identity matches,
 * then builds and adds a new vehicle object, flips a bodyguard flag, or calls a command method and
 * checks the resulting state. Ready gates every Invoke and marks rows disabled in Controls.
 * Identities are reference hashes, so an id stays valid only while the same object stays in its
 * list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using GTA;
using GTA.Native;

namespace TorlaTro
{
    internal static class BatmanMenuVehicles
    {
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Unlike the team helper, this includes static members and throws when the owner is null
        /// or the field is absent.
        /// </summary>
        private static object Read(object owner, string name)
        {
            return owner.GetType().GetField(name, Flags).GetValue(owner);
        }

        private static IList List(object script, string name)
        {
            var field = script.GetType().GetField(name, Flags);
            return field == null ? null : field.GetValue(script) as IList;
        }

        /// <summary>
        /// Ready needs one state value to equal zero and another field to be non-null; otherwise
        /// rows are disabled and Invoke refuses.
        /// </summary>
        private static bool Ready(object script)
        {
            return Convert.ToInt32(Read(script, "̎̆")) == 0 && Read(script, "̒̈") != null;
        }

        /// <summary>
        /// Reference-based hash as eight hex digits, unaffected by any Equals override; two objects
        /// can share one, which Invoke reports as a schema change.
        /// </summary>
        private static string Identity(object value)
        {
            return RuntimeHelpers.GetHashCode(value).ToString("x8");
        }

        /// <summary>
        /// The model name must be non-blank and pass all three natives: present in the game image,
        /// valid, and a vehicle.
        /// </summary>
        private static bool Available(object definition)
        {
            var model = Read(definition, "̃̏̕") as string;
            if (string.IsNullOrWhiteSpace(model)) return false;
            var m = new Model(model);
            return Function.Call<bool>(Hash.IS_MODEL_IN_CDIMAGE, m.Hash) &&
                Function.Call<bool>(Hash.IS_MODEL_VALID, m.Hash) &&
                Function.Call<bool>(Hash.IS_MODEL_A_VEHICLE, m.Hash);
        }

        private static string Label(object definition)
        {
            // Falls back to the model name, then to "Batmobile".
            return (Read(definition, "̖̃̌") as string) ?? (Read(definition, "̃̏̕") as string) ?? "Batmobile";
        }

        private static Dictionary<string, object> Row(string id, string label, string path, bool ready)
        {
            var row = new Dictionary<string, object>
            {
                { "id", id }, { "label", label }, { "path", new[] { "Phương tiện", path } },
                { "kind", "action" }, { "enabled", ready }, { "valueKnown", false },
                { "applyMode", "live" }, { "quickGroup", "vehicles" }
            };
            // Only disabled rows carry a reason.
            if (!ready) row["reason"] = "BATMAN_POWERS_NOT_ACTIVE";
            return row;
        }

        internal static List<object> Controls(object script)
        {
            var result = new List<object>();
            var ready = Ready(script);
            var definitions = List(script, "̗̏");
            if (definitions != null)
                foreach (var definition in definitions)
                    if (Available(definition))
                        result.Add(Row("vehicle:spawn:" + Identity(definition), Label(definition),
                            "Gọi xe", ready));
            // Entries without a spawned runtime object are skipped, so they get no rows.
            var vehicles = List(script, "̐́");
            if (vehicles != null)
                foreach (var vehicle in vehicles)
                {
                    var spawned = Read(vehicle, "̄̆̋");
                    if (spawned == null) continue;
                    var name = Label(Read(vehicle, "̄̆̊"));
                    foreach (var action in new[] { "call", "send_back", "self_destruct", "bodyguard", "delete" })
                    {
                        var row = Row("vehicle:" + action + ":" + Identity(vehicle),
                            action == "call" ? "Gọi xe hiện có" : action == "send_back" ? "Đưa xe về" :
                            action == "self_destruct" ? "Tự hủy" : action == "bodyguard" ? "Chế độ vệ sĩ" : "Xóa xe",
                            name, ready);
                        // Bodyguard rows show the runtime's flag as a bool; the other four show
                        // the vehicle's raw command state.
                        row["valueKnown"] = true;
                        row["value"] = action == "bodyguard" ? Read(Read(spawned, "̄̂̏"), "̊̍̇") :
                            Read(vehicle, "̄̆̈");
                        if (action == "bodyguard") row["kind"] = "bool";
                        result.Add(row);
                    }
                }
            return result;
        }

        internal static object Invoke(object script, string id, object value)
        {
            if (!Ready(script)) throw new InvalidOperationException("BATMAN_POWERS_NOT_ACTIVE");
            // For example "vehicle:delete:0a1b2c3d" gives three parts; any other count or prefix
            // is rejected.
            var parts = (id ?? "").Split(':');
            if (parts.Length != 3 || parts[0] != "vehicle") throw new InvalidOperationException("CONTROL_NOT_SUPPORTED");
            var vehicles = List(script, "̐́");
            if (vehicles == null) throw new InvalidOperationException("BATMAN_VEHICLE_NOT_READY");
            if (parts[1] == "spawn")
            {
                object definition = null;
                var definitions = List(script, "̗̏");
                // A second definition with the same identity makes the target ambiguous, so it
                // throws.
                if (definitions != null) foreach (var c in definitions) if (Identity(c) == parts[2])
                {
                    if (definition != null) throw new InvalidOperationException("BATMAN_VEHICLE_SCHEMA_CHANGED");
                    definition = c;
                }
                if (definition == null || !Available(definition)) throw new InvalidOperationException("VEHICLE_NOT_AVAILABLE");
                var factory = script.GetType().GetNestedType("̄̆́", BindingFlags.NonPublic);
                var tuple = script.GetType().GetNestedType("̗̃̓", BindingFlags.NonPublic);
                // The constructor is looked up by its exact four-parameter signature and called
                // with null for the last two.
                var ctor = factory.GetConstructor(Flags, null, new[] { script.GetType(), definition.GetType(), typeof(Vehicle), tuple }, null);
                if (ctor == null) throw new InvalidOperationException("BATMAN_VEHICLE_SCHEMA_CHANGED");
                var created = ctor.Invoke(new object[] { script, definition, null, null });
                // The new object must point back at this definition and be present in the list
                // after Add, or the spawn counts as unverified.
                if (Read(created, "̄̆̊") != definition) throw new InvalidOperationException("BATMAN_VEHICLE_UNVERIFIED");
                vehicles.Add(created);
                if (!vehicles.Contains(created)) throw new InvalidOperationException("BATMAN_VEHICLE_UNVERIFIED");
                return new { ok = true, current = true, accepted = false };
            }
            object found = null;
            foreach (var c in vehicles) if (Identity(c) == parts[2])
            {
                if (found != null) throw new InvalidOperationException("BATMAN_VEHICLE_SCHEMA_CHANGED");
                found = c;
            }
            if (found == null) throw new InvalidOperationException("BATMAN_VEHICLE_NOT_READY");
            var spawned = Read(found, "̄̆̋");
            if (spawned == null) throw new InvalidOperationException("BATMAN_VEHICLE_NOT_READY");
            var vehicle = Read(spawned, "̄́̌") as Vehicle;
            if (vehicle == null || !vehicle.Exists()) throw new InvalidOperationException("BATMAN_VEHICLE_NOT_READY");
            // Call, send-back and delete are refused while the player sits in that vehicle,
            // compared by handle.
            var playerVehicle = GTA.Game.Player.Character.CurrentVehicle;
            if (parts[1] == "call" || parts[1] == "send_back" || parts[1] == "delete")
                if (playerVehicle != null && playerVehicle.Handle == vehicle.Handle) throw new InvalidOperationException("BATMAN_VEHICLE_OCCUPIED");
            string action;
            int expected;
            if (parts[1] == "bodyguard")
            {
                if (!(value is bool)) throw new InvalidOperationException("OPTION_VALUE_INVALID");
                // Bodyguard just writes the flag and reads it back; no command method runs.
                var runtime = Read(spawned, "̄̂̏");
                var field = runtime.GetType().GetField("̊̍̇", Flags);
                field.SetValue(runtime, value);
                if (!object.Equals(field.GetValue(runtime), value)) throw new InvalidOperationException("BATMAN_VEHICLE_UNVERIFIED");
                return new { ok = true, current = value };
            }
            // Each action names a method and the command state that must hold right after calling
            // it.
            if (parts[1] == "call") { action = "̄̆̂"; expected = 1; }
            else if (parts[1] == "delete") { action = "̄̆̃"; expected = 200; }
            else if (parts[1] == "self_destruct") { action = "̄̆̄"; expected = 300; }
            else if (parts[1] == "send_back") { action = "̄̆̅"; expected = 400; }
            else throw new InvalidOperationException("CONTROL_NOT_SUPPORTED");

            var commandState = Convert.ToInt32(Read(found, "̄̆̈"));
            // A self-destruct or send-back already under way (state 300 to 399 or 400 to 499)
            // returns success without calling again; for example, state 350 makes a repeated
            // self-destruct a no-op.
            if ((expected == 300 && commandState >= 300 && commandState <= 399) ||
                (expected == 400 && commandState >= 400 && commandState <= 499))
                return new { ok = true, current = true, accepted = false };
            var method = found.GetType().GetMethod(action, Flags, null, Type.EmptyTypes, null);
            method.Invoke(found, null);
            // The state must equal the expected value exactly, so a method that moves straight
            // past it counts as unverified.
            if (Convert.ToInt32(Read(found, "̄̆̈")) != expected)
                throw new InvalidOperationException("BATMAN_VEHICLE_UNVERIFIED");
            return new { ok = true, current = true, accepted = false };
        }
    }
}
