/*
 * Stand-in for ScriptHookVDotNet's entity, model and blip types and the game behind them, not the
 * real library: only the members the script calls, kept in the small in-memory world of World.cs.
 * Heading and rotation are one value, seats run from -1 (driver) up, and a model is in the game
 * only when its name is in Model.Known: the names the script's tables and code use, plus the
 * player's ped and car that the host adds.
 */
using GTA.Math;
using System;
using System.Collections.Generic;
using System.Text;

namespace GTA
{
    public enum BlipColor { Red, Green, Blue, Yellow, Purple, Orange, Pink }

    public enum BlipSprite { Standard, RaceFinish, Flag }

    public enum MarkerType { VerticalCylinder }

    public struct Model
    {
        /// <summary>
        /// Model names the game holds, by hash, with 'p' for a ped, 'v' for a vehicle, 'o' for a prop.
        /// </summary>
        public static readonly Dictionary<int, (string Name, char Kind)> Known = new Dictionary<int, (string Name, char Kind)>();

        static Model()
        {
            foreach (string ped in new[] { "a_m_y_hipster_01", "a_f_y_hippie_01", "a_m_y_vinewood_01", "a_f_y_vinewood_02",
                "a_m_y_runner_01", "a_f_y_runner_01", "a_m_m_hillbilly_01", "a_f_y_tourist_01", "a_m_y_beach_01",
                "a_c_deer", "a_c_boar", "a_c_mtlion", "a_c_coyote", "a_m_y_motox_01", "s_m_m_pilot_01" })
                Add(ped, 'p');
            Add("frogger", 'v');
            Add("prop_offroad_tyres02", 'o');
            Add("prop_air_lights_04a", 'o');
        }

        public static void Add(string name, char kind) => Known[new Model(name).Hash] = (name, kind);

        public Model(int hash)
        {
            Hash = hash;
        }

        /// <summary>
        /// The game's name hash: Jenkins one-at-a-time over the lower-case name.
        /// </summary>
        public Model(string name)
        {
            uint h = 0;
            foreach (byte b in Encoding.ASCII.GetBytes(name.ToLowerInvariant()))
            {
                h += b;
                h += h << 10;
                h ^= h >> 6;
            }
            h += h << 3;
            h ^= h >> 11;
            h += h << 15;
            Hash = unchecked((int)h);
        }

        public int Hash { get; }

        public string Name => Known.TryGetValue(Hash, out var entry) ? entry.Name : Hash.ToString();

        private char Kind => Known.TryGetValue(Hash, out var entry) ? entry.Kind : ' ';

        public bool IsInCdImage => Kind != ' ';
        public bool IsValid => IsInCdImage;
        public bool IsPed => Kind == 'p';
        public bool IsVehicle => Kind == 'v';
        public bool IsLoaded => World.LoadedModels.Contains(Hash);

        public bool Request(int timeout)
        {
            if (IsInCdImage)
                World.LoadedModels.Add(Hash);
            return IsLoaded;
        }

        public void MarkAsNoLongerNeeded() => World.LoadedModels.Remove(Hash);
    }

    public abstract class Entity
    {
        internal Entity(Model model, Vector3 position, float heading)
        {
            Handle = ++World.LastHandle;
            Model = model;
            Position = position;
            Heading = heading;
            World.Entities.Add(Handle, this);
        }

        public int Handle { get; }
        public Model Model { get; }

        public virtual Vector3 Position { get; set; }

        /// <summary>
        /// Pitch, roll and yaw in degrees; the yaw is the heading.
        /// </summary>
        public Vector3 Rotation { get; set; }

        public float Heading
        {
            get => (Rotation.Z % 360f + 360f) % 360f;
            set => Rotation = new Vector3(Rotation.X, Rotation.Y, value);
        }

        /// <summary>
        /// Heading 0 faces +Y and grows toward -X.
        /// </summary>
        public Vector3 ForwardVector
        {
            get
            {
                double rad = Heading * System.Math.PI / 180.0;
                return new Vector3((float)-System.Math.Sin(rad), (float)System.Math.Cos(rad), 0f);
            }
        }

        public Vector3 Velocity { get; set; }
        public Vector3 RotationVelocity { get; set; }
        public bool IsPersistent { get; set; }
        public bool IsPositionFrozen { get; set; }
        public bool IsCollisionEnabled { get; set; } = true;
        public bool IsInvincible { get; set; }
        public bool IsDead => false;

