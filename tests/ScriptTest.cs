using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;
using Newtonsoft.Json;
using Xunit;

// The current folder and the stand-in world belong to the whole process
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TrunkWeaponStorage.Tests
{
    // Each test gets a fresh folder for the game's folder and a fresh world, and drives the real script
    // only as the game does: by frames, keys and controls
    public abstract class ScriptTest : IDisposable
    {
        protected const string Plate = "TWS123";
        protected const string TrunkPrompt = "Press to Access TWS:";
        protected const string FastFades = "FadeOutTime=0\r\nFadeInTime=0\r\n";

        private readonly string previousFolder = Environment.CurrentDirectory;
        /// <summary>
        /// A unique temp folder per test, so INIs and manifests never carry over between tests.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "tws-" + Guid.NewGuid().ToString("N"));
        protected Vehicle vehicle;

        protected ScriptTest()
        {
            Directory.CreateDirectory(folder);
            // The script uses relative scripts\ paths, so the current folder stands in for the
            // game folder.
            Environment.CurrentDirectory = folder;
            Host.NewWorld();
        }

        protected static Ped PlayerPed
        {
            get { return Game.Player.Character; }
        }

        protected bool TrunkOpen
        {
            get { return vehicle.Doors[VehicleDoorIndex.Trunk].IsOpen; }
        }

        // A vehicle at the world's centre with the player 1 m behind its rear, facing it
        protected void Park(VehicleHash model = VehicleHash.Sultan, string plate = Plate)
        {
            vehicle = World.CreateVehicle(new Model(model), new Vector3(0f, 0f, 0f));
            vehicle.Mods.LicensePlate = plate;
            vehicle.Model.GetDimensions(out Vector3 minimum, out Vector3 maximum);
            // minimum.Y is the rear's offset along the forward vector; with minimum.Y = -2.3, the
            // player stands at -3.3, 1 m behind.
            PlayerPed.Position = vehicle.ForwardVector * (minimum.Y - 1f);
            PlayerPed.Heading = 0f;
        }

        // The script as the game starts it, with this INI (none: the script writes its own)
        protected static void Start(string ini = FastFades)
        {
            if (ini != null)
                File.WriteAllText(@"scripts\TrunkWeaponStorage.ini", ini);
            // The Script constructor registers the script with the host, so no reference is kept
            // here.
            new TrunkWeaponStorage();
            // Up to 12 frames of 16 ms let the script's start-up run before the test acts.
            Host.Run(200);
        }

        // Each key held for a frame, then frames past the script's input delay
        protected static void Type(params Keys[] keys)
        {
            foreach (Keys key in keys)
            {
                Host.Hold(key);
                // 200 ms after each key keeps the next key from landing inside that delay.
                Host.Run(200);
            }
        }

        protected static void Pad(GTA.Control control)
        {
            Host.Press(control);
            Host.Run(200);
        }

        protected static void Walk(float metres)
        {
            // Along the player's own facing, so negative metres step backwards.
            PlayerPed.Position += PlayerPed.ForwardVector * metres;
            Host.Run(200);
        }

        protected static bool Drawn(string text)
        {
            return Host.DrawnLines.Any(line => line.Contains(text));
        }

        protected static bool Posted(string text)
        {
            return Host.Notifications.Any(message => message.Contains(text));
        }

        protected static string ManifestPath(string plate = Plate)
        {
            return Path.Combine(@"scripts\TWS", plate + ".json");
        }

        // The saved manifest, null where there is none
        protected static WeaponManifest Manifest(string plate = Plate)
        {
            string path = ManifestPath(plate);
            // Tests rely on null to check that the script deleted an emptied manifest.
            return File.Exists(path) ? JsonConvert.DeserializeObject<WeaponManifest>(File.ReadAllText(path)) : null;
        }

        protected static StoredWeapon Saved(WeaponHash hash, bool refill = false, string plate = Plate)
        {
            // Single throws on zero or several matches, so this also catches duplicate entries of
            // one hash and slot kind.
            return Manifest(plate).StoredWeapons.Single(w => w.WeaponHash == hash.ToString() && w.IsRefillSlot == refill);
        }

        protected static WeaponManifest Trunk(string plate, params StoredWeapon[] weapons)
        {
            return new WeaponManifest { PlateNumber = plate, StoredWeapons = weapons.ToList(), Loadouts = new List<WeaponLoadout>() };
        }

        protected static StoredWeapon Stored(WeaponHash hash, int ammo, bool refill = false)
        {
            // Seeded entries carry the game's own group for the weapon.
            uint group = Function.Call<uint>(Hash.GET_WEAPONTYPE_GROUP, (uint)hash);
            return new StoredWeapon { WeaponHash = hash.ToString(), Ammo = ammo, Components = new List<string>(), WeaponGroupHash = group, IsRefillSlot = refill };
        }

        protected static void Seed(WeaponManifest manifest)
        {
            Directory.CreateDirectory(@"scripts\TWS");
            File.WriteAllText(ManifestPath(manifest.PlateNumber), JsonConvert.SerializeObject(manifest));
        }

        public void Dispose()
        {
            // The new world drops this test's scripts before their folder is deleted.
            Host.NewWorld();
            Environment.CurrentDirectory = previousFolder;
            Directory.Delete(folder, true);
        }
    }
}
