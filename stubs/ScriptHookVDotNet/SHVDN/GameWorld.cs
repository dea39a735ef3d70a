// Stand-in for the game world of GTA V, which these machines lack: the player ped and the
// entities made through natives or GTA.World, with the state the project reads back, the
// known models of models.txt, and the natives TorlaTro calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using GTA.Math;
using GTA.Native;

namespace SHVDN
{
    public static class GameWorld
    {
        public sealed class EntityState
        {
            public int Model;
            public int Health = 200;
            public int MaxHealth = 200;
            public int Armor;
            public Vector3 Position;
            public Vector3 Velocity;
            public float Heading;
            public bool Visible = true;
            public bool Invincible;
            public bool CanRagdoll = true;
            public int Vehicle;
            public int PedType;
            public float EngineHealth = 1000f;
            public float BodyHealth = 1000f;
            public bool CanTiresBurst = true;
            public bool BulletProof;
            public bool FireProof;
            public bool ExplosionProof;
            public bool CollisionProof;
            public bool MeleeProof;
        }

        private sealed class ModelInfo
        {
            public string Kind;
            public int PedType;
            public int[] Drawables;
        }

        private static readonly Dictionary<int, ModelInfo> Models = LoadModels();
        private static readonly Dictionary<int, EntityState> Entities = new Dictionary<int, EntityState>();
        private static readonly HashSet<int> Loaded = new HashSet<int>();
        /// <summary>
        /// Each native reads only the arguments its lambda indexes, so DISABLE_ALL_CONTROL_ACTIONS
        /// ignores its control-group argument and disables every control at once.
        /// </summary>
        private static readonly Dictionary<Hash, Func<InputArgument[], object>> Natives = new Dictionary<Hash, Func<InputArgument[], object>>
        {
            { Hash.DOES_ENTITY_EXIST, a => Exists(Int(a, 0)) },
            { Hash.IS_ENTITY_DEAD, a => Get(Int(a, 0)).Health <= 0 },
            { Hash.IS_ENTITY_VISIBLE, a => Get(Int(a, 0)).Visible },
            { Hash.SET_ENTITY_VISIBLE, a => Get(Int(a, 0)).Visible = Bool(a, 1) },
            { Hash.SET_ENTITY_HEALTH, a => Get(Int(a, 0)).Health = Int(a, 1) },
            { Hash.SET_ENTITY_MAX_HEALTH, a => Get(Int(a, 0)).MaxHealth = Int(a, 1) },
            { Hash.SET_ENTITY_INVINCIBLE, a => Get(Int(a, 0)).Invincible = Bool(a, 1) },
            { Hash.SET_PED_ARMOUR, a => Get(Int(a, 0)).Armor = Int(a, 1) },
            { Hash.SET_PED_CAN_RAGDOLL, a => Get(Int(a, 0)).CanRagdoll = Bool(a, 1) },
            { Hash.CLEAR_PED_TASKS_IMMEDIATELY, a => Get(Int(a, 0)).Vehicle = 0 },
            { Hash.IS_PED_A_PLAYER, a => Exists(Int(a, 0)) && Int(a, 0) == PlayerPed },
            { Hash.GET_PED_TYPE, a => Get(Int(a, 0)).PedType },
            { Hash.GET_NUMBER_OF_PED_DRAWABLE_VARIATIONS, a => Drawables(Int(a, 0), Int(a, 1)) },
            { Hash.GET_HASH_KEY, a => Joaat((string)a[0].Value) },
            { Hash.IS_MODEL_IN_CDIMAGE, a => ModelKind(Int(a, 0)) != null },
            { Hash.IS_MODEL_VALID, a => ModelKind(Int(a, 0)) != null },
            { Hash.IS_MODEL_A_PED, a => ModelKind(Int(a, 0)) == "ped" },
            { Hash.IS_MODEL_A_VEHICLE, a => ModelKind(Int(a, 0)) == "vehicle" },
            { Hash.REQUEST_MODEL, a => RequestModel(Int(a, 0)) },
            { Hash.HAS_MODEL_LOADED, a => IsModelLoaded(Int(a, 0)) },
            { Hash.SET_MODEL_AS_NO_LONGER_NEEDED, a => Loaded.Remove(Int(a, 0)) },
            { Hash.CREATE_PED, a => IsModelLoaded(Int(a, 1)) && ModelKind(Int(a, 1)) == "ped" ? Spawn(Int(a, 1), new Vector3(Float(a, 2), Float(a, 3), Float(a, 4)), Float(a, 5), Int(a, 0)) : 0 },
            { Hash.DELETE_PED, a => Entities.Remove(Int(a, 0)) },
            { Hash.SET_PLAYER_MODEL, a => SetPlayerModel(Int(a, 0), Int(a, 1)) },
            { Hash.DISABLE_ALL_CONTROL_ACTIONS, a => ControlsDisabled = true },
            { Hash.GET_PLAYER_GROUP, a => Int(a, 0) == PlayerIndex ? 1 : 0 },
            // The stand-in world keeps no clothing, weapons, combat or group behaviour.
            { Hash.SET_PED_DEFAULT_COMPONENT_VARIATION, a => Get(Int(a, 0)) },
            { Hash.SET_PED_PROP_INDEX, a => Get(Int(a, 0)) },
            { Hash.GIVE_WEAPON_TO_PED, a => Get(Int(a, 0)) },
            { Hash.SET_PED_COMBAT_ABILITY, a => Get(Int(a, 0)) },
            { Hash.SET_PED_COMBAT_ATTRIBUTES, a => Get(Int(a, 0)) },
            { Hash.SET_PED_AS_GROUP_MEMBER, a => Get(Int(a, 0)) },
            { Hash.TASK_COMBAT_PED, a => Get(Int(a, 1)) },
        };

