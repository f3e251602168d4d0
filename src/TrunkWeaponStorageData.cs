using System;
using System.Collections.Generic;
using GTA;
using GTA.Native;
using GTA.Math;
using Newtonsoft.Json;

namespace TrunkWeaponStorage
{
    // =========================================================================
    // Runtime data structures for weapon storage and loadouts
    // =========================================================================

    // Root persistence structure: vehicle plate → stored weapons + loadouts
    public class WeaponManifest
    {
        // Vehicle identifier
        public string PlateNumber { get; set; }

        // Stored weapons
        public List<StoredWeapon> StoredWeapons { get; set; }

        // Loadout definitions
        public List<WeaponLoadout> Loadouts { get; set; }
    }

    // Single weapon serialization
    public class StoredWeapon
    {
        // Weapon type identifier
        public string WeaponHash { get; set; }

        // Ammunition count
        public int Ammo { get; set; }

        // Weapon tint variant
        public int TintIndex { get; set; }

        // Attached weapon components
        public List<string> Components { get; set; }

        // Weapon group/category hash
        public uint WeaponGroupHash { get; set; }

        // True if this slot is a refill slot
        public bool IsRefillSlot { get; set; }
    }

    // Single loadout definition
    public class WeaponLoadout
    {
        // Loadout number
        public int LoadoutNumber { get; set; }

        // Weapons in this loadout
        public List<StoredWeapon> Weapons { get; set; }

        /// <summary>
        /// Unlike the manifest's lists and StoredWeapon.Components, which stay null until assigned,
        /// a new loadout always starts with a list. Json.NET calls this constructor and then fills
        /// the existing list in place. A loadout with no "Weapons" key therefore loads as empty,
        /// but an explicit null there still overwrites it.
        /// </summary>
        public WeaponLoadout()
        {
            // Initialize empty weapon list for safe iteration
            Weapons = new List<StoredWeapon>();
        }
    }
}
