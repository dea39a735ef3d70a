// Stand-in for ScriptHookVDotNet's entity classes (Entity, Ped, Vehicle, Prop), Model, Bone,
// Player, Game and World: only the members TorlaTro calls, each backed by the stand-in world.
using GTA.Math;
using SHVDN;

namespace GTA
{
    public enum Bone
    {
        SkelHead = 31086,
        SkelSpine3 = 24818,
    }

    public enum LeaveVehicleFlags
    {
        None = 0,
    }

    public struct Model
    {
        public Model(int hash)
        {
            Hash = hash;
        }

        // The game's joaat hash of the lower-case name.
        public Model(string name)
        {
            Hash = GameWorld.Joaat(name);
        }

        public int Hash { get; }

        public bool IsValid => GameWorld.ModelKind(Hash) != null;

        public bool IsInCdImage => GameWorld.ModelKind(Hash) != null;

        public bool IsPed => GameWorld.ModelKind(Hash) == "ped";

        public bool IsVehicle => GameWorld.ModelKind(Hash) == "vehicle";

        public bool IsLoaded => GameWorld.IsModelLoaded(Hash);

        public void Request()
        {
            GameWorld.RequestModel(Hash);
        }
    }

    public abstract class Entity
    {
        protected Entity(int handle)
        {
            Handle = handle;
        }

        public int Handle { get; }

        internal GameWorld.EntityState State => GameWorld.Get(Handle);

        public Model Model => new Model(State.Model);

        public int Health => State.Health;

        public bool IsDead => State.Health <= 0;

        public bool IsInvincible
        {
            get => State.Invincible;
            set => State.Invincible = value;
        }

        public Vector3 Position
        {
            get => State.Position;
            set => State.Position = value;
        }

        public Vector3 PositionNoOffset
        {
            set => State.Position = value;
        }

        public Vector3 Velocity
        {
            get => State.Velocity;
            set => State.Velocity = value;
        }

        public float Heading => State.Heading;

        public bool IsVisible
        {
            get => State.Visible;
            set => State.Visible = value;
        }

        public bool IsBulletProof
        {
            get => State.BulletProof;
            set => State.BulletProof = value;
        }

        public bool IsFireProof
        {
            get => State.FireProof;
            set => State.FireProof = value;
        }

        public bool IsExplosionProof
        {
            get => State.ExplosionProof;
            set => State.ExplosionProof = value;
        }

        public bool IsCollisionProof
        {
            get => State.CollisionProof;
            set => State.CollisionProof = value;
        }

        public bool IsMeleeProof
        {
            get => State.MeleeProof;
            set => State.MeleeProof = value;
        }

        public Vector3 ForwardVector
        {
            get
            {
                // The forward vector comes from the heading alone here, so Z is always 0, unlike
                // the game's forward vector, which also follows the entity's pitch.
                double radians = State.Heading * System.Math.PI / 180.0;
                return new Vector3((float)-System.Math.Sin(radians), (float)System.Math.Cos(radians), 0f);
            }
        }

        public bool Exists() => GameWorld.Exists(Handle);

        public void Delete()
        {
            GameWorld.Delete(Handle);
        }

        // The stand-in world keeps no attachments.
        public void Detach()
        {
        }

        public override bool Equals(object obj) => obj is Entity && ((Entity)obj).Handle == Handle;

        public override int GetHashCode() => Handle;
    }

    public sealed class Ped : Entity
    {
        public Ped(int handle) : base(handle)
        {
        }

        public int Armor => State.Armor;

        public bool CanRagdoll
        {
            get => State.CanRagdoll;
            set => State.CanRagdoll = value;
        }

        public Vehicle CurrentVehicle => State.Vehicle != 0 && GameWorld.Exists(State.Vehicle) ? new Vehicle(State.Vehicle) : null;

        public TaskInvoker Task => new TaskInvoker(this);

        public bool IsInVehicle() => CurrentVehicle != null;

        public bool IsSittingInVehicle(Vehicle vehicle) => vehicle != null && State.Vehicle == vehicle.Handle;

        // The stand-in world has no skeleton: a bone's index is its tag.
        public int GetBoneIndex(Bone bone) => (int)bone;
    }

    public sealed class Vehicle : Entity
    {
        public Vehicle(int handle) : base(handle)
        {
        }

        public float EngineHealth
        {
            get => State.EngineHealth;
            set => State.EngineHealth = value;
        }

        public float BodyHealth
        {
            get => State.BodyHealth;
            set => State.BodyHealth = value;
        }

        public bool CanTiresBurst
        {
            get => State.CanTiresBurst;
            set => State.CanTiresBurst = value;
        }

        public bool IsDriveable => State.EngineHealth > 0f;

        public void Repair()
        {
            State.EngineHealth = 1000f;
            State.BodyHealth = 1000f;
        }
    }

    public sealed class Prop : Entity
    {
        public Prop(int handle) : base(handle)
        {
        }
    }

    public sealed class TaskInvoker
    {
        private readonly Ped _ped;

        internal TaskInvoker(Ped ped)
        {
            _ped = ped;
        }

        public void LeaveVehicle(LeaveVehicleFlags flags)
        {
            // In this stub the ped is out of the vehicle at once and the flags are ignored, unlike
            // the game, where leaving a vehicle is a task that plays out over time.
            _ped.State.Vehicle = 0;
        }

        public void ClearAllImmediately()
        {
            _ped.State.Vehicle = 0;
        }
    }

    public sealed class Player
    {
        public int Handle => GameWorld.PlayerIndex;

        public Ped Character => new Ped(GameWorld.PlayerPed);

        /// <summary>
        /// Money and WantedLevel are plain stored values in this stub that touch nothing in the
        /// world, unlike ScriptHookVDotNet, where they read and write the player's game state.
        /// </summary>
        public int Money { get; set; }

        public int WantedLevel { get; set; }
    }

    public static class Game
    {
        public static Player Player { get; } = new Player();
    }

    public static class World
    {
        // The stand-in world's ground is flat at height zero.
        public static float GetGroundHeight(Vector3 position) => 0f;

        public static Prop CreateProp(Model model, Vector3 position, bool dynamic, bool placeOnGround)
        {
            if (GameWorld.ModelKind(model.Hash) == null) return null;
            if (placeOnGround) position.Z = GetGroundHeight(position);
            return new Prop(GameWorld.Spawn(model.Hash, position, 0f));
        }
    }
}
