/*
 * Offers and performs a player model swap for one menu item of the watchdogs mod, and the swap
 * back. Map turns the matching schema item into one action row. Invoke finds that row again by id
 * and passes the work to Operations.Swap, which uses natives and reflection into the mod's fields,
 * methods and THelper statics. A static Restore table keyed by script instance holds the hashes
 * from before and after an enter, and it decides whether Map offers entering or returning.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Web.Script.Serialization;
using GTA;
using GTA.Math;
using GTA.Native;

namespace TorlaTro
{
    internal static class LegacyWatchModel
    {
        /// <summary>
        /// Map and Invoke reach the game only through the replaceable Operations field; Swap also
        /// gets the hash the player must have when it starts.
        /// </summary>
        internal interface IOperations
        {
            int CurrentHash();
            int ModelHash(string name);
            void Validate(int hash);
            void Swap(object script, int hash, bool entering, int expectedCurrent);
        }

        private sealed class NativeOperations : IOperations
        {
            public int CurrentHash() { return Game.Player.Character.Model.Hash; }
            public int ModelHash(string name) { return new Model(name).Hash; }
            public void Validate(int hash)
            {
                Model model = new Model(hash);
                if (!model.IsInCdImage || !model.IsValid || !model.IsPed) throw new InvalidOperationException("MODEL_NOT_AVAILABLE");
            }
            /// <summary>
            /// Flags make private and static fields reachable; a missing name throws LEGACY_SCHEMA
            /// before any write.
            /// </summary>
            private static void Set(object script, string name, object value)
            {
                FieldInfo field = script.GetType().GetField(
                    name, Flags);
                if (field == null) throw new InvalidOperationException("LEGACY_SCHEMA");
                field.SetValue(script, value);
            }
            /// <summary>
            /// THelper is resolved in the script's own assembly (GetType with throwOnError true
            /// throws if it is absent), and the method is matched by exact parameter types; a
            /// missing or instance method throws LEGACY_SCHEMA.
            /// </summary>
            private static object Helper(object script, string name, Type[] types, object[] args)
            {
                MethodInfo method = script.GetType().Assembly.GetType("THelper", true)
                    .GetMethod(name, Flags,
                        null, types, null);
                if (method == null || !method.IsStatic) throw new InvalidOperationException("LEGACY_SCHEMA");
                return method.Invoke(null, args);
            }
            private static bool Exists(object script, Entity entity)
            {
                return (bool)Helper(script, "Exists", new Type[] { typeof(Entity) }, new object[] { entity });
            }
            /// <summary>
            /// Polls up to 100 times with 10 ms waits, about one second; the ped check runs only
            /// when ped is true, since the prop models are not peds.
            /// </summary>
            private static void Load(Model model, bool ped)
            {
                if (!model.IsInCdImage || !model.IsValid || (ped && !model.IsPed)) throw new InvalidOperationException("MODEL_NOT_AVAILABLE");
                model.Request();
                for (int i = 0; i < 100 && !model.IsLoaded; i += 1) Script.Wait(10);
                if (!model.IsLoaded) throw new InvalidOperationException("MODEL_NOT_AVAILABLE");
            }
            private static void PedHelper(object script, string name)
            {
                Helper(script, name, new Type[] { typeof(Ped), typeof(int) }, new object[] { Game.Player.Character, 1 });
            }
            private static void Clear(object script, Model model)
            {
                if (model.IsInCdImage && model.IsValid)
                {
                    Helper(script, "clearObjects", new Type[] {
                        typeof(int), typeof(Vector3), typeof(double), typeof(Entity) },
                        new object[] { model.Hash, Game.Player.Character.Position, 5.0, null });
                }
            }
            /// <summary>
            /// An existing stored prop is reused; otherwise one is created at getCreationPos(15,
            /// 15, true) and stored at once so that Delete can find it later. Either way it is
            /// attached to the given bone with rotation (0, 270, 180).
            /// </summary>
            private static void Prop(object script, string field, Model model, Bone bone, Vector3 offset)
            {
                Prop current = LegacyWatchModel.Read(script, field) as Prop;
                if (!Exists(script, current))
                {
                    Vector3 position = (Vector3)Helper(script, "getCreationPos",
                        new Type[] { typeof(double), typeof(double), typeof(bool) },
                        new object[] { 15.0, 15.0, true });
                    current = World.CreateProp(model, position, false, false);
                    Set(script, field, current);
                    Script.Wait(10);
                }
                if (!Exists(script, current)) throw new InvalidOperationException("RESULT_UNVERIFIED");
                Helper(script, "attachEntToEnt", new Type[] {
                    typeof(Entity), typeof(Entity), typeof(int), typeof(int), typeof(Vector3),
                    typeof(Vector3), typeof(bool), typeof(bool), typeof(bool), typeof(bool),
                    typeof(bool) }, new object[] { current, Game.Player.Character, 0,
                    Game.Player.Character.GetBoneIndex(bone), offset, new Vector3(0, 270, 180),
                    false, false, false, false, true });
                current.IsVisible = true;
            }
            /// <summary>
            /// The field is set to null even when no prop existed, but not when the prop survives
            /// deletion and this throws.
            /// </summary>
            private static void Delete(object script, string field)
            {
                Prop current = LegacyWatchModel.Read(script, field) as Prop;
                if (Exists(script, current))
                {
                    current.Detach();
                    current.Delete();
                    if (Exists(script, current)) throw new InvalidOperationException("RESULT_UNVERIFIED");
                }
                Set(script, field, null);
            }
            /// <summary>
            /// The prop models are loaded and stored in script fields only on entering; leaving
            /// reads those same fields back, so a leave depends on an earlier enter on this script.
            /// Clothes and weapons are saved before SET_PLAYER_MODEL replaces the ped and restored
            /// after it.
            /// </summary>
            public void Swap(object script, int hash, bool entering, int expectedCurrent)
            {
                Model entry, exit;
                if (entering)
                {
                    entry = new Model(LegacyMappedOptions.Constant(script, "៍ᙈ"));
                    exit = new Model(LegacyMappedOptions.Constant(script, "៏ᙈ"));
                    Load(entry, false);
                    Load(exit, false);
                    Set(script, "ᡄᙋ", entry);
                    Set(script, "ᡅᙋ", exit);
                }
                else
                {
                    entry = (Model)LegacyWatchModel.Read(script, "ᡄᙋ");
                    exit = (Model)LegacyWatchModel.Read(script, "ᡅᙋ");
                }
                Load(new Model(hash), true);
                LegacyWatchModel.VerifyCurrentHash(expectedCurrent);
                // Written back in finally, so the wanted level survives both success and a throw
                // midway.
                int wanted = Game.Player.WantedLevel;
                try
                {
                    Game.Player.Character.Task.ClearAllImmediately();
                    Game.Player.Character.Detach();
                    if (entering)
                    {
                        PedHelper(script, "saveUserClothes");
                        // Stored before the swap, while CurrentHash still returns the old model.
                        Set(script, "ᠬᙋ", new Model(CurrentHash()));
                    }
                    PedHelper(script, "saveUserWeapons");
                    Script.Wait(100);
                    // Checked again after the waits so that a change made during them aborts
                    // before the model is set.
                    Validate(hash);
                    LegacyWatchModel.VerifyCurrentHash(expectedCurrent);
                    Function.Call(Hash.SET_PLAYER_MODEL, Game.Player, hash);
                    Script.Wait(50);
                    if (CurrentHash() != hash) throw new InvalidOperationException("RESULT_UNVERIFIED");
                    Function.Call(Hash.SET_PED_DEFAULT_COMPONENT_VARIATION, Game.Player.Character);
                    Script.Wait(100);
                    if (!entering) PedHelper(script, "restoreUserClothes");
                    PedHelper(script, "restorePedWeapons");
                    // This runs after the model change, so a missing method throws LEGACY_SCHEMA
                    // with the new model already on the player.
                    MethodInfo clear = script.GetType().GetMethod(
                        "៚ᙋ", Flags, null, Type.EmptyTypes, null);
                    if (clear == null) throw new InvalidOperationException("LEGACY_SCHEMA");
                    clear.Invoke(script, null);
                    if (!entering)
                    {
                        Delete(script, "ᡂᙋ");
                        Delete(script, "ᡃᙋ");
                    }
                    // Both prop models are cleared near the player on every swap, after the
                    // tracked props are deleted on leaving and before new ones are attached on
                    // entering.
                    Clear(script, entry);
                    Clear(script, exit);
                    if (entering)
                    {
                        Prop(script, "ᡂᙋ", entry, Bone.SkelHead, new Vector3(0.1f, 0, 0));
                        Prop(script, "ᡃᙋ", exit, Bone.SkelSpine3, new Vector3(0.09f, 0.1f, 0));
                        Function.Call(Hash.SET_PED_PROP_INDEX, Game.Player.Character, 0, 0, 1, true);
                    }
                }
                finally { Game.Player.WantedLevel = wanted; }
            }
        }

        private const BindingFlags Flags = BindingFlags.Public | BindingFlags.NonPublic |
            BindingFlags.Instance | BindingFlags.Static;
        private sealed class RestoreState
        {
            internal int Original;
            internal int Applied;
        }
        /// <summary>
        /// Keyed by script instance using the object's default equality; while an entry exists, Map
        /// offers the return instead of a new enter.
        /// </summary>
        private static readonly Dictionary<object, RestoreState> Restore =
            new Dictionary<object, RestoreState>();
        internal static IOperations Operations = new NativeOperations();
        private static object Read(object owner, string name)
        {
            FieldInfo field = owner.GetType().GetField(name, Flags);
            if (field == null) throw new InvalidOperationException("LEGACY_SCHEMA");
            return field.GetValue(owner);
        }
        /// <summary>
        /// The item id must have at least five characters; for example "abcdeFoo" with hash 42
        /// gives "watchmodel:Foo:42".
        /// </summary>
        private static string Id(LegacyMenuSchema.ItemContext item, int hash)
        {
            return "watchmodel:" + item.Id.Substring(5) + ":" + hash;
        }
        internal static bool Recognizes(string id)
        {
            return id != null && id.StartsWith("watchmodel:", StringComparison.Ordinal);
        }
        internal static void VerifyCurrentHash(int expected)
        {
            if (Operations.CurrentHash() != expected)
                throw new InvalidOperationException("MODEL_STATE_UNKNOWN");
        }
        private static List<Dictionary<string, object>> Disabled(LegacyMenuSchema.ItemContext item)
        {
            return new List<Dictionary<string, object>> { new Dictionary<string, object> {
                { "id", Id(item, 0) }, { "label", item.Label }, { "path", item.Path },
                { "kind", "action" }, { "enabled", false }, { "readOnly", true },
                { "valueKnown", false }, { "reason", "MODEL_STATE_UNKNOWN" } } };
        }
        /// <summary>
        /// Null means the item is not handled here, which is different from a list holding a
        /// disabled row.
        /// </summary>
        internal static List<Dictionary<string, object>> Map(object script, string mod,
            LegacyMenuSchema schema, LegacyMenuSchema.ItemContext item)
        {
            if (mod != "nib_watchdogs_hacks" || item.Key != LegacyMappedOptions.Constant(script, "់ᙈ")) return null;
            string model = Read(script, "ᠪᙋ") as string;
            int current = Operations.CurrentHash();
            int target;
            // Example: with Original 100 and Applied 200, a current hash of 200 gives a return row
            // targeting 100; any current hash other than 100 or 200 disables the row.
            if (Restore.TryGetValue(script, out RestoreState restoreState))
            {
                if (current != restoreState.Applied && current != restoreState.Original) return Disabled(item);
                target = restoreState.Original;
            }
            else
            {
                // The model name must be non-blank, at most 160 characters, free of control
                // characters, and must hash to a model other than the current one.
                if (string.IsNullOrWhiteSpace(model) || model.Length > 160) return Disabled(item);
                foreach (char ch in model) if (char.IsControl(ch)) return Disabled(item);
                target = Operations.ModelHash(model);
                if (current == target) return Disabled(item);
            }
            Dictionary<string, object> action = new Dictionary<string, object> {
                { "id", Id(item, target) }, { "label", item.Label }, { "path", item.Path },
                { "kind", "action" }, { "enabled", true }, { "readOnly", false },
                { "valueKnown", false }, { "applyMode", "live" }, { "requiresPowersOff", true } };
            // An enter row carries the name and a return row carries the hash; Invoke tells them
            // apart by which key is present.
            if (restoreState == null) action.Add("playerModel", model);
            else action.Add("playerModelHash", target);
            return new List<Dictionary<string, object>> { action };
        }
        internal static void Invoke(object script, string mod, LegacyMenuSchema schema, string id, object value)
        {
            if (value != null) throw new InvalidOperationException("OPTION_VALUE_INVALID");
            Dictionary<string, object> selected = null;
            // Map is run again over every item, so the row is rebuilt from the current state; only
            // an enabled row with exactly this id counts, and a second match throws.
            schema.InspectDetailed(script, delegate(LegacyMenuSchema.ItemContext item)
            {
                List<Dictionary<string, object>> rows = Map(script, mod, schema, item);
                if (rows != null && Equals(rows[0]["enabled"], true) && (string)rows[0]["id"] == id)
                {
                    if (selected != null) throw new InvalidOperationException("LEGACY_SCHEMA");
                    selected = rows[0];
                }
                return rows;
            });
            if (selected == null) throw new InvalidOperationException("MENU_CONTROL_UNAVAILABLE");
            bool enter = selected.ContainsKey("playerModel");
            // Captured before hashing and validating and checked again afterwards, so a model
            // change in between stops the call before Swap.
            int expectedCurrent = Operations.CurrentHash();
            int hash = enter ? Operations.ModelHash((string)selected["playerModel"]) : (int)selected["playerModelHash"];
            Operations.Validate(hash);
            if (Operations.CurrentHash() != expectedCurrent) throw new InvalidOperationException("MODEL_STATE_UNKNOWN");
            try
            {
                Operations.Swap(script, hash, enter, expectedCurrent);
                if (Operations.CurrentHash() != hash) throw new InvalidOperationException("RESULT_UNVERIFIED");
            }
            catch
            {
                // A failed enter that still left the new model on the player is recorded, so Map
                // will offer the way back.
                if (enter && Operations.CurrentHash() == hash)
                    Restore[script] = new RestoreState { Original = expectedCurrent, Applied = hash };
                throw;
            }
            // A finished return forgets the entry, and Map falls back to the model name; a failed
            // return keeps it.
            if (enter) Restore[script] = new RestoreState { Original = expectedCurrent, Applied = hash };
            else Restore.Remove(script);
        }
    }
}