        /// <summary>
        /// Stand-in only: the opacity set through SET_ENTITY_ALPHA, 255 for solid.
        /// </summary>
        public int Alpha { get; internal set; } = 255;

        public bool Exists() => World.Entities.ContainsKey(Handle);

        public virtual void Delete() => World.Entities.Remove(Handle);

        public override bool Equals(object obj) => obj is Entity other && other.Handle == Handle;

        public override int GetHashCode() => Handle;

        public static bool operator ==(Entity left, Entity right) => left is null ? right is null : left.Equals(right);

        public static bool operator !=(Entity left, Entity right) => !(left == right);
    }

    public sealed class Ped : Entity
    {
        internal Ped(Model model, Vector3 position, float heading) : base(model, position, heading)
        {
        }

        /// <summary>
        /// The vehicle the ped sits in, or null on foot; Seat (stand-in only) is its seat there.
        /// </summary>
        public Vehicle CurrentVehicle { get; private set; }
        public int Seat { get; private set; }

        /// <summary>
        /// Stand-in only: the last TASK_ native given to the ped, with its arguments, or null.
        /// </summary>
        public string CurrentTask { get; internal set; }

        public bool IsRagdoll { get; internal set; }
        public bool IsPlayer => this == Game.Player.Character;
        public bool BlockPermanentEvents { get; set; }
        public bool CanBeTargetted { get; set; } = true;

        public bool IsInVehicle() => CurrentVehicle != null;

        public override Vector3 Position
        {
            get => CurrentVehicle != null ? CurrentVehicle.Position : base.Position;
            set => base.Position = value;
        }

        /// <summary>
        /// Puts the ped in a seat of veh, or on foot beside its vehicle when veh is null.
        /// </summary>
        internal void SetVehicle(Vehicle veh, int seat)
        {
            if (CurrentVehicle != null)
            {
                Vector3 forward = CurrentVehicle.ForwardVector;
                base.Position = CurrentVehicle.Position + new Vector3(-forward.Y, forward.X, 0f) * 2f;
                CurrentVehicle.Seats.Remove(Seat);
            }
            CurrentVehicle = veh;
            Seat = seat;
            if (veh != null)
                veh.Seats[seat] = this;
        }

        public override void Delete()
        {
            SetVehicle(null, 0);
            base.Delete();
        }
    }

    public sealed class Vehicle : Entity
    {
        internal readonly Dictionary<int, Ped> Seats = new Dictionary<int, Ped>();

        internal Vehicle(Model model, Vector3 position, float heading) : base(model, position, heading)
        {
        }

        public Ped Driver => Seats.TryGetValue(-1, out Ped driver) ? driver : null;

        /// <summary>
        /// The model name in capitals, or blank for a model the game has no name for.
        /// </summary>
        public string DisplayName => Model.IsInCdImage ? Model.Name.ToUpperInvariant() : "";

        public float Speed
        {
            get => Velocity.Length();
            set => Velocity = ForwardVector * value;
        }

        public bool IsHandbrakeForcedOn { get; set; }
        public bool IsEngineRunning { get; set; }
        public bool CanBeVisiblyDamaged { get; set; } = true;

        public override void Delete()
        {
            foreach (Ped ped in new List<Ped>(Seats.Values))
                ped.SetVehicle(null, 0);
            base.Delete();
        }
    }

    public sealed class Prop : Entity
    {
        internal Prop(Model model, Vector3 position) : base(model, position, 0f)
        {
        }
    }

    public sealed class Blip
    {
        internal Blip(Vector3 position)
        {
            Position = position;
        }

        public Vector3 Position { get; set; }
        public BlipSprite Sprite { get; set; }
        public string Name { get; set; }
        public BlipColor Color { get; set; }
        public float Scale { get; set; }
        public bool ShowRoute { get; set; }

        public bool Exists() => World.Blips.Contains(this);

        public void Delete()
        {
            if (World.Blips.Remove(this) && !Host.Unreported.Remove(this))
                Host.Report("blip removed", Name);
        }

        public override string ToString() => Name + " at " + Position + (ShowRoute ? " with route" : "");
    }

    public sealed class Player
    {
        public Ped Character { get; internal set; }
    }

    public static class Game
    {
        public static Player Player { get; } = new Player();
    }
}
