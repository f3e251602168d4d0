// The game's part, played with the ScriptHookVDotNet stand-in: the player 1 m behind a vehicle's trunk,
// the real TrunkWeaponStorage script in the current folder, and frames and keys typed on standard input.
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using GTA;
using GTA.Math;

namespace Example
{
    internal static class Program
    {
        // The frames that run on after each command: longer than the script's 150 ms input delay
        private const int FRAMES_MS = 250;

        private static int Main(string[] args)
        {
            VehicleHash model = VehicleHash.Sultan;
            int modelIndex = Array.IndexOf(args, "--model");
            if (modelIndex >= 0 && modelIndex + 1 < args.Length)
            {
                model = Parse<VehicleHash>(args[modelIndex + 1]);
                args = args.Where((arg, i) => i != modelIndex && i != modelIndex + 1).ToArray();
            }

            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- PLATE [NAME[:AMMO[:TINT[:COMPONENT...]]]...] [--model VEHICLE]");
                return 2;
            }

            Host.NewWorld();
            Vehicle vehicle = World.CreateVehicle(new Model(model), new Vector3(0f, 0f, 0f));
            vehicle.Mods.LicensePlate = args[0];

            // The player stands 1 m from the vehicle's rear, facing it
            Ped player = Game.Player.Character;
            vehicle.Model.GetDimensions(out Vector3 minimum, out Vector3 maximum);
            player.Position = vehicle.Position + vehicle.ForwardVector * (minimum.Y - 1f);
            player.Heading = vehicle.Heading;

            // The last weapon named is in the player's hands
            for (int i = 1; i < args.Length; i++)
            {
                string[] parts = args[i].Split(':');
                int ammo = parts.Length > 1 ? int.Parse(parts[1]) : 0;
                Weapon weapon = player.Weapons.Give(Parse<WeaponHash>(parts[0]), ammo, i == args.Length - 1, true);
                if (parts.Length > 2)
                    weapon.Tint = Parse<WeaponTint>(parts[2]);
                foreach (string component in parts.Skip(3))
                    weapon.Components[Parse<WeaponComponentHash>(component)].Active = true;
            }

            new TrunkWeaponStorage.TrunkWeaponStorage();
            Host.Run(FRAMES_MS);
            Show();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                    continue;

                Console.WriteLine("> " + line.Trim());
                try
                {
                    if (words[0] == "pad")
                        Host.Press(Parse<GTA.Control>(words[1]));
                    else if (words[0] == "select")
                        player.Weapons.Select(player.Weapons[Parse<WeaponHash>(words[1])]);
                    else if (words[0] == "walk")
                        player.Position += player.ForwardVector * float.Parse(words[1], CultureInfo.InvariantCulture);
                    else
                        Host.Hold(Parse<Keys>(words[0]));
                }
                catch (Exception ex) when (ex is ArgumentException || ex is FormatException || ex is IndexOutOfRangeException)
                {
                    Console.WriteLine("  ? not understood: pass a key name, pad NAME, select NAME or walk METRES");
                    continue;
                }

                Host.Run(FRAMES_MS);
                Show();
            }

            Console.WriteLine("Weapons held:");
            foreach (Weapon weapon in player.Weapons)
            {
                string components = string.Join(", ", weapon.Components.Where(c => c.Active).Select(c => c.ComponentHash));
                string hands = weapon == player.Weapons.Current ? " (in hands)" : "";
                Console.WriteLine($"  {weapon.Hash}{hands}: ammo {weapon.Ammo}, tint {weapon.Tint}, components [{components}]");
            }
            return 0;
        }

        private static T Parse<T>(string name)
        {
            return (T)Enum.Parse(typeof(T), name, true);
        }

        // The lines drawn on the last frame, and the notifications posted since the last command
        private static void Show()
        {
            foreach (string text in Host.DrawnLines)
                Console.WriteLine("  | " + Plain(text));
            foreach (string message in Host.Notifications)
                Console.WriteLine("  * " + Plain(message));
            Host.Notifications.Clear();
        }

        // The game shows ~r~, ~g~ and the like as colours
        private static string Plain(string text)
        {
            return Regex.Replace(text, "~[a-z]~", "");
        }
    }
}
