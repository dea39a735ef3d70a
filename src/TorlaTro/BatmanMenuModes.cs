/*
 * Exposes two enum-valued modes of a power controller held by a game script, and detaches that
 * script's ownership of the player's character, by reading and writing non-public members through
 * reflection. Controls turns the controller's settings into menu descriptors. Invoke resolves a
 * config key and passes it to Apply, which writes the value into the settings and a config entry,
 * saves, reloads and verifies, rolling back through NibConfigPersistence on failure.
 * BatmanMenuPersistence supplies the schemas that capture uses. BatmanMenuRelease checks ownership
 * invariants before and after clearing the script's owner and runtime references, and can report
 * them as a snapshot.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;
using GTA;
using GTA.Native;

namespace TorlaTro
{
    internal static class BatmanMenuModes
    {
        /// <summary>
        /// Instance members of any visibility only; static fields are not found with this set.
        /// </summary>
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// Returns null both when the field is absent and when it holds null, so callers cannot
        /// tell the two cases apart.
        /// </summary>
        private static object Read(object owner, string name)
        {
            FieldInfo field = owner.GetType().GetField(name, Flags);
            return field == null ? null : field.GetValue(owner);
        }
        /// <summary>
        /// The controller counts as active only when its actor exists and is the player's
        /// character, and one of its fields refers to the same object as a script field. Both are
        /// typed object, so != is a reference comparison. Otherwise null, which Controls treats as
        /// no controls and Invoke as an error.
        /// </summary>
        private static object Controller(object script)
        {
            object controller = Read(script, "̒̈");
            if (controller == null) return null;
            Ped actor = Read(controller, "̘̄̏") as Ped;
            if (actor == null || !actor.Exists() || actor.Handle != Game.Player.Character.Handle ||
                Read(controller, "̘̄̍") != Read(script, "̆̓")) return null;
            return controller;
        }
        /// <summary>
        /// Builds one descriptor for grab and then one for entering vehicles, each listing every
        /// enum member as an int value with its name as label. For an enum with A=0 and B=1,
        /// options are {0,"A"} and {1,"B"}. Returns an empty list when there is no active
        /// controller or settings, but throws when a mode field is missing or is not an enum.
        /// </summary>
        internal static List<object> Controls(object script)
        {
            List<object> controls = new List<object>();
            object controller = Controller(script);
            if (controller == null) return controls;
            object settings = Read(controller, "̘̄̋");
            if (settings == null) return controls;
            foreach (bool grab in new[] { true, false })
            {
                FieldInfo field = settings.GetType().GetField(grab ? "̆̇́" : "̆̇̃", Flags);
                if (field == null || !field.FieldType.IsEnum)
                    throw new InvalidOperationException("BATMAN_MODE_SCHEMA_CHANGED");
                List<object> options = new List<object>();
                foreach (object value in Enum.GetValues(field.FieldType))
                    options.Add(new { value = Convert.ToInt32(value), label = value.ToString() });
                controls.Add(new Dictionary<string, object> {
                    { "id", grab ? "mode:grab" : "mode:enter_vehicle" },
                    { "label", grab ? "Chế độ bắt giữ" : "Chế độ vào xe" },
                    { "path", new[] { "Kỹ năng" } }, { "kind", "enum" }, { "enabled", true },
                    { "valueKnown", true }, { "value", Convert.ToInt32(field.GetValue(settings)) },
                    { "options", options }, { "applyMode", "live" }
                });
            }
            return controls;
        }
        /// <summary>
        /// Only the two ids that Controls produces are accepted, and an active controller is
        /// required. The config key comes from BatmanMenuBindings.Decode, with arguments chosen by
        /// mode.
        /// </summary>
        internal static object Invoke(object script, string id, object value)
        {
            if (id != "mode:grab" && id != "mode:enter_vehicle")
                throw new InvalidOperationException("CONTROL_NOT_SUPPORTED");
            object controller = Controller(script);
            if (controller == null) throw new InvalidOperationException("BATMAN_POWER_REQUIRED");
            bool grab = id == "mode:grab";
            string key = BatmanMenuBindings.Decode(script, grab ? 1608476814 : 1663498116,
                grab ? "m_404f62c94fb748619431aec8b57df4bc" : "m_460f66994955446a83d3d8106ab5b998");
            return Apply(controller, grab, key, value);
        }
        /// <summary>
        /// The value must be a boxed int or long that converts to int and names a defined enum
        /// member. A long above int range fails at conversion, and an undeclared number fails
        /// IsDefined, both reported as OPTION_VALUE_INVALID.
        /// </summary>
        internal static object Apply(object controller, bool grab, string key, object value)
        {
            object settings = Read(controller, "̘̄̋");
            object config = Read(controller, "̘̄̓");
            if (settings == null || config == null) throw new InvalidOperationException("BATMAN_MODE_SCHEMA_CHANGED");
            FieldInfo field = settings.GetType().GetField(grab ? "̆̇́" : "̆̇̃", Flags);
            if (field == null || !field.FieldType.IsEnum || !(value is int || value is long))
                throw new InvalidOperationException("OPTION_VALUE_INVALID");
            int number;
            try { number = Convert.ToInt32(value); } catch { throw new InvalidOperationException("OPTION_VALUE_INVALID"); }
            if (!Enum.IsDefined(field.FieldType, number)) throw new InvalidOperationException("OPTION_VALUE_INVALID");
            // The entry lookup is called with the key and two empty strings; a null result is
            // treated as a schema change.
            MethodInfo locate = config.GetType().GetMethod("̊̇̌", Flags, null,
                new[] { typeof(string), typeof(string), typeof(string) }, null);
            MethodInfo save = config.GetType().GetMethod("save", Flags, null, Type.EmptyTypes, null);
            MethodInfo reload = settings.GetType().GetMethod("̆́̑", Flags, null, Type.EmptyTypes, null);
            if (locate == null || save == null || reload == null) throw new InvalidOperationException("BATMAN_MODE_SCHEMA_CHANGED");
            object entry = locate.Invoke(config, new object[] { key, "", "" });
            if (entry == null) throw new InvalidOperationException("BATMAN_MODE_SCHEMA_CHANGED");
            FieldInfo stored = entry.GetType().GetField("̗̌́", Flags);
            if (stored == null) throw new InvalidOperationException("BATMAN_MODE_SCHEMA_CHANGED");
            // Prior values and persisted state are captured before any write, so the catch block
            // has something to restore.
            object before = field.GetValue(settings);
            object storedBefore = stored.GetValue(entry);
            object typed = Enum.ToObject(field.FieldType, number);
            NibConfigPersistence.State persistence = BatmanMenuPersistence.Capture(entry);
            try
            {
                // Both in-memory copies are set before save, so the saved data carries the new
                // value; reload then runs after the save.
                field.SetValue(settings, typed); stored.SetValue(entry, typed);
                save.Invoke(config, null); reload.Invoke(settings, null);
                if (grab) RefreshGrab(controller, settings, field);
                // Rechecks the settings field, the entry and the persisted state after reload and
                // refresh, so a step that silently failed to keep the value still ends in an
                // exception and a rollback.
                if (!object.Equals(field.GetValue(settings), typed) || !object.Equals(stored.GetValue(entry), typed) ||
                    !NibConfigPersistence.Matches(persistence, typed)) throw new InvalidOperationException("BATMAN_MODE_UNVERIFIED");
                return new { changed = true, value = number };
            }
            catch
            {
                // The undo steps are passed in this order: restore the entry, save, reload,
                // restore the settings field, refresh grab, then confirm both in-memory values
                // equal their captured ones.
                NibConfigPersistence.Rollback(persistence,
                    delegate { stored.SetValue(entry, storedBefore); },
                    delegate { save.Invoke(config, null); },
                    delegate { reload.Invoke(settings, null); },
                    delegate { field.SetValue(settings, before); },
                    delegate { if (grab) RefreshGrab(controller, settings, field); },
                    delegate { if (!object.Equals(field.GetValue(settings), before) ||
                        !object.Equals(stored.GetValue(entry), storedBefore)) throw new InvalidOperationException("OPTION_ROLLBACK_FAILED"); });
                // Rethrows the original exception with its stack, unless Rollback itself throws,
                // in which case that exception propagates instead.
                throw;
            }
        }
        /// <summary>
        /// Passes the current grab mode and another settings field to a method on the controller's
        /// nodes' properties, found by the signature (mode enum, bool). The second value is read as
        /// object, so Invoke throws if it is not a bool at run time.
        /// </summary>
        private static void RefreshGrab(object controller, object settings, FieldInfo field)
        {
            object nodes = Read(controller, "̅̀̐");
            object properties = nodes == null ? null : Read(nodes, "̃̄̕");
            if (properties == null) throw new InvalidOperationException("BATMAN_MODE_SCHEMA_CHANGED");
            MethodInfo call = properties.GetType().GetMethod("̉̆̕", Flags, null,
                new[] { field.FieldType, typeof(bool) }, null);
            if (call == null) throw new InvalidOperationException("BATMAN_MODE_SCHEMA_CHANGED");
            call.Invoke(properties, new object[] { field.GetValue(settings), Read(settings, "̆̇̂") });
        }
    }

    /// <summary>
    /// Schemas name the types, fields and methods that NibConfigPersistence resolves by reflection.
    /// </summary>
    internal static class BatmanMenuPersistence
    {
        /// <summary>
        /// The '+' separators follow reflection's naming of nested types.
        /// </summary>
        internal const string EntryType = "̃̋̂.̃̋́+̊̆̒+̖̌̄";
        internal const string IniType = "̂̑̋.̂̑̊";
        internal static readonly NibConfigPersistence.Schema Config = new NibConfigPersistence.Schema {
            entryType = EntryType, provider = "̖̌̑", providerBool = true,
            iniType = IniType, pathField = "̂̒̋", read = "̂̒̆", write = "̂̒̇",
            externalPath = true, argument0 = "̗̌̇", argument1 = "̗̌̆"
        };
        /// <summary>
        /// The key-binding schema sets no provider, unlike Config.
        /// </summary>
        private static readonly NibConfigPersistence.Schema Keys = new NibConfigPersistence.Schema {
            entryType = "̘̆.̘̅+̆̔̑+̌̈̄", iniType = IniType, pathField = "̂̒̋",
            read = "̂̒̆", write = "̂̒̇", externalPath = true, argument0 = "̌̉̇", argument1 = "̌̉̋"
        };
        internal static NibConfigPersistence.State Capture(object entry)
        {
            return NibConfigPersistence.Capture(entry, Config);
        }
        /// <summary>
        /// Captures five states, one per ini path formed by appending a suffix to the path held in
        /// the entry. The first suffix leaves the path unchanged, and the other four come from
        /// Decode. A null suffix throws before anything is captured for it.
        /// </summary>
        internal static NibConfigPersistence.State[] CaptureKeys(object entry)
        {
            string[] names = {
                "", BatmanMenuBindings.Decode(entry, 1070607060, "m_74f140af1ab0438f80859e2e1093f0fe"),
                BatmanMenuBindings.Decode(entry, 1214541239, "m_ed3bdeffcb14459db47d4ab97f255301"),
                BatmanMenuBindings.Decode(entry, 1919021252, "m_a64bd2071a0740ee851159ab71e37273"),
                BatmanMenuBindings.Decode(entry, 1208270675, "m_7742029af0714ca6ae0583eab58ff249")
            };
            NibConfigPersistence.State[] states = new NibConfigPersistence.State[5];
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            string iniPath = entry.GetType().GetField(Keys.argument0, flags).GetValue(entry) as string;
            string section = entry.GetType().GetField(Keys.argument1, flags).GetValue(entry) as string;
            for (int i = 0; i < states.Length; i++)
            {
                if (names[i] == null) throw new InvalidOperationException("OPTION_PERSISTENCE_SCHEMA_CHANGED");
                states[i] = NibConfigPersistence.CaptureDirect(entry, "̌̉̊", Keys, iniPath + names[i], section);
            }
            return states;
        }
        /// <summary>
        /// Restores the states in array order, the same order CaptureKeys produced.
        /// </summary>
        internal static void RestoreKeys(NibConfigPersistence.State[] states)
        {
            foreach (NibConfigPersistence.State state in states) NibConfigPersistence.Restore(state);
        }
    }

    internal static class BatmanMenuRelease
    {
        internal const bool RuntimeVerified = false;
        /// <summary>
        /// Includes Static, unlike the mode class, so Field also resolves static fields.
        /// </summary>
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Static |
            BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// Throws the release schema error instead of returning null, so callers need no null
        /// checks.
        /// </summary>
        private static FieldInfo Field(object owner, string name)
        {
            FieldInfo field = owner.GetType().GetField(name, Flags);
            if (field == null) throw new InvalidOperationException("BATMAN_RELEASE_SCHEMA_CHANGED");
            return field;
        }
        /// <summary>
        /// Puts a static field back to the value captured at construction. It runs once, and later
        /// Dispose calls do nothing.
        /// </summary>
        private sealed class ModelScope : IDisposable
        {
            private readonly FieldInfo field;
            private readonly object before;
            private bool disposed;
            internal ModelScope(FieldInfo field, object before)
            {
                this.field = field;
                this.before = before;
            }
            public void Dispose()
            {
                if (!disposed) { field.SetValue(null, before); disposed = true; }
            }
        }
        /// <summary>
        /// Captures the static Model field on the type of the object held by a script field.
        /// Disposing the result writes that value back. The field type must be exactly Model.
        /// </summary>
        internal static IDisposable PreserveOriginalModel(object script)
        {
            object current = Field(script, "̘́́").GetValue(script);
            if (current == null) throw new InvalidOperationException("BATMAN_RELEASE_SCHEMA_CHANGED");
            FieldInfo field = current.GetType().GetField("̖̃̉", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (field == null || field.FieldType != typeof(Model))
                throw new InvalidOperationException("BATMAN_RELEASE_SCHEMA_CHANGED");
            return new ModelScope(field, field.GetValue(null));
        }
        /// <summary>
        /// Refuses to run while the script's transition field is nonzero. If both owner and runtime
        /// are null, nothing is owned and it returns success with changed false. If only one is
        /// null, the state is inconsistent and it throws.
        /// </summary>
        internal static object Release(object script)
        {
            if (Convert.ToInt32(Field(script, "̂̆̎").GetValue(script)) != 0) throw new InvalidOperationException("BATMAN_TRANSITION_BUSY");
            FieldInfo ownerField = Field(script, "̘́̂");
            FieldInfo runtimeField = Field(script, "̂̊̐");
            object owner = ownerField.GetValue(script);
            object runtime = runtimeField.GetValue(script);
            if (owner == null && runtime == null) return new { released = true, changed = false, ownershipKnown = true };
            if (owner == null || runtime == null) throw new InvalidOperationException("BATMAN_RELEASE_STATE_UNKNOWN");
            System.Collections.IList owned = (System.Collections.IList)Field(script, "̂̊̏").GetValue(script);
            FieldInfo decoyField = Field(owner, "̉̓̆");
            Ped current = Field(runtime, "̇̊̎").GetValue(runtime) as Ped;
            // The runtime's ped must be the player, the runtime's owner field must reference this
            // exact owner, and the owned list must contain the runtime.
            if (current == null || !current.Exists() || current.Handle != Game.Player.Character.Handle ||
                Field(runtime, "̇̊̌").GetValue(runtime) != owner || !owned.Contains(runtime))
                throw new InvalidOperationException("BATMAN_RELEASE_STATE_UNKNOWN");
            // The decoy slot must hold a Ped or null. A decoy that still exists as a ped separate
            // from the player is rejected.
            object original = decoyField.GetValue(owner);
            Ped proxy = original as Ped;
            if (original != null && proxy == null) throw new InvalidOperationException("BATMAN_RELEASE_SCHEMA_CHANGED");
            if (proxy != null && proxy.Handle != current.Handle && proxy.Exists())
                throw new InvalidOperationException("BATMAN_RELEASE_PROXY_UNSUPPORTED");
            MethodInfo cleanRuntime = runtime.GetType().GetMethod("remove", Flags, null, new[] { typeof(bool) }, null);
            MethodInfo cleanOwner = owner.GetType().GetMethod("̉̒̎", Flags, null, new[] { typeof(bool), typeof(bool) }, null);
            if (cleanRuntime == null || cleanOwner == null) throw new InvalidOperationException("BATMAN_RELEASE_SCHEMA_CHANGED");
            // Handle and model hash are recorded first, so the final check can confirm the
            // player's character was not swapped during cleanup.
            int handle = current.Handle, hash = current.Model.Hash;
            cleanRuntime.Invoke(runtime, new object[] { false });
            // The decoy is cleared before the owner cleanup. If that cleanup throws, only the
            // decoy is put back; the runtime removal above is not undone.
            decoyField.SetValue(owner, null);
            try { cleanOwner.Invoke(owner, new object[] { false, false }); }
            catch { decoyField.SetValue(owner, proxy); throw; }
            // Script references are cleared only after the owner cleanup has succeeded.
            ownerField.SetValue(script, null);
            owned.Remove(runtime);
            runtimeField.SetValue(script, null);
            // Confirms that the player kept the same handle and model and that every reference to
            // the released objects is gone.
            if (Game.Player.Character.Handle != handle || Game.Player.Character.Model.Hash != hash ||
                owned.Contains(runtime) || ownerField.GetValue(script) != null || runtimeField.GetValue(script) != null)
                throw new InvalidOperationException("BATMAN_RELEASE_UNVERIFIED");
            return new { released = true, changed = false, ownershipKnown = true, handle, modelHash = hash };
        }
        /// <summary>
        /// Reports ownership state for diagnostics without throwing; any reflection failure becomes
        /// the exception's type name. With a null runtime, ownsRuntime asks the list whether it
        /// contains null, and runtimeOwner is false.
        /// </summary>
        internal static object OwnershipSnapshot(object script)
        {
            try
            {
                object owner = Field(script, "̘́̂").GetValue(script);
                object runtime = Field(script, "̂̊̐").GetValue(script);
                System.Collections.IList owned = Field(script, "̂̊̏").GetValue(script) as System.Collections.IList;
                Ped current = runtime == null ? null : Field(runtime, "̇̊̎").GetValue(runtime) as Ped;
                Ped decoy = owner == null ? null : Field(owner, "̉̓̆").GetValue(owner) as Ped;
                int player = Game.Player.Character.Handle;
                return new { playerHandle = player, runtimeHandle = current == null ? (int?)null : current.Handle,
                    decoyHandle = decoy == null ? (int?)null : decoy.Handle,
                    decoyExists = decoy == null ? (bool?)null : decoy.Exists(),
                    runtimeOwner = runtime != null && Field(runtime, "̇̊̌").GetValue(runtime) == owner,
                    ownsRuntime = owned != null && owned.Contains(runtime),
                    ownedCount = owned == null ? (int?)null : owned.Count };
            }
            catch (Exception error) { return new { ownershipError = error.GetType().Name }; }
        }
    }
}
