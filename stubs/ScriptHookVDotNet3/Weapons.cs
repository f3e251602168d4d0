// Stand-in for ScriptHookVDotNet's v3 API and the game behind it: not the real ScriptHookVDotNet3.dll.
// A ped's weapons, and the game's data for the weapons the stand-in knows.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace GTA
{
    public sealed class WeaponCollection : IEnumerable<Weapon>
    {
        private readonly List<Weapon> weapons = new List<Weapon>();
        private readonly Weapon unarmed = new Weapon(WeaponHash.Unarmed);
        private Weapon current;

        internal WeaponCollection()
        {
            current = unarmed;
        }

        public Weapon Current
        {
            get { return current; }
        }

        // Every ped has its fists; any other weapon only once given
        public Weapon this[WeaponHash hash]
        {
            get { return hash == WeaponHash.Unarmed ? unarmed : weapons.Find(w => w.Hash == hash); }
        }

        public bool HasWeapon(WeaponHash hash)
        {
            return this[hash] != null;
        }

        // A weapon the ped already holds gets the ammo added
        public Weapon Give(WeaponHash hash, int ammoCount, bool equipNow, bool isAmmoLoaded)
        {
            Weapon weapon = this[hash];
            if (weapon == null)
            {
                weapon = new Weapon(hash);
                weapons.Add(weapon);
            }

            weapon.Ammo += ammoCount;
            if (equipNow)
                current = weapon;
            return weapon;
        }

        public bool Select(Weapon weapon)
        {
            if (weapon != unarmed && !weapons.Contains(weapon))
                return false;
            current = weapon;
            return true;
        }

        public void Remove(Weapon weapon)
        {
            weapons.Remove(weapon);
            if (current == weapon)
                current = unarmed;
        }

        public void RemoveAll()
        {
            weapons.Clear();
            current = unarmed;
        }

        public IEnumerator<Weapon> GetEnumerator()
        {
            return weapons.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public sealed class Weapon
    {
        /// <summary>
        /// This stub keeps a count per weapon; in the game, weapons that use the same ammo type
        /// share one count.
        /// </summary>
        private int ammo;

        internal Weapon(WeaponHash hash)
        {
            Hash = hash;
            Components = new WeaponComponentCollection(WeaponInfo.Of(hash).Components);
        }

        public WeaponHash Hash { get; }

        // The game keeps a weapon's ammo between none and its carry limit
        public int Ammo
        {
            get { return ammo; }
            set { ammo = System.Math.Max(0, System.Math.Min(value, WeaponInfo.Of(Hash).MaxAmmo)); }
        }

        public WeaponTint Tint { get; set; }

        public WeaponComponentCollection Components { get; }
    }

    public sealed class WeaponComponentCollection : IEnumerable<WeaponComponent>
    {
        private readonly List<WeaponComponent> components;

        internal WeaponComponentCollection(IEnumerable<WeaponComponentHash> hashes)
        {
            components = hashes.Select(hash => new WeaponComponent(hash)).ToList();
        }

        // Null for a component that the weapon cannot take
        public WeaponComponent this[WeaponComponentHash hash]
        {
            get { return components.Find(c => c.ComponentHash == hash); }
        }

        public IEnumerator<WeaponComponent> GetEnumerator()
        {
            return components.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public sealed class WeaponComponent
    {
        internal WeaponComponent(WeaponComponentHash hash)
        {
            ComponentHash = hash;
        }

        public WeaponComponentHash ComponentHash { get; }

        public bool Active { get; set; }
    }

    // The game's data of a weapon: its group, the ammo it takes, how much of it a ped carries, its components
    internal sealed class WeaponInfo
    {
        private const uint GROUP_UNARMED = 2685387236u;
        private const uint GROUP_MELEE = 3566412244u;
        private const uint GROUP_THROWN = 1548507267u;
        private const uint GROUP_PISTOL = 416676503u;
        private const uint GROUP_SHOTGUN = 860033945u;
        private const uint GROUP_MG = 1159398588u;
        private const uint GROUP_SMG = 3337201093u;
        private const uint GROUP_RIFLE = 970310034u;
        private const uint GROUP_SNIPER = 3082541095u;
        private const uint GROUP_HEAVY = 2725924767u;
        private const uint GROUP_STUNGUN = 690389602u;
        private const uint GROUP_PETROLCAN = 1595662460u;
        private const uint GROUP_PARACHUTE = 431593103u;

        private static readonly WeaponInfo unknown = new WeaponInfo(0, 0, 0);

        /// <summary>
        /// Only the pistol takes components in this stub, while in the game other listed firearms,
        /// the assault rifle among them, take clips and attachments as well.
        /// </summary>
        private static readonly Dictionary<WeaponHash, WeaponInfo> weapons = new Dictionary<WeaponHash, WeaponInfo>
        {
            { WeaponHash.Unarmed, new WeaponInfo(GROUP_UNARMED, 0, 0) },
            { WeaponHash.Knife, new WeaponInfo(GROUP_MELEE, 0, 0) },
            { WeaponHash.Pistol, new WeaponInfo(GROUP_PISTOL, 1950175060u, 250, WeaponComponentHash.PistolClip01,
                WeaponComponentHash.PistolClip02, WeaponComponentHash.AtPiFlsh, WeaponComponentHash.AtPiSupp02) },
            { WeaponHash.PumpShotgun, new WeaponInfo(GROUP_SHOTGUN, 2416459067u, 250) },
            { WeaponHash.MG, new WeaponInfo(GROUP_MG, 1788949567u, 500) },
            { WeaponHash.SMG, new WeaponInfo(GROUP_SMG, 1820140472u, 250) },
            { WeaponHash.AssaultRifle, new WeaponInfo(GROUP_RIFLE, 218444191u, 250) },
            { WeaponHash.SniperRifle, new WeaponInfo(GROUP_SNIPER, 1285032059u, 250) },
            { WeaponHash.RPG, new WeaponInfo(GROUP_HEAVY, 1742569970u, 20) },
            { WeaponHash.Grenade, new WeaponInfo(GROUP_THROWN, 1003688881u, 25) },
            { WeaponHash.StickyBomb, new WeaponInfo(GROUP_THROWN, 1411692055u, 25) },
            { WeaponHash.Molotov, new WeaponInfo(GROUP_THROWN, 1446246869u, 25) },
            { WeaponHash.Flare, new WeaponInfo(GROUP_THROWN, 1808594799u, 25) },
            { WeaponHash.BZGas, new WeaponInfo(GROUP_THROWN, 2608103076u, 25) },
            { WeaponHash.SmokeGrenade, new WeaponInfo(GROUP_THROWN, 3859679398u, 25) },
            { WeaponHash.ProximityMine, new WeaponInfo(GROUP_THROWN, 2938243239u, 5) },
            { WeaponHash.PipeBomb, new WeaponInfo(GROUP_THROWN, 357983224u, 10) },
            { WeaponHash.StunGun, new WeaponInfo(GROUP_STUNGUN, 2955849184u, 250) },
            { WeaponHash.PetrolCan, new WeaponInfo(GROUP_PETROLCAN, 3395492001u, 4500) },
            { WeaponHash.Parachute, new WeaponInfo(GROUP_PARACHUTE, 0, 0) }
        };

        private WeaponInfo(uint group, uint ammoType, int maxAmmo, params WeaponComponentHash[] components)
        {
            Group = group;
            AmmoType = ammoType;
            MaxAmmo = maxAmmo;
            Components = components;
        }

        internal uint Group { get; }

        // 0 for a weapon that takes no ammo
        internal uint AmmoType { get; }

        internal int MaxAmmo { get; }

        internal WeaponComponentHash[] Components { get; }

        internal static WeaponInfo Of(WeaponHash hash)
        {
            // A weapon missing from the table gets a limit of 0 and no components, so in this stub
            // it keeps no ammo and takes no component, unlike in the game.
            return weapons.TryGetValue(hash, out WeaponInfo info) ? info : unknown;
        }

        internal static WeaponInfo OfAmmoType(uint ammoType)
        {
            return weapons.Values.FirstOrDefault(w => w.AmmoType == ammoType && ammoType != 0) ?? unknown;
        }
    }
}
