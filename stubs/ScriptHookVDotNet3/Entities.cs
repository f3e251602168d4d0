// Stand-in for ScriptHookVDotNet's v3 API and the game behind it: not the real ScriptHookVDotNet3.dll.
// The world's entities keep their state here; an entity exists while it is in the current world.
using System.Collections.Generic;
using System.Linq;
using GTA.Math;

namespace GTA
{
    public static class World
    {
        internal static readonly List<Entity> entities = new List<Entity>();

        public static Vehicle CreateVehicle(Model model, Vector3 position, float heading = 0f)
        {
            return new Vehicle(model) { Position = position, Heading = heading };
        }

        public static Vehicle[] GetNearbyVehicles(Vector3 position, float radius, params Model[] models)
        {
            return entities.OfType<Vehicle>()
                .Where(v => Vector3.Distance(v.Position, position) <= radius && (models.Length == 0 || models.Contains(v.Model)))
                .ToArray();
        }
    }

    public abstract class Entity
    {
        private static int nextHandle = 1;

        internal Entity(Model model)
        {
            Handle = nextHandle++;
            Model = model;
            World.entities.Add(this);
        }

        public int Handle { get; }

        public Model Model { get; }

        public Vector3 Position { get; set; }

        // Degrees, counter-clockwise from north (+Y)
        public float Heading { get; set; }

        public bool IsVisible { get; set; } = true;

        public Vector3 ForwardVector
        {
            get
            {
                double radians = Heading * System.Math.PI / 180.0;
                return new Vector3((float)-System.Math.Sin(radians), (float)System.Math.Cos(radians), 0f);
            }
        }

        public bool Exists()
        {
            return World.entities.Contains(this);
        }
    }

    public sealed class Ped : Entity
    {
        internal Ped() : base(default(Model))
        {
            Weapons = new WeaponCollection();
            Task = new TaskInvoker();
        }

        public WeaponCollection Weapons { get; }

        public TaskInvoker Task { get; }

        // The stand-in's peds are always on foot
        public Vehicle CurrentVehicle
        {
            get { return null; }
        }
    }

    public sealed class TaskInvoker
    {
        // The stand-in's peds run no tasks, so there is nothing to clear
        public void ClearAll()
        {
        }
    }

    public sealed class Player
    {
        internal Player(Ped character)
        {
            Character = character;
        }

        public Ped Character { get; }

        // The stand-in's player does not die: it lives while its character is in the world
        public bool IsAlive
        {
            get { return Character.Exists(); }
        }
    }

    public struct Model
    {
        // Length along the forward axis, width and height of the models the stand-in knows
        private static readonly Dictionary<VehicleHash, Vector3> sizes = new Dictionary<VehicleHash, Vector3>
        {
            { VehicleHash.Sultan, new Vector3(1.9f, 4.7f, 1.4f) },
            { VehicleHash.Camper, new Vector3(2.6f, 7.0f, 3.2f) },
            { VehicleHash.Journey, new Vector3(2.6f, 7.8f, 3.3f) },
            { VehicleHash.Journey2, new Vector3(2.6f, 7.8f, 3.3f) }
        };

        public Model(VehicleHash hash)
        {
            Hash = (int)hash;
        }

        public int Hash { get; }

        // Of these models only the car has a boot; the RVs open at their rear
        internal bool HasBoot
        {
            get { return (VehicleHash)Hash == VehicleHash.Sultan; }
        }

        public void GetDimensions(out Vector3 minimum, out Vector3 maximum)
        {
            Vector3 size = sizes[(VehicleHash)Hash];
            minimum = size * -0.5f;
            maximum = size * 0.5f;
        }

        public override string ToString()
        {
            return ((VehicleHash)Hash).ToString();
        }
    }

    public sealed class Vehicle : Entity
    {
        internal Vehicle(Model model) : base(model)
        {
            Bones = new VehicleBoneCollection(this);
            Doors = new VehicleDoorCollection();
            Mods = new VehicleModCollection();
        }

        public VehicleBoneCollection Bones { get; }

        public VehicleDoorCollection Doors { get; }

        public VehicleModCollection Mods { get; }
    }

    public sealed class VehicleBoneCollection
    {
        private readonly Vehicle vehicle;

        internal VehicleBoneCollection(Vehicle vehicle)
        {
            this.vehicle = vehicle;
        }

        // Of a vehicle's bones the stand-in has only the boot
        public VehicleBone this[string boneName]
        {
            get { return Contains(boneName) ? new VehicleBone(vehicle) : null; }
        }

        public bool Contains(string boneName)
        {
            return boneName == "boot" && vehicle.Model.HasBoot;
        }
    }

    public sealed class VehicleBone
    {
        private readonly Vehicle vehicle;

        internal VehicleBone(Vehicle vehicle)
        {
            this.vehicle = vehicle;
        }

        // The boot stands at the vehicle's rear
        public Vector3 Position
        {
            get
            {
                vehicle.Model.GetDimensions(out Vector3 minimum, out Vector3 maximum);
                return vehicle.Position + vehicle.ForwardVector * minimum.Y;
            }
        }
    }

    public sealed class VehicleDoorCollection
    {
        private readonly Dictionary<VehicleDoorIndex, VehicleDoor> doors = new Dictionary<VehicleDoorIndex, VehicleDoor>();

        public VehicleDoor this[VehicleDoorIndex index]
        {
            get
            {
                if (!doors.TryGetValue(index, out VehicleDoor door))
                    doors[index] = door = new VehicleDoor();
                return door;
            }
        }
    }

    public sealed class VehicleDoor
    {
        public bool IsOpen { get; private set; }

        public void Open(bool loose = false, bool instantly = false)
        {
            IsOpen = true;
        }

        public void Close(bool instantly = false)
        {
            IsOpen = false;
        }
    }

    public sealed class VehicleModCollection
    {
        public string LicensePlate { get; set; } = "";
    }
}
