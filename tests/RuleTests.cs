/*
 * Each test seeds a trunk, types the key path to store or retrieve, and checks one limit the
 * script keeps. These are the 9999-round cap and its refill-slot overflow, a second melee weapon
 * or jerry can, stacked throwables, a weapon already held, an empty category or trunk, and entries
 * loaded without a group hash.
 */
using System.Linq;
using System.Windows.Forms;
using GTA;
using Xunit;

namespace TrunkWeaponStorage.Tests
{
    // The rules the jobs rest on, each once
    public class RuleTests : ScriptTest
    {
        [Fact]
        public void AmmoStacksTo9999_OverflowsIntoARefillSlot_AndIsDiscardedPastBoth()
        {
            Park();
            Start();
            Seed(Trunk(Plate, Stored(WeaponHash.Pistol, 9900)));
            PlayerPed.Weapons.Give(WeaponHash.Pistol, 250, true, true);
            Type(Keys.T, Keys.Y, Keys.Y);
            // 9900 + 250 = 10150, so the entry stops at 9999 and the 151 over go to the pistol's
            // refill slot.
            Assert.Equal(9999, Saved(WeaponHash.Pistol).Ammo);
            Assert.Equal(151, Saved(WeaponHash.Pistol, true).Ammo);

            Seed(Trunk(Plate, Stored(WeaponHash.Pistol, 9999), Stored(WeaponHash.Pistol, 9900, true)));
            PlayerPed.Weapons.Give(WeaponHash.Pistol, 250, true, true);
            // The trunk is still open, so Y, Y stores again without T. With the refill slot
            // already at 9900, the same 151 overflow past it and are discarded, and the pistol
            // still leaves the player.
            Type(Keys.Y, Keys.Y);
            Assert.Equal(9999, Saved(WeaponHash.Pistol, true).Ammo);
            Assert.True(Posted("Storage Full! 151 ammo discarded!"));
            Assert.False(PlayerPed.Weapons.HasWeapon(WeaponHash.Pistol));
        }

        [Fact]
        public void ASecondMeleeWeaponIsDiscarded()
        {
            Park();
            PlayerPed.Weapons.Give(WeaponHash.Knife, 0, true, true);
            Start();
            Seed(Trunk(Plate, Stored(WeaponHash.Knife, 0)));
            Type(Keys.T, Keys.Y, Keys.Y);

            // The held knife is taken from the player and lost, while the trunk keeps its single
            // knife entry.
            Assert.False(PlayerPed.Weapons.HasWeapon(WeaponHash.Knife));
            Assert.Single(Manifest().StoredWeapons);
            Assert.True(Posted("Storage Full! Discarding!"));
        }

        [Fact]
        public void ASecondJerryCanIsRefused()
        {
            Park();
            PlayerPed.Weapons.Give(WeaponHash.PetrolCan, 1000, true, true);
            Start();
            Seed(Trunk(Plate, Stored(WeaponHash.PetrolCan, 4500)));
            Type(Keys.T, Keys.Y, Keys.Y);

            // Unlike the knife, the refused jerry can stays in the player's hands with its 1000.
            Assert.Equal(1000, PlayerPed.Weapons[WeaponHash.PetrolCan].Ammo);
            Assert.Equal(4500, Assert.Single(Manifest().StoredWeapons).Ammo);
            Assert.True(Posted("Jerry Can already in storage!"));
        }

        [Fact]
        public void ThrowablesStack_AndAreRetrievedUpToTheirCarryCapacity()
        {
            Park();
            PlayerPed.Weapons.Give(WeaponHash.Grenade, 20, true, true);
            Start();
            Seed(Trunk(Plate, Stored(WeaponHash.Grenade, 30)));
            Type(Keys.T, Keys.Y, Keys.Y);
            // 20 held and 30 stored stack to 50.
            Assert.Equal(50, Saved(WeaponHash.Grenade).Ammo);
            Assert.True(Posted("Stored 20 throwables"));

            Type(Keys.Y, Keys.Down, Keys.Down, Keys.Y, Keys.Y);
            // Retrieval gives 25 and leaves 25 saved, from a stack of 50.
            Assert.Equal(25, PlayerPed.Weapons[WeaponHash.Grenade].Ammo);
            Assert.Equal(25, Saved(WeaponHash.Grenade).Ammo);
        }

        [Fact]
        public void AWeaponAlreadyHeldIsNotRetrievedAgain()
        {
            Park();
            PlayerPed.Weapons.Give(WeaponHash.Pistol, 10, false, true);
            Start();
            Seed(Trunk(Plate, Stored(WeaponHash.Pistol, 100)));
            Type(Keys.T, Keys.Y, Keys.Down, Keys.Down, Keys.Down, Keys.Y, Keys.Y);

            // The held pistol blocks retrieval: the player's 10 rounds and the saved 100 are both
            // unchanged.
            Assert.True(Posted("Weapon already equipped"));
            Assert.Equal(10, PlayerPed.Weapons[WeaponHash.Pistol].Ammo);
            Assert.Equal(100, Saved(WeaponHash.Pistol).Ammo);
        }

        [Fact]
        public void NothingToRetrieve_AnEmptyCategoryOrAnEmptyTrunk()
        {
            Park();
            Start();
            Seed(Trunk(Plate, Stored(WeaponHash.Knife, 0)));
            Type(Keys.T, Keys.Y, Keys.Down, Keys.Down, Keys.Down, Keys.Y);
            // The trunk holds only a knife, so the pistol category is empty. The script posts this
            // and stays on the retrieve menu.
            Assert.True(Posted("No pistol stored"));
            Assert.True(Drawn("=== RETRIEVE OPTIONS ==="));

            // Retrieving the last weapon leaves the trunk empty
            Type(Keys.Up, Keys.Up, Keys.Y, Keys.Y);
            Assert.True(Posted("No weapons stored in trunk"));
            // With nothing left, the script posts that the trunk is empty and closes it.
            Assert.False(TrunkOpen);
        }

        [Fact]
        public void EntriesSavedWithoutAGroupHashAreGivenOneOnLoad()
        {
            Park();
            Start();
            StoredWeapon old = Stored(WeaponHash.Pistol, 100);
            // A zero hash makes the entry look as if it was saved without one. Opening retrieval
            // loads the manifest, and the saved entry then carries the pistol's group hash.
            old.WeaponGroupHash = 0;
            Seed(Trunk(Plate, old));
            Type(Keys.T, Keys.Y);

            Assert.Equal(416676503u, Saved(WeaponHash.Pistol).WeaponGroupHash);
        }
    }
}
