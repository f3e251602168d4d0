using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GTA;
using Xunit;

namespace TrunkWeaponStorage.Tests
{
    // One test a job of the script
    public class JobTests : ScriptTest
    {
        [Fact]
        public void FirstStartWritesTheDefaultIniAndTwsFolder_AndAChangedSettingIsObeyed()
        {
            // The INI's dotted values read the same on a comma-decimal system
            CultureInfo culture = CultureInfo.CurrentCulture;
            // Only Park and Start run under fr-FR, which is when the script writes and reads its
            // INI. The finally block restores the old culture even if Start throws, so the
            // assertions and later tests never run under fr-FR.
            CultureInfo.CurrentCulture = new CultureInfo("fr-FR");
            try
            {
                Park();
                Start(null);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
            Assert.True(Drawn(TrunkPrompt));
            // Start(null) gives the script no INI, so the file it writes on first start is
            // expected to bind the interaction key to T. It also leaves debug off, since no log
            // file appears.
            Assert.Contains("InteractionKey=T", File.ReadAllText(@"scripts\TrunkWeaponStorage.ini"));
            Assert.True(Directory.Exists(@"scripts\TWS"));
            Assert.False(File.Exists(@"scripts\TrunkWeaponStorage.log"));

            // The new world keeps the INI and TWS folder on disk, but Start is handed text that
            // sets InteractionKey=E. After that, T no longer opens the trunk and E does.
            Host.NewWorld();
            Park();
            Start("InteractionKey=E\r\n" + FastFades);
            Type(Keys.T);
            Assert.False(TrunkOpen);
            Type(Keys.E);
            Assert.True(TrunkOpen);
        }

        [Fact]
        public void StartupCleanupDeletesManifestsWithoutAPersistence3Vehicle()
        {
            // With no Persistence3 folder at all, startup deletes every manifest in TWS, AAA111's
            // included.
            Seed(Trunk("AAA111", Stored(WeaponHash.Pistol, 10)));
            Park();
            Start();
            Assert.Empty(Directory.GetFiles(@"scripts\TWS"));

            // Once Persistence3 exists, a manifest survives only if a vehicle_PLATE.json is there
            // for its plate. GONE1 has none, and 46EEK572 is removed even though it has one, so
            // only KEPT1's manifest is left.
            Directory.CreateDirectory(@"scripts\Persistence3");
            foreach (string plate in new[] { "KEPT1", "GONE1", "46EEK572" })
                Seed(Trunk(plate, Stored(WeaponHash.Pistol, 10)));
            foreach (string plate in new[] { "KEPT1", "46EEK572" })
                File.WriteAllText(Path.Combine(@"scripts\Persistence3", "vehicle_" + plate + ".json"), "{}");
            Host.NewWorld();
            Park();
            Start();
            Assert.Equal(new[] { ManifestPath("KEPT1") }, Directory.GetFiles(@"scripts\TWS"));
        }

        [Fact]
        public void TrunkPromptShowsOnlyNearAndFacingABoot()
        {
            // Park leaves the player facing the boot at close range, so the prompt shows at once.
            // Turning to heading 180 faces away and hides it within 200 ms of frames. Stepping 1.5
            // m back at heading 0 hides it too.
            Park();
            Start();
            Assert.True(Drawn(TrunkPrompt));
            PlayerPed.Heading = 180f;
            Host.Run(200);
            Assert.False(Drawn(TrunkPrompt));
            PlayerPed.Heading = 0f;
            Walk(-1.5f);
            Assert.False(Drawn(TrunkPrompt));

            // An RV has no boot: its rear serves only with RVSleepSave
            Host.NewWorld();
            Park(VehicleHash.Journey);
            Start();
            Assert.False(Drawn(TrunkPrompt));
            // An empty scripts\RVSleepSave.dll is enough: after a restart the same RV shows the
            // trunk prompt.
            File.WriteAllText(@"scripts\RVSleepSave.dll", "");
            Host.NewWorld();
            Park(VehicleHash.Journey);
            Start();
            Assert.True(Drawn(TrunkPrompt));
        }

        [Fact]
        public void TrunkOpensOnTOrSprint_AndClosesOnNEscapeOrWalkingAway()
        {
            // The pad's Sprint opens the trunk as T does. N and Escape each close it before the
            // next opening is checked.
            Park();
            Start();
            Type(Keys.T);
            Assert.True(TrunkOpen);
            Assert.True(Drawn("Retrieve Weapon/Ammo?"));
            Type(Keys.N);
            Assert.False(TrunkOpen);
            Pad(GTA.Control.Sprint);
            Assert.True(TrunkOpen);
            Type(Keys.Escape);
            Assert.False(TrunkOpen);
            Type(Keys.T);
            // Walking away closes an open trunk with no key pressed, and its retrieve question is
            // no longer drawn.
            Walk(-1.5f);
            Assert.False(TrunkOpen);
            Assert.False(Drawn("Retrieve Weapon/Ammo?"));
        }

        [Fact]
        public void FuelPromptYesHidesTheTrunkPromptUntilThePlayerWalksAway_NoShowsIt()
        {
            Park();
            // The jerry can is in the player's hands from the script's first frame, so the fuel
            // question shows in place of the trunk prompt.
            PlayerPed.Weapons.Give(WeaponHash.PetrolCan, 1000, true, true);
            Start();
            Assert.True(Drawn("Do you need to fuel?"));
            Assert.False(Drawn(TrunkPrompt));
            // After Y nothing at all is drawn until the player walks 3 m off and comes back, which
            // brings the question back. N dismisses it and the trunk prompt returns.
            Type(Keys.Y);
            Assert.Empty(Host.DrawnLines);
            Walk(-3f);
            Walk(3f);
            Assert.True(Drawn("Do you need to fuel?"));
            Type(Keys.N);
            Assert.True(Drawn(TrunkPrompt));
            Assert.False(Drawn("Do you need to fuel?"));
        }

        [Fact]
        public void StoringTheHeldWeaponSavesItAndTakesItFromThePlayer()
        {
            Park();
            Weapon pistol = PlayerPed.Weapons.Give(WeaponHash.Pistol, 120, true, true);
            pistol.Tint = WeaponTint.Gold;
            pistol.Components[WeaponComponentHash.AtPiFlsh].Active = true;
            Start();
            // Y held past the input delay counts once: it opens the store options and stores nothing
            Type(Keys.T);
            Host.Hold(Keys.Y, 300);
            // These frames with no key held let the input delay lapse, so the next Y is a new
            // press. The pistol is still held because the long hold stored nothing.
            Host.Run(200);
            Assert.True(PlayerPed.Weapons.HasWeapon(WeaponHash.Pistol));
            Type(Keys.Y);

            // The entry keeps the weapon's enum name, its ammo, the tint as its WeaponTint index
            // (Gold is 2), components by name, and the group hash expected for a pistol. A weapon
            // stored from the hands is not a refill slot.
            StoredWeapon stored = Assert.Single(Manifest().StoredWeapons);
            Assert.Equal("Pistol", stored.WeaponHash);
            Assert.Equal(120, stored.Ammo);
            Assert.Equal((int)WeaponTint.Gold, stored.TintIndex);
            Assert.Equal(new[] { "AtPiFlsh" }, stored.Components);
            Assert.Equal(416676503u, stored.WeaponGroupHash);
            Assert.False(stored.IsRefillSlot);
            Assert.False(PlayerPed.Weapons.HasWeapon(WeaponHash.Pistol));
            Assert.True(Posted("Weapon stored in trunk"));
        }

        [Fact]
        public void RetrievingByCategoryGivesTheWeaponBackUpToTheCarryLimit_AndLowersOrRemovesTheEntry()
        {
            Park();
            Start();
            StoredWeapon stored = Stored(WeaponHash.Pistol, 400);
            stored.TintIndex = (int)WeaponTint.Gold;
            stored.Components.Add("AtPiSupp02");
            Seed(Trunk(Plate, stored, Stored(WeaponHash.Knife, 0)));
            // T opens the trunk and Y enters retrieval. Three Downs reach the pistol category, the
            // first Y opens it, and the second takes the pistol.
            Type(Keys.T, Keys.Y, Keys.Down, Keys.Down, Keys.Down, Keys.Y, Keys.Y);

            Weapon pistol = PlayerPed.Weapons.Current;
            Assert.Equal(WeaponHash.Pistol, pistol.Hash);
            // 400 are stored but 250 are given, and the 400 − 250 = 150 left over stay in the
            // saved entry.
            Assert.Equal(250, pistol.Ammo);
            Assert.Equal(WeaponTint.Gold, pistol.Tint);
            Assert.True(pistol.Components[WeaponComponentHash.AtPiSupp02].Active);
            Assert.Equal(150, Saved(WeaponHash.Pistol).Ammo);

            // The knife entry holds 0 ammo and is taken whole, so its entry leaves the manifest.
            Type(Keys.Down, Keys.Y, Keys.Y);
            Assert.True(PlayerPed.Weapons.HasWeapon(WeaponHash.Knife));
            Assert.DoesNotContain(Manifest().StoredWeapons, w => w.WeaponHash == "Knife");
        }

        [Fact]
        public void RetrievingTheJerryCan()
        {
            Park();
            Start();
            Seed(Trunk(Plate, Stored(WeaponHash.PetrolCan, 4500)));
            // All 4500 go to the player. The jerry can was the only entry, so Manifest() then
            // gives null.
            Type(Keys.T, Keys.Y, Keys.Up, Keys.Up, Keys.Y);

            Assert.Equal(WeaponHash.PetrolCan, PlayerPed.Weapons.Current.Hash);
            Assert.Equal(4500, PlayerPed.Weapons.Current.Ammo);
            Assert.Null(Manifest());
            Assert.True(Posted("Jerry Can retrieved"));
        }

        [Fact]
        public void AmmoRefillFillsAHeldWeaponFromItsRefillSlot()
        {
            Park();
            PlayerPed.Weapons.Give(WeaponHash.Pistol, 50, false, true);
            Start();
            // The pistol itself was taken out: its refill slot is listed with what it holds
            Seed(Trunk(Plate, Stored(WeaponHash.Pistol, 500, true)));
            // The held pistol has 50 rounds and ends on 250, so 200 are moved and the slot falls
            // from 500 to 300.
            Type(Keys.T, Keys.Y, Keys.Up, Keys.Y, Keys.Y);
            Assert.True(Drawn("> Pistol (500 available)"));
            Type(Keys.Y);

            Assert.Equal(250, PlayerPed.Weapons[WeaponHash.Pistol].Ammo);
            Assert.Equal(300, Saved(WeaponHash.Pistol, true).Ammo);
            Assert.True(Posted("Retrieved 200 rounds"));
        }

        [Fact]
        public void StoringALoadoutTakesEveryWeapon_AndAFullOneWarnsBeforeItIsOverwritten()
        {
            Park();
            PlayerPed.Weapons.Give(WeaponHash.Knife, 0, false, true);
            PlayerPed.Weapons.Give(WeaponHash.Pistol, 120, true, true);
            Start();
            // Backing out of Loadout 30, by N or Escape, lands on Custom Loadouts, which opens again
            Type(Keys.T, Keys.Y, Keys.Down, Keys.Y, Keys.Up, Keys.N);
            Assert.True(Drawn("> Custom Loadouts"));
            Type(Keys.Y, Keys.Up, Keys.Escape);
            Assert.True(Drawn("> Custom Loadouts"));
            Type(Keys.Y, Keys.Y);
            Assert.True(Drawn("Store All Weapons?"));
            Type(Keys.Y);

            // Loadout 1 keeps Knife then Pistol in that order, with the pistol's 120 rounds, and
            // the player is left with no weapons.
            WeaponLoadout loadout = Assert.Single(Manifest().Loadouts);
            Assert.Equal(1, loadout.LoadoutNumber);
            Assert.Equal(new[] { "Knife", "Pistol" }, loadout.Weapons.Select(w => w.WeaponHash));
            Assert.Equal(120, loadout.Weapons[1].Ammo);
            Assert.Empty(PlayerPed.Weapons);

            // Storing into loadout 1 again raises the warning. The two Ys after it replace the old
            // contents with the SMG alone.
            PlayerPed.Weapons.Give(WeaponHash.SMG, 100, true, true);
            Type(Keys.T, Keys.Y, Keys.Down, Keys.Y, Keys.Y);
            Assert.True(Drawn("Loadout Not Empty!"));
            Type(Keys.Y, Keys.Y);
            Assert.Equal(new[] { "SMG" }, Assert.Single(Manifest().Loadouts).Weapons.Select(w => w.WeaponHash));
        }

        [Fact]
        public void RetrievingALoadoutSkipsWeaponsAlreadyHeld_KeepingThem_AndDeletesItOnceEmpty()
        {
            Park();
            PlayerPed.Weapons.Give(WeaponHash.Knife, 0, false, true);
            Start();
            WeaponManifest manifest = Trunk(Plate);
            manifest.Loadouts.Add(new WeaponLoadout { LoadoutNumber = 30 });
            manifest.Loadouts[0].Weapons.Add(Stored(WeaponHash.Knife, 0));
            manifest.Loadouts[0].Weapons.Add(Stored(WeaponHash.Pistol, 100));
            manifest.Loadouts[0].Weapons.Add(Stored(WeaponHash.PetrolCan, 4500));
            Seed(manifest);
            // Loadout 30 holds the knife the player already has, a pistol and a jerry can.
            Type(Keys.T, Keys.Y, Keys.Y, Keys.Up, Keys.N);
            Assert.True(Drawn("> Custom Loadouts"));
            Type(Keys.Y, Keys.Up, Keys.Y);
            Assert.True(Drawn("Pistol | 100 rounds"));
            Assert.Contains("Jerry Can", Host.DrawnLines);
            Type(Keys.Y);

            // The pistol and the jerry can are the 2 retrieved. The held knife is the 1 skipped,
            // and it stays in the loadout rather than being dropped.
            Assert.Equal(100, PlayerPed.Weapons[WeaponHash.Pistol].Ammo);
            Assert.True(Posted("Retrieved 2 weapons (~y~1 skipped"));
            Assert.Equal(new[] { "Knife" }, Assert.Single(Manifest().Loadouts).Weapons.Select(w => w.WeaponHash));

            // With the knife taken from the player, the same path retrieves it. The emptied
            // loadout was the trunk's only content, so the manifest goes.
            PlayerPed.Weapons.Remove(PlayerPed.Weapons[WeaponHash.Knife]);
            Type(Keys.T, Keys.Y, Keys.Y, Keys.Up, Keys.Y, Keys.Y);
            Assert.True(PlayerPed.Weapons.HasWeapon(WeaponHash.Knife));
            Assert.Null(Manifest());
        }

        [Fact]
        public void TheDefaultSpawnPlatesManifestIsDeletedAfterARetrieval()
        {
            // Here the default spawn plate's manifest is seeded after Start, past the startup
            // cleanup. Taking only the pistol deletes the whole manifest, SMG included.
            Park(plate: "46EEK572");
            Start();
            Seed(Trunk("46EEK572", Stored(WeaponHash.Pistol, 100), Stored(WeaponHash.SMG, 50)));
            Type(Keys.T, Keys.Y, Keys.Down, Keys.Down, Keys.Down, Keys.Y, Keys.Y);

            Assert.True(PlayerPed.Weapons.HasWeapon(WeaponHash.Pistol));
            Assert.Null(Manifest("46EEK572"));
        }

        [Fact]
        public void DebugModeWritesTheLog()
        {
            Park();
            // With DebugMode=true, starting the script is enough for the log to record its
            // initialization.
            Start("DebugMode=true\r\n" + FastFades);
            Assert.Contains("TrunkWeaponStorage initialized", File.ReadAllText(@"scripts\TrunkWeaponStorage.log"));
        }
    }
}