        private static int _nextHandle;

        static GameWorld()
        {
            Reset();
        }

        public const int PlayerIndex = 0;

        public static int PlayerPed { get; private set; }

        public static bool ControlsDisabled { get; private set; }

        public static string Subtitle { get; private set; }

        public static event Action<string> SubtitleShown;

        // A new world: only the player ped, as player_zero, standing at the origin.
        public static void Reset()
        {
            lock (Entities)
            {
                Entities.Clear();
                Loaded.Clear();
                _nextHandle = 0x100;
                int model = Joaat("player_zero");
                PlayerPed = Spawn(model, Vector3.Zero, 0f, Models[model].PedType);
                ControlsDisabled = false;
                Subtitle = null;
            }
        }

        // Disabled controls last one frame.
        public static void NewFrame()
        {
            ControlsDisabled = false;
        }

        public static void ShowSubtitle(string message, int duration)
        {
            // The duration is ignored in this stub: the subtitle stays in Subtitle until the next
            // call or Reset, whereas the game removes it after the given milliseconds.
            Subtitle = message;
            SubtitleShown?.Invoke(message);
        }

        public static int Joaat(string name)
        {
            uint hash = 0;
            foreach (byte b in Encoding.UTF8.GetBytes(name.ToLowerInvariant()))
            {
                hash += b;
                hash += hash << 10;
                hash ^= hash >> 6;
            }
            hash += hash << 3;
            hash ^= hash >> 11;
            hash += hash << 15;
            return unchecked((int)hash);
        }

        public static string ModelKind(int hash)
        {
            ModelInfo info;
            return Models.TryGetValue(hash, out info) ? info.Kind : null;
        }

        public static bool RequestModel(int hash)
        {
            // A request marks a known model loaded at once, so HAS_MODEL_LOADED is true straight
            // after REQUEST_MODEL, unlike the game, which streams the model in over later frames.
            lock (Entities) return ModelKind(hash) != null && Loaded.Add(hash);
        }

        public static bool IsModelLoaded(int hash)
        {
            lock (Entities) return Loaded.Contains(hash);
        }

        public static int Spawn(int model, Vector3 position, float heading, int pedType = 0)
        {
            lock (Entities)
            {
                int handle = ++_nextHandle;
                Entities[handle] = new EntityState { Model = model, Position = position, Heading = heading, PedType = pedType };
                return handle;
            }
        }

        public static bool Exists(int handle)
        {
            lock (Entities) return Entities.ContainsKey(handle);
        }

        public static EntityState Get(int handle)
        {
            lock (Entities)
            {
                EntityState state;
                if (!Entities.TryGetValue(handle, out state)) throw new InvalidOperationException("entity " + handle + " does not exist");
                return state;
            }
        }

        public static void Delete(int handle)
        {
            lock (Entities) Entities.Remove(handle);
        }

        public static object Native(Hash hash, InputArgument[] arguments)
        {
            Func<InputArgument[], object> native;
            if (!Natives.TryGetValue(hash, out native))
                throw new InvalidOperationException("native 0x" + ((ulong)hash).ToString("X16") + " is not in the stand-in world");
            lock (Entities) return native(arguments ?? new InputArgument[0]);
        }

        private static bool SetPlayerModel(int player, int model)
        {
            if (player != PlayerIndex || ModelKind(model) != "ped" || !IsModelLoaded(model)) return false;
            EntityState state = Get(PlayerPed);
            // The player ped keeps its handle and all its other state here, unlike the game, where
            // a new player model gives the player a new ped, so handles held from before no longer
            // point at the player.
            state.Model = model;
            state.PedType = Models[model].PedType;
            return true;
        }

        private static int Drawables(int ped, int component)
        {
            ModelInfo info;
            if (!Exists(ped) || !Models.TryGetValue(Get(ped).Model, out info) || component < 0 || component >= info.Drawables.Length) return 0;
            return info.Drawables[component];
        }

        private static int Int(InputArgument[] a, int i)
        {
            return Convert.ToInt32(a[i].Value);
        }

        private static float Float(InputArgument[] a, int i)
        {
            return Convert.ToSingle(a[i].Value);
        }

        private static bool Bool(InputArgument[] a, int i)
        {
            return Convert.ToBoolean(a[i].Value);
        }

        // models.txt: one model a line, "name kind [ped_type drawables of components 0-11]".
        private static Dictionary<int, ModelInfo> LoadModels()
        {
            var models = new Dictionary<int, ModelInfo>();
            using (Stream stream = typeof(GameWorld).Assembly.GetManifestResourceStream("models.txt"))
            using (var reader = new StreamReader(stream))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string[] parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length < 2 || parts[0].StartsWith("#")) continue;
                    var info = new ModelInfo { Kind = parts[1], Drawables = new int[0] };
                    if (parts.Length > 2) info.PedType = int.Parse(parts[2]);
                    if (parts.Length > 3) info.Drawables = Array.ConvertAll(parts[3].Split(','), int.Parse);
                    models[Joaat(parts[0])] = info;
                }
            }
            return models;
        }
    }
}
