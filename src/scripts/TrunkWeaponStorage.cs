/*
 * Runs a per-vehicle weapon stash. When the player stands near a vehicle's boot and faces it, a
 * prompt appears, and a key or pad control opens the trunk and a text menu that is redrawn every
 * frame. OnTick polls on a timer for the nearest eligible vehicle, then dispatches on
 * currentMenuState to a paired Show and Handle method; the handlers move the state machine between
 * the prompt, category, weapon, ammo and loadout screens. Stored items live in one JSON manifest
 * per licence plate, which LoadManifest reads from disk and SaveManifest writes back or deletes
 * once empty. Fields such as selectedIndex, fullManifest and currentVehicle carry selection
 * between ticks, and configuration is read once in the constructor before any tick runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using Newtonsoft.Json;
using Control = GTA.Control;

namespace TrunkWeaponStorage
{
    /// <summary>
    /// Derives from Script, so the host constructs it once and then raises Tick every frame and
    /// KeyDown for each key. Every field below persists between those callbacks and is the only
    /// channel between the Show and Handle methods of a screen.
    /// </summary>
    public class TrunkWeaponStorage : Script
    {
        /// <summary>
        /// Plate text compared case-insensitively against manifest plates. CleanupOrphanedManifests
        /// deletes a manifest with this plate at startup, and DeleteDefaultPlateManifest deletes it
        /// again after any retrieval from it, so storage under this plate does not carry over
        /// between sessions.
        /// </summary>
        private const string DEFAULT_SPAWN_PLATE = "46EEK572";
        /// <summary>
        /// Cap on the Ammo of a single manifest entry. For guns, the excess spills into a second
        /// entry of the same hash with IsRefillSlot set, which is capped at this value as well.
        /// Throwables are capped here with no spill entry, and the remainder stays with the player.
        /// </summary>
        private const int MAX_AMMO_STACK = 9999;
        /// <summary>
        /// Rows per page in the weapon and ammo lists. The page comes from selectedIndex, so index
        /// 7 gives pageStart (7 / 5) * 5 = 5 and shows items 5 to 9.
        /// </summary>
        private const int WEAPONS_PER_PAGE = 5;
        /// <summary>
        /// Weapons per page in the loadout retrieve preview. HandleLoadoutConfirmInput moves
        /// selectedIndex by this amount to turn pages.
        /// </summary>
        private const int LOADOUT_PREVIEW_PER_PAGE = 10;
        /// <summary>
        /// Minimum gap in milliseconds since lastInputTime before a menu handler reads input again.
        /// Screen changes stamp lastInputTime, so the press that opened a screen cannot also act on
        /// the new one within the next 150 ms.
        /// </summary>
        private const int INPUT_DELAY_MS = 150;

        // Weapon group hashes from GTA V native game data
        private const uint GROUP_MELEE = 3566412244u;
        /// <summary>
        /// FilterWeaponsByCategory compares these group values with each entry's WeaponGroupHash,
        /// which GetWeaponGroupHash obtains from the game when an entry is stored.
        /// </summary>
        private const uint GROUP_THROWN = 1548507267u;
        private const uint GROUP_HANDGUN = 416676503u;
        private const uint GROUP_SHOTGUN = 860033945u;
        private const uint GROUP_MG = 1159398588u;
        private const uint GROUP_SMG = 3337201093u;
        private const uint GROUP_ASSAULTRIFLE = 970310034u;
        private const uint GROUP_SNIPER = 3082541095u;
        private const uint GROUP_HEAVY = 2725924767u;

        /// <summary>
        /// Folder checked at startup. A stash manifest survives only if this folder holds a
        /// vehicle_&lt;plate&gt;.json for its plate, and every manifest is deleted if the folder
        /// does not exist.
        /// </summary>
        private const string persistence3Folder = @"scripts\Persistence3";
        /// <summary>
        /// Holds one &lt;plate&gt;.json manifest per vehicle. The constructor creates it if it is
        /// missing.
        /// </summary>
        private const string twsFolder = @"scripts\TWS";
        
        /// <summary>
        /// Menu categories. The retrieve menu lists the values in declaration order, skipping
        /// SingleWeapon and including PetrolCan only when a can is stored. The store menu uses only
        /// SingleWeapon and CustomLoadouts. Reordering the members changes retrieve-menu row
        /// positions and what GetCategoryIndex returns.
        /// </summary>
        private enum WeaponCategory
        {
            /// <summary>
            /// Declared first, so it is row 0 of the retrieve menu; in the store menu it is row 1.
            /// </summary>
            CustomLoadouts,
            SingleWeapon,
            Melee,
            Throwable,
            Pistol,
            Shotgun,
            MachineGun,
            SMG,
            AssaultRifle,
            Sniper,
            Heavy,
            /// <summary>
            /// Sits between Heavy and AmmoRefill, so a stored can moves Ammo Refill from row 10 to
            /// row 11 of the retrieve menu.
            /// </summary>
            PetrolCan,
            AmmoRefill
        }

        /// <summary>
        /// Screen currently shown. OnTick calls the matching Show and Handle pair each frame, and
        /// None means only the proximity prompt and the vehicle scan run.
        /// </summary>
        private enum MenuState
        {
            None,
            MainPrompt,
            CategoryMenu,
            WeaponList,
            AmmoTypeMenu,
            AmmoList,
            LoadoutMenu,
            /// <summary>
            /// Used both for storing and for retrieving a loadout; isStoringLoadout decides which
            /// text is drawn and which action confirm runs.
            /// </summary>
            LoadoutConfirm,
            /// <summary>
            /// Reached only when storing into a slot whose saved loadout already has at least one
            /// weapon.
            /// </summary>
            LoadoutOverwriteWarning
        }

        // INI Configuration (General mod controls)
        private float interactionDistance = 2.0f;
        /// <summary>
        /// Minimum dot product between the player's forward vector and the unit vector toward the
        /// trunk. The default 0.5 accepts trunks up to 60 degrees to either side of straight ahead,
        /// because cos 60° = 0.5.
        /// </summary>
        private float facingAngleThreshold = 0.5f;
        /// <summary>
        /// Keyboard key handled in OnKeyDown; interactionControl is the pad equivalent, polled in
        /// OnTick.
        /// </summary>
        private Keys interactionKey = Keys.T;
        private int fadeOutTime = 1000;
        private int fadeInTime = 1000;
        /// <summary>
        /// Throttle for the nearby-vehicle scan in OnTick. Between scans, the prompt and the pad
        /// shortcut use the result of the last scan.
        /// </summary>
        private int checkIntervalMS = 100;
        private string iniPath = @"scripts\TrunkWeaponStorage.ini";
        private string logFilePath = @"scripts\TrunkWeaponStorage.log";
        private Keys menuUpKey = Keys.Up;
        private Keys menuDownKey = Keys.Down;
        /// <summary>
        /// Menu keys are read through IsKeyJustPressed, so holding one down fires once rather than
        /// on every frame.
        /// </summary>
        private Keys menuConfirmKey = Keys.Y;
        private Keys menuCancelKey = Keys.N;
        private Keys menuBackKey = Keys.Escape;
        private Control interactionControl = Control.Sprint;
        private Control menuUpControl = Control.FrontendUp;
        private Control menuDownControl = Control.FrontendDown;
        private Control menuConfirmControl = Control.FrontendAccept;
        private Control menuCancelControl = Control.FrontendCancel;
        /// <summary>
        /// Scale for list rows. promptTextScale sizes the first line of the main and fuel prompts,
        /// while headers and hints use fixed scales at their call sites.
        /// </summary>
        private float menuTextScale = 0.5f;
        private float promptTextScale = 0.6f;
        /// <summary>
        /// When false, LogDebug returns before touching the file, so every log call is a no-op. It
        /// also gates the per-vehicle diagnostics in GetClosestVehicleWithTrunk.
        /// </summary>
        private bool debugMode = false;
        /// <summary>
        /// When true, approaching a trunk with a petrol can equipped asks the fuel question before
        /// the trunk prompt is offered.
        /// </summary>
        private bool enableFuelCompatibility = true;

        // RV Sleep Save Support
        private bool rvSleepSaveInstalled = false;
        /// <summary>
        /// Models given a rear access point when they have no boot bone. They are considered only
        /// while rvSleepSaveInstalled is true, and the point comes from GetRVRearPosition.
        /// </summary>
        private readonly List<VehicleHash> rvModels = new List<VehicleHash>
        {
            VehicleHash.Camper,
            VehicleHash.Journey,
            VehicleHash.Journey2
        };

        /// <summary>
        /// Drives the OnTick switch. Every screen change is an assignment to this field, and
        /// CloseInteraction is the only place that sets it back to None.
        /// </summary>
        private MenuState currentMenuState = MenuState.None;
        /// <summary>
        /// Category confirmed in the category menu. It names the weapon list header, and the cancel
        /// path uses it to put the cursor back on that row.
        /// </summary>
        private WeaponCategory selectedCategory = WeaponCategory.Melee;
        /// <summary>
        /// Ammo type confirmed in the ammo type menu. It titles the ammo list, and
        /// HandleAmmoListInput uses it to restore the type menu cursor on cancel.
        /// </summary>
        private WeaponCategory ammoTypeCategory = WeaponCategory.Pistol;
        /// <summary>
        /// Set by the single-item store and retrieve actions for their whole duration, across the
        /// fades and Waits. OnTick clears the prompt and returns early while it is set, and each of
        /// those Perform methods returns at once if it is already set.
        /// </summary>
        private bool isInteracting = false;
        /// <summary>
        /// Makes SuppressPhone and RestorePhone act only on a real change, so repeated opens or
        /// closes do not toggle the pause menu or clear tasks twice.
        /// </summary>
        private bool isPhoneSuppressed = false;
        /// <summary>
        /// Set by the timed scan when an accessible trunk is in range. It is read every frame, so
        /// the prompt keeps drawing between scans.
        /// </summary>
        private bool shouldShowPrompt = false;
        /// <summary>
        /// Vehicle under interaction or the last scan hit. Its trimmed plate text names the
        /// manifest file. CloseInteraction clears it, and so does a scan that finds nothing.
        /// </summary>
        private Vehicle currentVehicle = null;
        /// <summary>
        /// Filtered list that the weapon and ammo screens page over, indexed by selectedIndex.
        /// Retrieve actions match the chosen entry to a freshly loaded manifest by weapon hash and
        /// slot kind.
        /// </summary>
        private List<StoredWeapon> currentWeaponList = new List<StoredWeapon>();
        /// <summary>
        /// Stored weapons of the current plate, captured when the category menu opens. It decides
        /// whether the Jerry Can row exists in the category builders and in GetCategoryIndex.
        /// </summary>
        private List<StoredWeapon> fullManifest = new List<StoredWeapon>();
        /// <summary>
        /// Cursor shared by every screen; each transition resets or restores it. On the loadout
        /// retrieve preview it is the index of the first weapon shown rather than a highlighted
        /// row.
        /// </summary>
        private int selectedIndex = 0;
        /// <summary>
        /// One-based loadout slot, set to selectedIndex + 1 when a slot row is confirmed, so row 0
        /// is Loadout 1 and row 29 is Loadout 30.
        /// </summary>
        private int selectedLoadoutNumber = 0;
        /// <summary>
        /// Chooses store or retrieve behaviour on the loadout screens. It is copied from
        /// isStoreMode when Custom Loadouts is confirmed.
        /// </summary>
        private bool isStoringLoadout = false;
        /// <summary>
        /// True when the category menu was opened with a weapon in hand. It selects the two-row
        /// store list over the retrieve list and fixes the cursor row used when returning from
        /// loadouts.
        /// </summary>
        private bool isStoreMode = false;
        /// <summary>
        /// Time of the last vehicle scan, compared with checkIntervalMS.
        /// </summary>
        private DateTime lastCheckTime = DateTime.Now;
        /// <summary>
        /// Time of the last accepted menu input or screen change, compared with INPUT_DELAY_MS.
        /// </summary>
        private DateTime lastInputTime = DateTime.Now;
        /// <summary>
        /// Keys that IsKeyJustPressed has already reported while they are down. They stay here
        /// until OnTick sees them released.
        /// </summary>
        private HashSet<Keys> heldKeys = new HashSet<Keys>();
        
        // Fuel mod compatibility tracking
        private bool isFuelingSuppressed = false;
        /// <summary>
        /// Vehicle the fuel answer applies to. When the player is beyond interactionDistance of it,
        /// or it no longer exists, both fuel flags are cleared so the question can be asked again.
        /// </summary>
        private Vehicle suppressedVehicle = null;
        /// <summary>
        /// Set by either answer so the fuel question is asked once per approach. After a No answer
        /// isFuelingSuppressed stays false, and the trunk prompt shows even with the can in hand.
        /// </summary>
        private bool fuelPromptAnswered = false;
        
        /// <summary>
        /// Subscribes the callbacks, then reads configuration so that debugMode is known before
        /// cleanup logs anything. The folder is created before CleanupOrphanedManifests, which
        /// returns early when the folder is absent.
        /// </summary>
        public TrunkWeaponStorage()
        {
            Tick += OnTick;
            KeyDown += OnKeyDown;
            
            LoadConfiguration();
            
            if (!Directory.Exists(twsFolder))
                Directory.CreateDirectory(twsFolder);
            
            CleanupOrphanedManifests();
            
            // Check if RVSleepSave is installed
            rvSleepSaveInstalled = File.Exists(@"scripts\RVSleepSave.dll");
            
            if (rvSleepSaveInstalled)
            {
                LogDebug("RVSleepSave detected - RV support enabled");
            }
            
            LogDebug("TrunkWeaponStorage initialized");
        }

        /// <summary>
        /// Per-frame driver. The steps run in a fixed order: key tracking and control disabling,
        /// then the dead-or-busy guard, then the open-menu distance check, then exactly one menu
        /// screen. Only when no menu is open does it draw the trunk or fuel prompt and run the
        /// throttled vehicle scan.
        /// </summary>
        private void OnTick(object sender, EventArgs e)
        {
            try
            {
                // A released key can count as just pressed again
                heldKeys.RemoveWhere(key => !Game.IsKeyPressed(key));

                // Disable conflicting controls when menu is open
                if (currentMenuState != MenuState.None)
                {
                    // HUD controls (category 0)
                    Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 27, true);  // PHONE
                    Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 24, true);  // ATTACK
                    Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 140, true); // MELEE_ATTACK_LIGHT
                    Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 141, true); // MELEE_ATTACK_HEAVY
                    Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 142, true); // MELEE_ATTACK_ALTERNATE
                    
                    // Frontend controls (category 2)
                    Function.Call(Hash.DISABLE_CONTROL_ACTION, 2, 172, true); // CELLPHONE_UP
                    Function.Call(Hash.DISABLE_CONTROL_ACTION, 2, 173, true); // CELLPHONE_DOWN
                    Function.Call(Hash.DISABLE_CONTROL_ACTION, 2, 174, true); // CELLPHONE_LEFT
                    Function.Call(Hash.DISABLE_CONTROL_ACTION, 2, 175, true); // CELLPHONE_RIGHT
                    Function.Call(Hash.DISABLE_CONTROL_ACTION, 2, 176, true); // CELLPHONE_SELECT
                    Function.Call(Hash.DISABLE_CONTROL_ACTION, 2, 177, true); // CELLPHONE_CANCEL
                    Function.Call(Hash.DISABLE_CONTROL_ACTION, 2, 188, true); // D-Pad Up
                    Function.Call(Hash.DISABLE_CONTROL_ACTION, 2, 187, true); // D-Pad Down
                }

                // While a Perform method is mid-action or the player is dead, nothing is drawn and
                // no input is read. The prompt flag is cleared, so the prompt reappears only after
                // a later scan sets it again.
                if (!Game.Player.IsAlive || isInteracting)
                {
                    shouldShowPrompt = false;
                    return;
                }

                // Proximity check for active menu - close if vehicle too far
                if (currentMenuState != MenuState.None && currentVehicle != null)
                {
                    // A vehicle that has despawned closes the menu before any of its bones are
                    // read.
                    if (!currentVehicle.Exists())
                    {
                        CloseInteraction();
                        return;
                    }
                    
                    Vector3 playerPosition = Game.Player.Character.Position;
                    Vector3 trunkPosition;
                    
                    // Check if this is an RV
                    if (rvSleepSaveInstalled && IsRVModel(currentVehicle))
                    {
                        trunkPosition = GetRVRearPosition(currentVehicle);
                    }
                    else
                    {
                        // Ordinary vehicles are measured at the boot bone, so the menu closes once
                        // the player is more than interactionDistance from it. The scan below
                        // measures the same point for them.
                        trunkPosition = currentVehicle.Bones["boot"].Position;
                    }
                    
                    float distance = Vector3.Distance(playerPosition, trunkPosition);
                    
                    if (distance > interactionDistance)
                    {
                        CloseInteraction();
                        return;
                    }
                }
                
                // Each open screen draws, then reads input, then returns, so the prompt and scan
                // further down never run while a menu is open.
                switch (currentMenuState)
                {
                    case MenuState.MainPrompt:
                        ShowMainPrompt();
                        HandleMainPromptInput();
                        return;

                    case MenuState.CategoryMenu:
                        ShowCategoryMenu();
                        HandleCategoryMenuInput();
                        return;

                    case MenuState.WeaponList:
                        ShowWeaponList();
                        HandleWeaponListInput();
                        return;

                    case MenuState.AmmoTypeMenu:
                        ShowAmmoTypeMenu();
                        HandleAmmoTypeMenuInput();
                        return;

                    case MenuState.AmmoList:
                        ShowAmmoList();
                        HandleAmmoListInput();
                        return;

                    case MenuState.LoadoutMenu:
                        ShowLoadoutMenu();
                        HandleLoadoutMenuInput();
                        return;

                    case MenuState.LoadoutConfirm:
                        ShowLoadoutConfirm();
                        HandleLoadoutConfirmInput();
                        return;

                    case MenuState.LoadoutOverwriteWarning:
                        ShowLoadoutOverwriteWarning();
                        HandleLoadoutOverwriteInput();
                        return;
                }

                // Show trunk prompt and handle normal interactions with fuel compatibility
                if (shouldShowPrompt && !isFuelingSuppressed)
                {
                    // Check if player has jerry can equipped AND we haven't already answered
                    bool shouldCheckForFuel = false;
                    
                    // The question is asked only while a petrol can is held and before either
                    // answer has been given. After Yes, the outer isFuelingSuppressed check skips
                    // this whole block; after No, the trunk prompt shows.
                    if (enableFuelCompatibility && !fuelPromptAnswered)
                    {
                        Ped player = Game.Player.Character;
                        Weapon currentWeapon = player.Weapons.Current;
                        
                        if (currentWeapon != null && currentWeapon.Hash == WeaponHash.PetrolCan)
                        {
                            shouldCheckForFuel = true;
                        }
                    }

                    if (shouldCheckForFuel)
                    {
                        ShowFuelPrompt();
                        HandleFuelPromptInput();
                        // Don't show TWS prompt while fuel prompt is showing
                    }
                    else
                    {
                        ShowTrunkPrompt();
                        
                        // Handle normal trunk interaction
                        if (Game.IsControlJustPressed(interactionControl) && 
                            currentMenuState == MenuState.None && 
                            !isInteracting && 
                            currentVehicle != null)
                        {
                            // Pad route to opening the trunk; OnKeyDown is the keyboard route.
                            // currentVehicle is the result of the last timed scan and is not
                            // re-checked on this frame.
                            InitiateInteraction(currentVehicle);
                        }
                    }
                }

                // Check for new vehicles near player
                if ((DateTime.Now - lastCheckTime).TotalMilliseconds >= checkIntervalMS)
                {
                    lastCheckTime = DateTime.Now;

                    float closestDistance;
                    // Runs at most once per checkIntervalMS, e.g. every 100 ms by default, rather
                    // than every frame.
                    Vehicle closestVehicle = GetClosestVehicleWithTrunk(out closestDistance);

                    if (closestVehicle != null && closestDistance <= interactionDistance)
                    {
                        currentVehicle = closestVehicle;
                        shouldShowPrompt = true;
                    }
                    else
                    {
                        // Clearing currentVehicle also removes the target of the pad shortcut
                        // above until a later scan finds a trunk again.
                        currentVehicle = null;
                        shouldShowPrompt = false;
                        
                        // Reset fuel suppression if player walks away
                        if ((isFuelingSuppressed || fuelPromptAnswered) && suppressedVehicle != null)
                        {
                            if (suppressedVehicle.Exists())
                            {
                                Ped player = Game.Player.Character;
                                Vector3 playerPos = player.Position;
                                Vector3 vehiclePos = suppressedVehicle.Position;
                                // The distance is measured to the vehicle's centre, while the scan
                                // measures to the trunk point.
                                float distance = Vector3.Distance(playerPos, vehiclePos);
                                
                                // If player walks beyond interaction distance, reset
                                if (distance > interactionDistance)
                                {
                                    isFuelingSuppressed = false;
                                    fuelPromptAnswered = false;
                                    suppressedVehicle = null;
                                    LogDebug("Fuel suppression reset - player walked away");
                                }
                            }
                            else
                            {
                                // Vehicle no longer exists, reset
                                isFuelingSuppressed = false;
                                fuelPromptAnswered = false;
                                suppressedVehicle = null;
                                LogDebug("Fuel suppression reset - vehicle no longer exists");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception ends this frame's work, and LogDebug records it only when
                // debugMode is on.
                LogDebug("ERROR in OnTick: " + ex.Message);
            }
        }

        /// <summary>
        /// Keyboard route to opening the trunk. It runs its own scan instead of the tick's cached
        /// result, so it responds even between scans. It does not read the fuel flags, so the key
        /// opens the trunk while fuelling is suppressed.
        /// </summary>
        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (e.KeyCode == interactionKey && 
                    currentMenuState == MenuState.None && 
                    !isInteracting)
                {
                    float distance;
                    Vehicle closestVehicle = GetClosestVehicleWithTrunk(out distance);

                    if (closestVehicle != null && distance <= interactionDistance)
                    {
                        InitiateInteraction(closestVehicle);
                    }
                }
            }
            catch (Exception ex)
            {
                LogDebug("ERROR in OnKeyDown: " + ex.Message);
            }
        }

        /// <summary>
        /// Suppresses the pause menu, opens the trunk door, then waits 500 ms before entering the
        /// main prompt. currentVehicle and the state change are assigned only after that Wait.
        /// </summary>
        private void InitiateInteraction(Vehicle vehicle)
        {
            SuppressPhone();
            vehicle.Doors[VehicleDoorIndex.Trunk].Open(false, false);
            Wait(500);
            
            currentVehicle = vehicle;
            currentMenuState = MenuState.MainPrompt;
            shouldShowPrompt = false;
            LogDebug("Trunk opened");
        }

        /// <summary>
        /// Exit from every menu. It closes the trunk if the vehicle still exists, clears
        /// currentVehicle and the state, and re-enables the pause menu. The fuel flags and
        /// selection fields are left unchanged.
        /// </summary>
        private void CloseInteraction()
        {
            if (currentVehicle != null && currentVehicle.Exists())
            {
                currentVehicle.Doors[VehicleDoorIndex.Trunk].Close(false);
            }
            
            currentVehicle = null;
            currentMenuState = MenuState.None;
            RestorePhone();
            LogDebug("Trunk closed");
        }

        /// <summary>
        /// Picks its wording from the equipped weapon using the same armed test as
        /// HandleMainPromptInput, so the label matches what confirm will do.
        /// </summary>
        private void ShowMainPrompt()
        {
            Ped player = Game.Player.Character;
            Weapon currentWeapon = player.Weapons.Current;
            bool isUnarmed = (currentWeapon == null || currentWeapon.Hash == WeaponHash.Unarmed);

            string prompt = isUnarmed ? "Retrieve Weapon/Ammo?" : "Store Weapon/Ammo?";
            string confirmButton = GetControllerButtonName(menuConfirmControl);
            string cancelButton = GetControllerButtonName(menuCancelControl);
            
            DrawText(0.5f, 0.85f, promptTextScale, 0, 255, 255, 255, prompt);
            DrawText(0.5f, 0.91f, 0.45f, 0, 100, 255, 100, 
                $"Select: ~r~{menuConfirmKey}~g~/~r~{confirmButton}~g~ | Cancel: ~r~{menuCancelKey}~g~/~r~{cancelButton}");
        }

        /// <summary>
        /// Unlike the other menu handlers, it has no INPUT_DELAY_MS check. Confirm while armed
        /// opens the store menu and confirm while unarmed opens the retrieve menu; back and cancel
        /// both close the trunk.
        /// </summary>
        private void HandleMainPromptInput()
        {
            if (Game.IsControlJustPressed(Control.FrontendPause) || IsKeyJustPressed(menuBackKey))
            {
                CloseInteraction();
                return;
            }
            
            if (Game.IsControlJustPressed(menuConfirmControl) || IsKeyJustPressed(menuConfirmKey))
            {
                Ped player = Game.Player.Character;
                Weapon currentWeapon = player.Weapons.Current;
                bool isArmed = (currentWeapon != null && currentWeapon.Hash != WeaponHash.Unarmed);

                if (isArmed)
                {
                    // Go to the store category menu
                    isStoringLoadout = false; // Set to false until user actually selects "Store Loadout" option
                    lastInputTime = DateTime.Now;
                    InitiateStoreCategoryMenu();
                }
                else
                {
                    lastInputTime = DateTime.Now;
                    isStoringLoadout = false;
                    InitiateCategoryMenu();
                }
            }
            else if (Game.IsControlJustPressed(menuCancelControl) || IsKeyJustPressed(menuCancelKey))
            {
                CloseInteraction();
            }
        }

        /// <summary>
        /// The store menu opens even on an empty manifest, since storing needs no prior contents.
        /// selectedIndex 0 highlights Single Weapon, the first store row. The category assigned
        /// here is replaced by the row picked on confirm.
        /// </summary>
        private void InitiateStoreCategoryMenu()
        {
            string plateNumber = currentVehicle.Mods.LicensePlate.Trim();
            WeaponManifest manifest = LoadManifest(plateNumber);
            
            fullManifest = manifest.StoredWeapons ?? new List<StoredWeapon>();
            selectedIndex = 0;
            selectedCategory = WeaponCategory.CustomLoadouts;
            isStoreMode = true;
            lastInputTime = DateTime.Now;
            currentMenuState = MenuState.CategoryMenu;
        }

        /// <summary>
        /// Entry point to retrieve mode, also called to return after each retrieval. With neither
        /// weapons nor loadouts stored, it posts a ticker and closes the trunk, so taking the last
        /// item ends the session. Loadouts alone are enough to keep the menu open.
        /// </summary>
        private void InitiateCategoryMenu()
        {
            string plateNumber = currentVehicle.Mods.LicensePlate.Trim();
            WeaponManifest manifest = LoadManifest(plateNumber);

            // Allow opening menu if EITHER weapons OR loadouts exist
            bool hasWeapons = manifest.StoredWeapons != null && manifest.StoredWeapons.Count > 0;
            bool hasLoadouts = manifest.Loadouts != null && manifest.Loadouts.Count > 0;

            if (!hasWeapons && !hasLoadouts)
            {
                GTA.UI.Notification.PostTicker("~r~No weapons stored in trunk", false, true);
                CloseInteraction();
                return;
            }

            fullManifest = manifest.StoredWeapons;
            selectedIndex = 0;
            selectedCategory = WeaponCategory.Melee;
            isStoreMode = false;
            lastInputTime = DateTime.Now;
            currentMenuState = MenuState.CategoryMenu;
        }

        /// <summary>
        /// Rebuilds the category list every frame from isStoreMode and fullManifest.
        /// HandleCategoryMenuInput builds the same list, and the two must stay identical or confirm
        /// will act on a row other than the highlighted one. In retrieve mode with no can stored,
        /// Custom Loadouts is row 0, Melee row 1, Heavy row 9 and Ammo Refill row 10.
        /// </summary>
        private void ShowCategoryMenu()
        {
            string header = isStoreMode ? "=== STORE OPTIONS ===" : "=== RETRIEVE OPTIONS ===";
            DrawText(0.5f, 0.2f, 0.6f, 0, 255, 255, 100, header);

            float yPos = 0.28f;
            List<WeaponCategory> categoryList = new List<WeaponCategory>();
            
            if (isStoreMode)
            {
                // Store mode: Only show Single Weapon and Custom Loadouts
                categoryList.Add(WeaponCategory.SingleWeapon);
                categoryList.Add(WeaponCategory.CustomLoadouts);
            }
            else
            {
                // Retrieve mode: All categories except Single Weapon
                WeaponCategory[] allCategories = (WeaponCategory[])Enum.GetValues(typeof(WeaponCategory));
                foreach (var category in allCategories)
                {
                    if (category == WeaponCategory.SingleWeapon)
                        continue; // Skip Single Weapon in retrieve mode
                    
                    if (category == WeaponCategory.PetrolCan)
                    {
                        // Only show Jerry Can if one exists in manifest
                        if (fullManifest.Any(w => w.WeaponHash == WeaponHash.PetrolCan.ToString()))
                        {
                            categoryList.Add(category);
                        }
                        continue;
                    }
                    
                    categoryList.Add(category);
                }
            }

            // Rows step down 0.05 of screen height from 0.28, so the eleventh retrieve row sits at
            // 0.78, above the hint line at 0.9.
            for (int i = 0; i < categoryList.Count; i++)
            {
                string categoryName = GetCategoryDisplayName(categoryList[i]);
                bool isSelected = (selectedIndex == i);

                if (isSelected)
                    DrawText(0.5f, yPos, menuTextScale, 0, 100, 255, 100, "> " + categoryName);
                else
                    DrawText(0.5f, yPos, menuTextScale, 0, 200, 200, 200, " " + categoryName);

                yPos += 0.05f;
            }

            string confirmButton = GetControllerButtonName(menuConfirmControl);
            string cancelButton = GetControllerButtonName(menuCancelControl);
            
            DrawText(0.5f, 0.9f, 0.4f, 0, 100, 255, 100, 
                $"Select: ~r~{menuConfirmKey}~g~/~r~{confirmButton}~g~ | Cancel: ~r~{menuCancelKey}~g~/~r~{cancelButton}");
        }

        /// <summary>
        /// Handles input for both modes. Back closes the trunk outright, while cancel returns to
        /// the main prompt. The row list must be built exactly as ShowCategoryMenu builds it,
        /// because selectedIndex indexes into it.
        /// </summary>
        private void HandleCategoryMenuInput()
        {
            if ((DateTime.Now - lastInputTime).TotalMilliseconds < INPUT_DELAY_MS) return;
            
            if (Game.IsControlJustPressed(Control.FrontendPause) || IsKeyJustPressed(menuBackKey))
            {
                CloseInteraction();
                return;
            }
            
            // Build the same category list as ShowCategoryMenu
            List<WeaponCategory> availableCategories = new List<WeaponCategory>();
            
            if (isStoreMode)
            {
                // Store mode: Only show Single Weapon and Custom Loadouts
                availableCategories.Add(WeaponCategory.SingleWeapon);
                availableCategories.Add(WeaponCategory.CustomLoadouts);
            }
            else
            {
                // Retrieve mode: All categories except Single Weapon
                WeaponCategory[] allCategories = (WeaponCategory[])Enum.GetValues(typeof(WeaponCategory));
                foreach (var category in allCategories)
                {
                    if (category == WeaponCategory.SingleWeapon)
                        continue;
                    
                    if (category == WeaponCategory.PetrolCan)
                    {
                        if (fullManifest.Any(w => w.WeaponHash == WeaponHash.PetrolCan.ToString()))
                        {
                            availableCategories.Add(category);
                        }
                        continue;
                    }
                    
                    availableCategories.Add(category);
                }
            }
            
            // Up and down wrap with modulo, and adding Count first keeps the result non-negative:
            // index 0 with 11 rows gives (0 - 1 + 11) % 11 = 10.
            if (Game.IsControlJustPressed(menuUpControl) || IsKeyJustPressed(menuUpKey))
            {
                selectedIndex = (selectedIndex - 1 + availableCategories.Count) % availableCategories.Count;
                lastInputTime = DateTime.Now;
            }
            else if (Game.IsControlJustPressed(menuDownControl) || IsKeyJustPressed(menuDownKey))
            {
                selectedIndex = (selectedIndex + 1) % availableCategories.Count;
                lastInputTime = DateTime.Now;
            }
            else if (Game.IsControlJustPressed(menuConfirmControl) || IsKeyJustPressed(menuConfirmKey))
            {
                selectedCategory = availableCategories[selectedIndex];
                lastInputTime = DateTime.Now;

                // Custom Loadouts opens the slot list in either mode, and any other store-mode row
                // stores the held weapon. In retrieve mode, Jerry Can retrieves at once, Ammo
                // Refill opens the type menu, and every other row opens a filtered weapon list.
                if (selectedCategory == WeaponCategory.CustomLoadouts)
                {
                    isStoringLoadout = isStoreMode; // Only set true if we're in store mode
                    InitiateLoadoutMenu();
                }
                else if (selectedCategory == WeaponCategory.SingleWeapon)
                {
                    PerformStoreWeapon();
                }
                else if (isStoreMode)
                {
                    PerformStoreWeapon();
                }
                else if (selectedCategory == WeaponCategory.PetrolCan)
                {
                    PerformRetrieveJerryCan();
                }
                else if (selectedCategory == WeaponCategory.AmmoRefill)
                {
                    InitiateAmmoTypeMenu();
                }
                else
                {
                    InitiateWeaponList(selectedCategory, false);
                }
            }
            else if (Game.IsControlJustPressed(menuCancelControl) || IsKeyJustPressed(menuCancelKey))
            {
                // The main prompt re-reads the equipped weapon, so returning there can switch
                // between store and retrieve if the player changed weapons.
                currentMenuState = MenuState.MainPrompt;
                lastInputTime = DateTime.Now;
            }
        }

        /// <summary>
        /// Shared by the weapon and ammo lists. isAmmoMode selects refill entries instead of main
        /// entries and the AmmoList screen instead of WeaponList. An empty result posts a ticker
        /// and leaves the state unchanged, so the calling menu stays open.
        /// </summary>
        private void InitiateWeaponList(WeaponCategory category, bool isAmmoMode)
        {
            List<StoredWeapon> filteredWeapons = FilterWeaponsByCategory(fullManifest, category, isAmmoMode);
            
            if (isAmmoMode)
            {
                filteredWeapons = filteredWeapons.Where(w => w.WeaponHash != WeaponHash.StunGun.ToString()).ToList();
            }

            if (filteredWeapons.Count == 0)
            {
                GTA.UI.Notification.PostTicker($"~r~No {GetCategoryDisplayName(category).ToLower()} stored", false, true);
                return;
            }

            currentWeaponList = filteredWeapons;
            selectedIndex = 0;
            lastInputTime = DateTime.Now;
            currentMenuState = isAmmoMode ? MenuState.AmmoList : MenuState.WeaponList;
        }

        /// <summary>
        /// Pages by WEAPONS_PER_PAGE, with the page derived from selectedIndex, so moving past a
        /// page edge scrolls. With 12 items and index 10, pageStart is 10 and pageEnd is 12, so
        /// only the "More above" marker appears.
        /// </summary>
        private void ShowWeaponList()
        {
            int totalItems = currentWeaponList.Count;
            int pageStart = (selectedIndex / WEAPONS_PER_PAGE) * WEAPONS_PER_PAGE;
            int pageEnd = Math.Min(pageStart + WEAPONS_PER_PAGE, totalItems);

            string categoryName = GetCategoryDisplayName(selectedCategory).ToUpper();
            DrawText(0.5f, 0.2f, 0.6f, 0, 255, 255, 100, $"=== SELECT {categoryName} ===");

            if (pageStart > 0)
                DrawText(0.5f, 0.27f, 0.35f, 0, 150, 150, 150, "^ More above ^");

            float yPos = 0.3f;

            for (int i = pageStart; i < pageEnd; i++)
            {
                StoredWeapon storedWeapon = currentWeaponList[i];
                string weaponName = GetWeaponDisplayName(storedWeapon.WeaponHash);
                bool isMelee = (storedWeapon.WeaponHash == WeaponHash.StunGun.ToString() || IsMeleeWeapon(storedWeapon.WeaponGroupHash));
                
                string displayText = isMelee ? weaponName : $"{weaponName} ({storedWeapon.Ammo})";
                bool isSelected = (i == selectedIndex);

                if (isSelected)
                    DrawText(0.5f, yPos, menuTextScale, 0, 100, 255, 100, "> " + displayText);
                else
                    DrawText(0.5f, yPos, menuTextScale, 0, 200, 200, 200, " " + displayText);

                yPos += 0.05f;
            }

            if (pageEnd < totalItems)
                DrawText(0.5f, yPos + 0.01f, 0.35f, 0, 150, 150, 150, "v More below v");

            DrawText(0.5f, yPos + 0.05f, 0.4f, 0, 150, 150, 150, $"[{selectedIndex + 1}/{totalItems}]");

            string confirmButton = GetControllerButtonName(menuConfirmControl);
            string cancelButton = GetControllerButtonName(menuCancelControl);
            
            DrawText(0.5f, 0.9f, 0.4f, 0, 100, 255, 100, 
                $"Select: ~r~{menuConfirmKey}~g~/~r~{confirmButton}~g~ | Cancel: ~r~{menuCancelKey}~g~/~r~{cancelButton}");
        }

        /// <summary>
        /// Confirm retrieves the highlighted entry. Cancel restores the cursor to this category's
        /// row through GetCategoryIndex, so the user lands on the row they came from.
        /// </summary>
        private void HandleWeaponListInput()
        {
            if ((DateTime.Now - lastInputTime).TotalMilliseconds < INPUT_DELAY_MS) return;

            if (Game.IsControlJustPressed(Control.FrontendPause) || IsKeyJustPressed(menuBackKey))
            {
                CloseInteraction();
                return;
            }
            
            if (Game.IsControlJustPressed(menuUpControl) || IsKeyJustPressed(menuUpKey))
            {
                // With a single item, both directions leave the index at 0.
                selectedIndex = (selectedIndex - 1 + currentWeaponList.Count) % currentWeaponList.Count;
                lastInputTime = DateTime.Now;
            }
            else if (Game.IsControlJustPressed(menuDownControl) || IsKeyJustPressed(menuDownKey))
            {
                selectedIndex = (selectedIndex + 1) % currentWeaponList.Count;
                lastInputTime = DateTime.Now;
            }
            else if (Game.IsControlJustPressed(menuConfirmControl) || IsKeyJustPressed(menuConfirmKey))
            {
                lastInputTime = DateTime.Now;
                // PerformRetrieveWeapon returns to the category menu afterwards, not to this list.
                PerformRetrieveWeapon(selectedIndex);
            }
            else if (Game.IsControlJustPressed(menuCancelControl) || IsKeyJustPressed(menuCancelKey))
            {
                currentMenuState = MenuState.CategoryMenu;
                selectedIndex = GetCategoryIndex(selectedCategory);
                lastInputTime = DateTime.Now;
            }
        }

        /// <summary>
        /// Starts on Pistol, the first of the seven ammo types. Melee, Throwable and Jerry Can have
        /// no rows here.
        /// </summary>
        private void InitiateAmmoTypeMenu()
        {
            selectedIndex = 0;
            ammoTypeCategory = WeaponCategory.Pistol;
            lastInputTime = DateTime.Now;
            currentMenuState = MenuState.AmmoTypeMenu;
        }

        /// <summary>
        /// Its type array must match the ones in HandleAmmoTypeMenuInput and in the IndexOf call of
        /// HandleAmmoListInput, since all three map selectedIndex to the same type.
        /// </summary>
        private void ShowAmmoTypeMenu()
        {
            DrawText(0.5f, 0.2f, 0.6f, 0, 255, 255, 100, "=== AMMO REFILL - SELECT TYPE ===");

            float yPos = 0.28f;
            WeaponCategory[] ammoCategories = {
                WeaponCategory.Pistol,
                WeaponCategory.Shotgun,
                WeaponCategory.MachineGun,
                WeaponCategory.SMG,
                WeaponCategory.AssaultRifle,
                WeaponCategory.Sniper,
                WeaponCategory.Heavy
            };

            for (int i = 0; i < ammoCategories.Length; i++)
            {
                string categoryName = GetCategoryDisplayName(ammoCategories[i]);
                bool isSelected = (selectedIndex == i);

                if (isSelected)
                    DrawText(0.5f, yPos, menuTextScale, 0, 100, 255, 100, "> " + categoryName);
                else
                    DrawText(0.5f, yPos, menuTextScale, 0, 200, 200, 200, " " + categoryName);

                yPos += 0.05f;
            }

            string confirmButton = GetControllerButtonName(menuConfirmControl);
            string cancelButton = GetControllerButtonName(menuCancelControl);
            
            DrawText(0.5f, 0.9f, 0.4f, 0, 100, 255, 100, 
                $"Select: ~r~{menuConfirmKey}~g~/~r~{confirmButton}~g~ | Cancel: ~r~{menuCancelKey}~g~/~r~{cancelButton}");
        }

        private void HandleAmmoTypeMenuInput()
        {
            if ((DateTime.Now - lastInputTime).TotalMilliseconds < INPUT_DELAY_MS) return;

            if (Game.IsControlJustPressed(Control.FrontendPause) || IsKeyJustPressed(menuBackKey))
            {
                CloseInteraction();
                return;
            }
            
            WeaponCategory[] ammoCategories = {
                WeaponCategory.Pistol, WeaponCategory.Shotgun, WeaponCategory.MachineGun,
                WeaponCategory.SMG, WeaponCategory.AssaultRifle, WeaponCategory.Sniper, WeaponCategory.Heavy
            };

            if (Game.IsControlJustPressed(menuUpControl) || IsKeyJustPressed(menuUpKey))
            {
                selectedIndex = (selectedIndex - 1 + ammoCategories.Length) % ammoCategories.Length;
                lastInputTime = DateTime.Now;
            }
            else if (Game.IsControlJustPressed(menuDownControl) || IsKeyJustPressed(menuDownKey))
            {
                selectedIndex = (selectedIndex + 1) % ammoCategories.Length;
                lastInputTime = DateTime.Now;
            }
            else if (Game.IsControlJustPressed(menuConfirmControl) || IsKeyJustPressed(menuConfirmKey))
            {
                // The list that follows shows only refill entries of this type. If there are none,
                // a ticker appears and this menu stays open.
                ammoTypeCategory = ammoCategories[selectedIndex];
                lastInputTime = DateTime.Now;
                InitiateWeaponList(ammoTypeCategory, true);
            }
            else if (Game.IsControlJustPressed(menuCancelControl) || IsKeyJustPressed(menuCancelKey))
            {
                currentMenuState = MenuState.CategoryMenu;
                // Returns to the Ammo Refill row, which GetCategoryIndex computes from the current
                // manifest: 10 with no can stored, 11 with one.
                selectedIndex = GetCategoryIndex(WeaponCategory.AmmoRefill);
                lastInputTime = DateTime.Now;
            }
        }

        /// <summary>
        /// Pages like ShowWeaponList, but the highlighted row gets a second line with the player's
        /// current count and capacity for that ammo type, queried through natives. That row
        /// advances by 0.08 instead of 0.05, which pushes the rows below it further down.
        /// </summary>
        private void ShowAmmoList()
        {
            int totalItems = currentWeaponList.Count;
            int pageStart = (selectedIndex / WEAPONS_PER_PAGE) * WEAPONS_PER_PAGE;
            int pageEnd = Math.Min(pageStart + WEAPONS_PER_PAGE, totalItems);

            string categoryName = GetCategoryDisplayName(ammoTypeCategory).ToUpper();
            DrawText(0.5f, 0.15f, 0.6f, 0, 255, 255, 100, $"=== {categoryName} AMMO ===");

            if (pageStart > 0)
                DrawText(0.5f, 0.22f, 0.35f, 0, 150, 150, 150, "^ More above ^");

            float yPos = 0.25f;
            Ped player = Game.Player.Character;

            for (int i = pageStart; i < pageEnd; i++)
            {
                StoredWeapon storedWeapon = currentWeaponList[i];
                string weaponName = GetWeaponDisplayName(storedWeapon.WeaponHash);
                string displayText = $"{weaponName} ({storedWeapon.Ammo} available)";
                bool isSelected = (i == selectedIndex);

                if (isSelected)
                {
                    DrawText(0.5f, yPos, menuTextScale, 0, 100, 255, 100, "> " + displayText);
                    
                    WeaponHash weaponHash;
                    // An entry whose hash text no longer parses as a WeaponHash shows "Unable to
                    // check" without querying the game.
                    if (Enum.TryParse<WeaponHash>(storedWeapon.WeaponHash, out weaponHash))
                    {
                        try
                        {
                            Hash ammoTypeHash = Function.Call<Hash>(Hash.GET_PED_AMMO_TYPE_FROM_WEAPON, player, (uint)weaponHash);
                            int playerAmmo = Function.Call<int>(Hash.GET_PED_AMMO_BY_TYPE, player, ammoTypeHash);
                            OutputArgument maxAmmoArg = new OutputArgument();
                            bool gotMaxAmmo = Function.Call<bool>(Hash.GET_MAX_AMMO_BY_TYPE, player, ammoTypeHash, maxAmmoArg);
                            // If the capacity query fails, 0 is shown as the maximum and drawing
                            // continues.
                            int maxAmmo = gotMaxAmmo ? maxAmmoArg.GetResult<int>() : 0;
                            
                            DrawText(0.5f, yPos + 0.04f, 0.35f, 0, 150, 200, 255, $"You have: {playerAmmo}/{maxAmmo}");
                        }
                        catch
                        {
                            DrawText(0.5f, yPos + 0.04f, 0.35f, 0, 255, 150, 150, "Unable to check");
                        }
                    }
                    else
                    {
                        DrawText(0.5f, yPos + 0.04f, 0.35f, 0, 255, 150, 150, "Unable to check");
                    }
                    
                    yPos += 0.08f;
                }
                else
                {
                    DrawText(0.5f, yPos, menuTextScale, 0, 200, 200, 200, " " + displayText);
                    yPos += 0.05f;
                }
            }

            if (pageEnd < totalItems)
                DrawText(0.5f, yPos + 0.01f, 0.35f, 0, 150, 150, 150, "v More below v");

            DrawText(0.5f, yPos + 0.05f, 0.4f, 0, 150, 150, 150, $"[{selectedIndex + 1}/{totalItems}]");

            string confirmButton = GetControllerButtonName(menuConfirmControl);
            string cancelButton = GetControllerButtonName(menuCancelControl);
            
            DrawText(0.5f, 0.9f, 0.4f, 0, 100, 255, 100, 
                $"Select: ~r~{menuConfirmKey}~g~/~r~{confirmButton}~g~ | Cancel: ~r~{menuCancelKey}~g~/~r~{cancelButton}");
        }

        /// <summary>
        /// Confirm tops up ammo from the refill entry. Cancel goes back one level to the type menu,
        /// not to the category menu.
        /// </summary>
        private void HandleAmmoListInput()
        {
            if ((DateTime.Now - lastInputTime).TotalMilliseconds < INPUT_DELAY_MS) return;

            if (Game.IsControlJustPressed(Control.FrontendPause) || IsKeyJustPressed(menuBackKey))
            {
                CloseInteraction();
                return;
            }
            
            if (Game.IsControlJustPressed(menuUpControl) || IsKeyJustPressed(menuUpKey))
            {
                selectedIndex = (selectedIndex - 1 + currentWeaponList.Count) % currentWeaponList.Count;
                lastInputTime = DateTime.Now;
            }
            else if (Game.IsControlJustPressed(menuDownControl) || IsKeyJustPressed(menuDownKey))
            {
                selectedIndex = (selectedIndex + 1) % currentWeaponList.Count;
                lastInputTime = DateTime.Now;
            }
            else if (Game.IsControlJustPressed(menuConfirmControl) || IsKeyJustPressed(menuConfirmKey))
            {
                lastInputTime = DateTime.Now;
                PerformRetrieveAmmo(selectedIndex);
            }
            else if (Game.IsControlJustPressed(menuCancelControl) || IsKeyJustPressed(menuCancelKey))
            {
                currentMenuState = MenuState.AmmoTypeMenu;
                // Recovers the type-menu row from ammoTypeCategory; Sniper, for example, gives
                // index 5.
                selectedIndex = Array.IndexOf(new[] { WeaponCategory.Pistol, WeaponCategory.Shotgun, 
                    WeaponCategory.MachineGun, WeaponCategory.SMG, WeaponCategory.AssaultRifle, 
                    WeaponCategory.Sniper, WeaponCategory.Heavy }, ammoTypeCategory);
                lastInputTime = DateTime.Now;
            }
        }

        /// <summary>
        /// Carry limit for throwables, used only by PerformRetrieveWeapon to cap how many are
        /// handed back. Throwables not listed fall back to 25.
        /// </summary>
        private int GetThrowableMaxCapacity(WeaponHash weaponHash)
        {
            switch (weaponHash)
            {
                case WeaponHash.Grenade:
                case WeaponHash.StickyBomb:
                case WeaponHash.Molotov:
                case WeaponHash.Flare:
                case WeaponHash.BZGas:
                case WeaponHash.SmokeGrenade:
                    return 25;
                case WeaponHash.ProximityMine:
                    return 5;
                case WeaponHash.PipeBomb:
                    return 10;
                default:
                    return 25;
            }
        }

        // ==================== CUSTOM LOADOUT METHODS ====================

        private void InitiateLoadoutMenu()
        {
            // Slots 1 to 30 always appear as rows whether or not anything is saved in them, and
            // the cursor starts on Loadout 1.
            selectedIndex = 0;
            currentMenuState = MenuState.LoadoutMenu;
            lastInputTime = DateTime.Now;
        }

        /// <summary>
        /// Shows 30 fixed slots in two pages of 15, with the page chosen from selectedIndex. Index
        /// 17 selects the second page, rows 15 to 29, labelled Loadout 16 to 30. Slot contents are
        /// not read here, so empty and filled slots look the same.
        /// </summary>
        private void ShowLoadoutMenu()
        {
            string header = isStoringLoadout 
                ? "=== STORE LOADOUT ===" 
                : "=== RETRIEVE LOADOUT ===";
            
            DrawText(0.5f, 0.2f, 0.6f, 0, 255, 255, 100, header);

            float yPos = 0.26f;
            
            // Show current page of 15 loadouts
            int currentPage = selectedIndex / 15;
            int pageStart = currentPage * 15;
            int pageEnd = Math.Min(pageStart + 15, 30);

            for (int i = pageStart; i < pageEnd; i++)
            {
                bool isSelected = (selectedIndex == i);
                string loadoutText = $"Loadout {i + 1}";

                if (isSelected)
                    DrawText(0.5f, yPos, menuTextScale, 0, 100, 255, 100, "> " + loadoutText);
                else
                    DrawText(0.5f, yPos, menuTextScale, 0, 200, 200, 200, "  " + loadoutText);

                // Rows step 0.038, so fifteen rows starting at 0.26 end near 0.79, clear of the
                // page line at 0.85.
                yPos += 0.038f;
            }

            int totalPages = 2;
            DrawText(0.5f, 0.85f, 0.45f, 0, 200, 200, 200, $"Page {currentPage + 1}/{totalPages}");

            string confirmButton = GetControllerButtonName(menuConfirmControl);
            string cancelButton = GetControllerButtonName(menuCancelControl);
            
            DrawText(0.5f, 0.9f, 0.4f, 0, 100, 255, 100, 
                $"Select: ~r~{menuConfirmKey}~g~/~r~{confirmButton}~g~ | Cancel: ~r~{menuCancelKey}~g~/~r~{cancelButton}");
        }

        /// <summary>
        /// Both back and cancel return to the category menu on the Custom Loadouts row. That row is
        /// 1 in store mode, and in retrieve mode GetCategoryIndex returns 0 for it.
        /// </summary>
        private void HandleLoadoutMenuInput()
        {
            if ((DateTime.Now - lastInputTime).TotalMilliseconds < INPUT_DELAY_MS) return;
            
            if (Game.IsControlJustPressed(Control.FrontendPause) || IsKeyJustPressed(menuBackKey))
            {
                currentMenuState = MenuState.CategoryMenu;
                // Custom Loadouts is the second store option
                selectedIndex = isStoreMode ? 1 : GetCategoryIndex(WeaponCategory.CustomLoadouts);
                lastInputTime = DateTime.Now;
                return;
            }

            if (Game.IsControlJustPressed(menuUpControl) || IsKeyJustPressed(menuUpKey))
            {
                // Wraps across all 30 slots, so pressing up on Loadout 1 lands on Loadout 30 on
                // the second page.
                selectedIndex = (selectedIndex - 1 + 30) % 30;
                lastInputTime = DateTime.Now;
            }
            else if (Game.IsControlJustPressed(menuDownControl) || IsKeyJustPressed(menuDownKey))
            {
                selectedIndex = (selectedIndex + 1) % 30;
                lastInputTime = DateTime.Now;
            }
            else if (Game.IsControlJustPressed(menuConfirmControl) || IsKeyJustPressed(menuConfirmKey))
            {
                selectedLoadoutNumber = selectedIndex + 1;
                lastInputTime = DateTime.Now;
                
                // Check if storing and loadout exists
                if (isStoringLoadout)
                {
                    string plateNumber = currentVehicle.Mods.LicensePlate.Trim();
                    WeaponManifest manifest = LoadManifest(plateNumber);
                    
                    // Slots are matched by LoadoutNumber, not by list position. A slot that exists
                    // but holds no weapons counts as empty and skips the overwrite warning.
                    var existingLoadout = manifest.Loadouts.FirstOrDefault(l => l.LoadoutNumber == selectedLoadoutNumber);
                    
                    if (existingLoadout != null && existingLoadout.Weapons != null && existingLoadout.Weapons.Count > 0)
                    {
                        // Show overwrite warning
                        currentMenuState = MenuState.LoadoutOverwriteWarning;
                    }
                    else
                    {
                        // Empty or new loadout - show normal confirm
                        currentMenuState = MenuState.LoadoutConfirm;
                    }
                }
                else
                {
                    // Retrieving - show normal confirm
                    selectedIndex = 0;
                    currentMenuState = MenuState.LoadoutConfirm;
                }
            }
            else if (Game.IsControlJustPressed(menuCancelControl) || IsKeyJustPressed(menuCancelKey))
            {
                currentMenuState = MenuState.CategoryMenu;
                selectedIndex = isStoreMode ? 1 : GetCategoryIndex(WeaponCategory.CustomLoadouts);
                lastInputTime = DateTime.Now;
            }
        }

        /// <summary>
        /// In retrieve mode it loads the manifest from disk every frame to list the slot's
        /// contents. The page shown is selectedIndex / LOADOUT_PREVIEW_PER_PAGE: with 23 weapons
        /// and index 20 it lists items 20 to 22, labelled page 3/3.
        /// </summary>
        private void ShowLoadoutConfirm()
        {
            if (isStoringLoadout)
            {
                DrawText(0.5f, 0.3f, 0.6f, 0, 255, 255, 100, $"=== LOADOUT {selectedLoadoutNumber} ===");
                DrawText(0.5f, 0.4f, menuTextScale, 0, 200, 200, 200, "Store All Weapons?");
            }
            else
            {
                // Get the loadout BEFORE drawing to show contents
                string plateNumber = currentVehicle.Mods.LicensePlate.Trim();
                WeaponManifest manifest = LoadManifest(plateNumber);
                var loadout = manifest.Loadouts.FirstOrDefault(l => l.LoadoutNumber == selectedLoadoutNumber);
                
                DrawText(0.5f, 0.2f, 0.6f, 0, 255, 255, 100, $"=== LOADOUT {selectedLoadoutNumber} ===");
                
                float yPos = 0.30f;
                
                // Display the actual contents of the loadout
                if (loadout == null || loadout.Weapons == null || loadout.Weapons.Count == 0)
                {
                    DrawText(0.5f, yPos, menuTextScale, 0, 200, 200, 200, "Empty");
                }
                else
                {
                    // Use the same pagination as the display menu
                    int pageStart = (selectedIndex / LOADOUT_PREVIEW_PER_PAGE) * LOADOUT_PREVIEW_PER_PAGE;
                    int pageEnd = Math.Min(pageStart + LOADOUT_PREVIEW_PER_PAGE, loadout.Weapons.Count);
                    
                    for (int i = pageStart; i < pageEnd; i++)
                    {
                        StoredWeapon storedWeapon = loadout.Weapons[i];
                        string weaponName = GetWeaponDisplayName(storedWeapon.WeaponHash);
                        // GetWeaponDisplayName lowercases and title-cases the enum name, turning
                        // PetrolCan into Petrolcan, so the label is replaced here to match the
                        // category name.
                        if (weaponName.Equals("Petrolcan", StringComparison.OrdinalIgnoreCase))
                            weaponName = "Jerry Can";
                        
                        // Skip ammo display for Stun Gun, Jerry Can and melee weapons
                        bool isStunGun = storedWeapon.WeaponHash == WeaponHash.StunGun.ToString();
                        bool isJerryCan = storedWeapon.WeaponHash == WeaponHash.PetrolCan.ToString();
                        bool isMelee = IsMeleeWeapon(storedWeapon.WeaponGroupHash);
                        
                        string displayText;
                        if (isMelee || isStunGun || isJerryCan)
                        {
                            displayText = $"{weaponName}";
                        }
                        else
                        {
                            displayText = $"{weaponName} | {storedWeapon.Ammo} rounds";
                        }
                        
                        DrawText(0.5f, yPos, menuTextScale, 0, 200, 200, 200, displayText);
                        // Preview rows step 0.04, so ten rows starting at 0.30 end at 0.66, above
                        // the page line at 0.75.
                        yPos += 0.04f;
                    }
                    
                    // Show page indicator if there are more items
                    if (loadout.Weapons.Count > LOADOUT_PREVIEW_PER_PAGE)
                    {
                        int currentPage = (selectedIndex / LOADOUT_PREVIEW_PER_PAGE) + 1;
                        int totalPages = (int)Math.Ceiling(loadout.Weapons.Count / (double)LOADOUT_PREVIEW_PER_PAGE);
                        DrawText(0.5f, 0.75f, 0.45f, 0, 200, 200, 200, $"Page {currentPage}/{totalPages}");
                    }
                }
                
                DrawText(0.5f, 0.82f, menuTextScale, 0, 200, 200, 200, "Do you wish to retrieve this loadout?");
            }

            string confirmButton = GetControllerButtonName(menuConfirmControl);
            string cancelButton = GetControllerButtonName(menuCancelControl);
            DrawText(0.5f, 0.9f, 0.4f, 0, 100, 255, 100, $"Yes: ~r~{menuConfirmKey}~g~/~r~{confirmButton}~g~ | No: ~r~{menuCancelKey}~g~/~r~{cancelButton}");
        }

        /// <summary>
        /// In retrieve mode, up and down turn preview pages by moving selectedIndex ten at a time,
        /// clamped to the list. With 23 weapons, pressing down from 10 gives 20, and pressing again
        /// gives min(22, 30) = 22, still on page 3. Returning after a page turn stops the same tick
        /// from also reading confirm or cancel.
        /// </summary>
        private void HandleLoadoutConfirmInput()
        {
            if ((DateTime.Now - lastInputTime).TotalMilliseconds < INPUT_DELAY_MS) return;
            
            // Handle navigation for retrieving (browsing loadout contents)
            if (!isStoringLoadout)
            {
                string plateNumber = currentVehicle.Mods.LicensePlate.Trim();
                WeaponManifest manifest = LoadManifest(plateNumber);
                var loadout = manifest.Loadouts.FirstOrDefault(l => l.LoadoutNumber == selectedLoadoutNumber);
                
                // Only allow navigation if there are more than 1 page
                if (loadout != null && loadout.Weapons != null && loadout.Weapons.Count > LOADOUT_PREVIEW_PER_PAGE)
                {
                    if (Game.IsControlJustPressed(menuUpControl) || IsKeyJustPressed(menuUpKey))
                    {
                        selectedIndex = Math.Max(0, selectedIndex - LOADOUT_PREVIEW_PER_PAGE);
                        lastInputTime = DateTime.Now;
                        return;
                    }
                    else if (Game.IsControlJustPressed(menuDownControl) || IsKeyJustPressed(menuDownKey))
                    {
                        selectedIndex = Math.Min(loadout.Weapons.Count - 1, selectedIndex + LOADOUT_PREVIEW_PER_PAGE);
                        lastInputTime = DateTime.Now;
                        return;
                    }
                }
            }
            
            if (Game.IsControlJustPressed(menuConfirmControl) || IsKeyJustPressed(menuConfirmKey))
            {
                lastInputTime = DateTime.Now;
                if (isStoringLoadout)
                {
                    PerformStoreLoadout();
                }
                else
                {
                    PerformRetrieveLoadout();
                }
            }
            else if (Game.IsControlJustPressed(menuCancelControl) || IsKeyJustPressed(menuCancelKey))
            {
                // Cancel goes back to the slot list with the cursor on this slot.
                currentMenuState = MenuState.LoadoutMenu;
                selectedIndex = selectedLoadoutNumber - 1;
                lastInputTime = DateTime.Now;
            }
        }

        private void ShowLoadoutOverwriteWarning()
        {
            DrawText(0.5f, 0.3f, 0.6f, 0, 255, 100, 100, $"=== LOADOUT {selectedLoadoutNumber} ===");
            DrawText(0.5f, 0.4f, menuTextScale, 0, 255, 100, 100, "Loadout Not Empty!");
            DrawText(0.5f, 0.47f, menuTextScale, 0, 200, 200, 200, "Do you wish to continue?");

            string confirmButton = GetControllerButtonName(menuConfirmControl);
            string cancelButton = GetControllerButtonName(menuCancelControl);
            
            DrawText(0.5f, 0.9f, 0.4f, 0, 100, 255, 100, 
                $"Yes: ~r~{menuConfirmKey}~g~/~r~{confirmButton}~g~ | No: ~r~{menuCancelKey}~g~/~r~{cancelButton}");
        }

        /// <summary>
        /// Yes leads to the normal store confirmation rather than storing at once, so overwriting a
        /// filled slot needs two confirms.
        /// </summary>
        private void HandleLoadoutOverwriteInput()
        {
            if ((DateTime.Now - lastInputTime).TotalMilliseconds < INPUT_DELAY_MS) return;
            
            if (Game.IsControlJustPressed(menuConfirmControl) || IsKeyJustPressed(menuConfirmKey))
            {
                lastInputTime = DateTime.Now;
                currentMenuState = MenuState.LoadoutConfirm;
            }
            else if (Game.IsControlJustPressed(menuCancelControl) || IsKeyJustPressed(menuCancelKey))
            {
                currentMenuState = MenuState.LoadoutMenu;
                selectedIndex = selectedLoadoutNumber - 1;
                lastInputTime = DateTime.Now;
            }
        }

        /// <summary>
        /// Snapshots every carried weapon except unarmed, the parachute and one hash excluded by
        /// value, recording ammo, tint and active components. It then removes the player's weapons
        /// and replaces the slot's contents wholesale, so anything previously in the slot is
        /// dropped rather than merged. Unlike the single-weapon path, it does not set
        /// isInteracting.
        /// </summary>
        private void PerformStoreLoadout()
        {
            try
            {
                Ped player = Game.Player.Character;
                WeaponCollection playerWeapons = player.Weapons;
                
                List<StoredWeapon> loadoutWeapons = new List<StoredWeapon>();
                
                foreach (GTA.Weapon gameWeapon in playerWeapons)
                {
                    if (gameWeapon.Hash == WeaponHash.Unarmed) continue;
                    // Skip Parachute
                    if (gameWeapon.Hash == WeaponHash.Parachute) continue;
                    if (gameWeapon.Hash == (WeaponHash)966099553) continue;
                    
                    StoredWeapon storedWeapon = new StoredWeapon
                    {
                        WeaponHash = gameWeapon.Hash.ToString(),
                        Ammo = gameWeapon.Ammo,
                        TintIndex = (int)gameWeapon.Tint,
                        Components = new List<string>(),
                        WeaponGroupHash = GetWeaponGroupHash(gameWeapon.Hash),
                        IsRefillSlot = false
                    };
                    
                    // Only active components are recorded. On retrieval they are restored by hash
                    // name, and names that no longer parse are skipped there.
                    foreach (WeaponComponent component in gameWeapon.Components)
                    {
                        if (component.Active)
                            storedWeapon.Components.Add(component.ComponentHash.ToString());
                    }
                    
                    loadoutWeapons.Add(storedWeapon);
                }
                
                // If the player carries nothing storable, nothing is removed and no fade runs, and
                // the cursor goes back to this slot.
                if (loadoutWeapons.Count == 0)
                {
                    GTA.UI.Notification.PostTicker("~r~No weapons to store", false, true);
                    currentMenuState = MenuState.LoadoutMenu;
                    selectedIndex = selectedLoadoutNumber - 1;
                    return;
                }
                
                GTA.UI.Screen.FadeOut(fadeOutTime);
                Wait(fadeOutTime);
                
                player.Weapons.RemoveAll();
                
                // Reads the plate through the native rather than the Mods.LicensePlate used
                // elsewhere. Both are trimmed, and the trimmed text names the file.
                string currentPlateNumber = Function.Call<string>(Hash.GET_VEHICLE_NUMBER_PLATE_TEXT, currentVehicle).Trim();
                WeaponManifest storageManifest = LoadManifest(currentPlateNumber);
                
                var loadout = storageManifest.Loadouts.FirstOrDefault(l => l.LoadoutNumber == selectedLoadoutNumber);
                if (loadout == null)
                {
                    loadout = new WeaponLoadout { LoadoutNumber = selectedLoadoutNumber };
                    storageManifest.Loadouts.Add(loadout);
                }
                
                loadout.Weapons = loadoutWeapons;
                SaveManifest(storageManifest);
                
                GTA.UI.Screen.FadeIn(fadeInTime);
                GTA.UI.Notification.PostTicker($"~g~Loadout {selectedLoadoutNumber} stored ({loadoutWeapons.Count} weapons)", false, true);
                LogDebug($"Stored loadout {selectedLoadoutNumber} with {loadoutWeapons.Count} weapons");
                
                // Storing a loadout ends the session, while single-weapon stores return to the
                // main prompt.
                CloseInteraction();
            }
            catch (Exception ex)
            {
                LogDebug("ERROR storing loadout: " + ex.Message);
                GTA.UI.Notification.PostTicker("~r~Failed to store loadout", false, true);
                CloseInteraction();
            }
        }

        /// <summary>
        /// Gives back each saved weapon the player does not already carry, with its ammo, tint and
        /// components. Weapons already carried stay in the slot for a later retrieval. Entries
        /// whose hash no longer parses are neither given nor kept, so they leave the slot when it
        /// is saved.
        /// </summary>
        private void PerformRetrieveLoadout()
        {
            try
            {
                string currentPlateNumber = Function.Call<string>(Hash.GET_VEHICLE_NUMBER_PLATE_TEXT, currentVehicle).Trim();
                WeaponManifest storageManifest = LoadManifest(currentPlateNumber);
                
                var loadout = storageManifest.Loadouts.FirstOrDefault(l => l.LoadoutNumber == selectedLoadoutNumber);
                if (loadout == null || loadout.Weapons == null || loadout.Weapons.Count == 0)
                {
                    GTA.UI.Notification.PostTicker("~r~Loadout is empty", false, true);
                    currentMenuState = MenuState.LoadoutMenu;
                    selectedIndex = selectedLoadoutNumber - 1;
                    return;
                }
                
                Ped player = Game.Player.Character;
                
                GTA.UI.Screen.FadeOut(fadeOutTime);
                Wait(fadeOutTime);
                
                int weaponsGiven = 0;
                List<StoredWeapon> skippedWeapons = new List<StoredWeapon>();
                
                foreach (StoredWeapon storedWeapon in loadout.Weapons)
                {
                    WeaponHash weaponHash;
                    if (!Enum.TryParse(storedWeapon.WeaponHash, out weaponHash))
                        continue;
                    
                    if (player.Weapons.HasWeapon(weaponHash))
                    {
                        skippedWeapons.Add(storedWeapon);
                        continue;
                    }
                    
                    // Given unequipped and with the stored ammo count as it is, without the
                    // carry-limit clamp used for single retrievals.
                    player.Weapons.Give(weaponHash, storedWeapon.Ammo, false, true);
                    GTA.Weapon weapon = player.Weapons[weaponHash];
                    
                    if (weapon != null)
                    {
                        weapon.Tint = (WeaponTint)storedWeapon.TintIndex;
                        
                        if (storedWeapon.Components != null)
                        {
                            foreach (string componentHashString in storedWeapon.Components)
                            {
                                WeaponComponentHash componentHash;
                                if (Enum.TryParse(componentHashString, out componentHash))
                                {
                                    WeaponComponent component = weapon.Components[componentHash];
                                    if (component != null)
                                        component.Active = true;
                                }
                            }
                        }
                    }
                    // Counted even when the weapon could not be read back after Give.
                    weaponsGiven++;
                }
                
                // Skipped weapons stay in the loadout; delete it once none are left
                loadout.Weapons = skippedWeapons;
                if (skippedWeapons.Count == 0)
                    storageManifest.Loadouts.Remove(loadout);
                // If this leaves the whole manifest empty, SaveManifest deletes the file instead
                // of writing it.
                SaveManifest(storageManifest);
                
                GTA.UI.Screen.FadeIn(fadeInTime);
                
                string notificationText = $"~g~Retrieved {weaponsGiven} weapons";
                if (skippedWeapons.Count > 0)
                    notificationText += $" (~y~{skippedWeapons.Count} skipped~g~)";
                
                GTA.UI.Notification.PostTicker(notificationText, false, true);
                LogDebug($"Retrieved loadout {selectedLoadoutNumber}: {weaponsGiven} given, {skippedWeapons.Count} skipped");
                
                CloseInteraction();
            }
            catch (Exception ex)
            {
                LogDebug("ERROR retrieving loadout: " + ex.Message);
                GTA.UI.Notification.PostTicker("~r~Failed to retrieve loadout", false, true);
                CloseInteraction();
            }
        }

        // ==================== END CUSTOM LOADOUT METHODS ====================

        private void PerformStoreWeapon()
        {
            // The guard covers the fades and Waits below, and the finally block clears it on every
            // exit path, including the early returns.
            if (isInteracting) return;

            try
            {
                isInteracting = true;
                
                Ped player = Game.Player.Character;
                Weapon currentWeapon = player.Weapons.Current;
                
                if (currentWeapon == null || currentWeapon.Hash == WeaponHash.Unarmed)
                {
                    GTA.UI.Notification.PostTicker("~r~No weapon equipped", false, true);
                    currentMenuState = MenuState.MainPrompt;
                    return;
                }
                
                // The manifest is reloaded from disk here rather than taken from the fullManifest
                // snapshot.
                string plateNumber = currentVehicle.Mods.LicensePlate.Trim();
                WeaponManifest manifest = LoadManifest(plateNumber);
                
                uint weaponGroupHash = GetWeaponGroupHash(currentWeapon.Hash);
                bool isMelee = IsMeleeWeapon(weaponGroupHash);
                bool isThrowable = IsThrowableWeapon(weaponGroupHash);
                bool isStunGun = currentWeapon.Hash == WeaponHash.StunGun;
                bool isJerryCan = currentWeapon.Hash == WeaponHash.PetrolCan;
                int ammoToAdd = currentWeapon.Ammo;
                
                // This code keeps at most one main entry and one refill entry per weapon hash, and
                // looks each up by the IsRefillSlot flag.
                var weaponEntry = manifest.StoredWeapons.FirstOrDefault(w => 
                    w.WeaponHash == currentWeapon.Hash.ToString() && 
                    !w.IsRefillSlot);
                
                var refillEntry = manifest.StoredWeapons.FirstOrDefault(w => 
                    w.WeaponHash == currentWeapon.Hash.ToString() && 
                    w.IsRefillSlot);
                
                // Melee weapons, Stun Gun and Jerry Can take a single storage slot each
                if ((isMelee || isStunGun || isJerryCan) && weaponEntry != null)
                {
                    // A second Jerry Can is refused and stays with the player. A second melee
                    // weapon or Stun Gun is taken from the player and not stored.
                    if (isJerryCan)
                    {
                        GTA.UI.Notification.PostTicker("~r~Jerry Can already in storage!", false, true);
                        currentMenuState = MenuState.MainPrompt;
                        return;
                    }
                    
                    GTA.UI.Screen.FadeOut(fadeOutTime);
                    Wait(fadeOutTime);
                    player.Weapons.Remove(currentWeapon);
                    GTA.UI.Screen.FadeIn(fadeInTime);
                    Wait(fadeInTime);
                    
                    GTA.UI.Notification.PostTicker("~r~Storage Full! Discarding!", false, true);
                    currentMenuState = MenuState.MainPrompt;
                    return;
                }
                
                GTA.UI.Screen.FadeOut(fadeOutTime);
                Wait(fadeOutTime);
                
                // Components and tint are read from the live weapon, so they are captured before
                // the weapon is removed below.
                List<string> components = new List<string>();
                foreach (WeaponComponent component in currentWeapon.Components)
                {
                    if (component.Active)
                        components.Add(component.ComponentHash.ToString());
                }
                int tintIndex = (int)currentWeapon.Tint;
                
                // A new main entry starts at zero ammo; the amount is added further down, in
                // either the throwable path or the gun path.
                if (weaponEntry == null)
                {
                    weaponEntry = new StoredWeapon
                    {
                        WeaponHash = currentWeapon.Hash.ToString(),
                        Ammo = 0,
                        TintIndex = tintIndex,
                        Components = components,
                        WeaponGroupHash = weaponGroupHash,
                        IsRefillSlot = false
                    };
                    manifest.StoredWeapons.Add(weaponEntry);
                }
                else
                {
    // Components are replaced whenever the incoming weapon has any. A bare weapon never overwrites
    // a stored customised one, and in that case the stored tint is kept as well.
    bool hasNewComponents = components != null && components.Count > 0;
    bool hasStoredComponents = weaponEntry.Components != null && weaponEntry.Components.Count > 0;

    if (hasNewComponents && !hasStoredComponents)
    {
        weaponEntry.Components = components;
        weaponEntry.TintIndex = tintIndex;
    }
    else if (hasNewComponents && hasStoredComponents)
    {
        weaponEntry.Components = components;
        weaponEntry.TintIndex = tintIndex;
    }
    else if (!hasNewComponents && hasStoredComponents)
    {
        // Keep existing customized version, don't overwrite with basic
    }
    else
    {
        weaponEntry.TintIndex = tintIndex;
    }
                }
                
                // Throwables fill the main entry up to MAX_AMMO_STACK and leave any excess with
                // the player; they never get a refill entry. With 9990 stored and 20 carried, 9
                // are stored and 11 kept.
                if (isThrowable)
                {
                    int spaceAvailable = MAX_AMMO_STACK - weaponEntry.Ammo;
                    int ammoStored = Math.Min(ammoToAdd, spaceAvailable);
                    int ammoKept = ammoToAdd - ammoStored;
                    
                    if (ammoStored > 0)
                    {
                        weaponEntry.Ammo += ammoStored;
                        
                        if (ammoKept > 0)
                            currentWeapon.Ammo = ammoKept;
                        else
                            player.Weapons.Remove(currentWeapon);
                    }
                    else
                    {
                        // With no room at all, nothing is taken from the player. The save still
                        // runs, so a new entry or component change made above is written anyway.
                        GTA.UI.Screen.FadeIn(fadeInTime);
                        Wait(fadeInTime);
                        GTA.UI.Notification.PostTicker("~r~Storage Full! Cannot store more throwables!", false, true);
                        currentMenuState = MenuState.MainPrompt;
                        SaveManifest(manifest);
                        return;
                    }
                    
                    SaveManifest(manifest);
                    GTA.UI.Screen.FadeIn(fadeInTime);
                    Wait(fadeInTime);
                    
                    if (ammoStored == ammoToAdd)
                        GTA.UI.Notification.PostTicker($"~g~Stored {ammoStored} throwables", false, true);
                    else
                        GTA.UI.Notification.PostTicker($"~g~Stored {ammoStored} throwables | {ammoKept} kept", false, true);
                        
                    currentMenuState = MenuState.MainPrompt;
                    return;
                }
                
                // Gun path. The new main total is computed first, and refill ammo is then pulled
                // back into the main entry while there is room, so the main entry fills before the
                // refill entry grows.
                int spaceInStackNeeded = weaponEntry.Ammo + ammoToAdd;
                
                if (spaceInStackNeeded < MAX_AMMO_STACK && refillEntry != null && refillEntry.Ammo > 0)
                {
                    // Main 9000 plus 500 added gives 9500; a refill of 800 then moves 499 into
                    // main, making 9999, and leaves 301 in the refill.
                    int spaceInMain = MAX_AMMO_STACK - spaceInStackNeeded;
                    int moveToMain = Math.Min(spaceInMain, refillEntry.Ammo);
                    spaceInStackNeeded += moveToMain;
                    refillEntry.Ammo -= moveToMain;
                    if (refillEntry.Ammo <= 0)
                    {
                        manifest.StoredWeapons.Remove(refillEntry);
                        refillEntry = null;
                    }
                }
                
                // Ammo beyond the cap moves to the refill entry, which is created on first use
                // with no components and tint 0. Main 9900 plus 300 gives 10199, so main becomes
                // 9999 and 200 goes to the refill.
                if (spaceInStackNeeded > MAX_AMMO_STACK)
                {
                    int overflow = spaceInStackNeeded - MAX_AMMO_STACK;
                    weaponEntry.Ammo = MAX_AMMO_STACK;
                    
                    if (refillEntry == null)
                    {
                        refillEntry = new StoredWeapon
                        {
                            WeaponHash = currentWeapon.Hash.ToString(),
                            Ammo = 0,
                            TintIndex = 0,
                            Components = new List<string>(),
                            WeaponGroupHash = weaponGroupHash,
                            IsRefillSlot = true
                        };
                        manifest.StoredWeapons.Add(refillEntry);
                    }
                    
                    int refillTotal = refillEntry.Ammo + overflow;
                    
                    // When the refill entry would also pass the cap, it is set to the cap, the
                    // excess is discarded and the weapon is still removed; the ticker reports how
                    // much was lost.
                    if (refillTotal > MAX_AMMO_STACK)
                    {
                        refillEntry.Ammo = MAX_AMMO_STACK;
                        int discarded = refillTotal - MAX_AMMO_STACK;
                        
                        player.Weapons.Remove(currentWeapon);
                        SaveManifest(manifest);
                        
                        GTA.UI.Screen.FadeIn(fadeInTime);
                        Wait(fadeInTime);
                        GTA.UI.Notification.PostTicker($"~r~Storage Full! {discarded} ammo discarded!", false, true);
                        currentMenuState = MenuState.MainPrompt;
                        return;
                    }
                    else
                    {
                        refillEntry.Ammo = refillTotal;
                    }
                }
                else
                {
                    weaponEntry.Ammo = spaceInStackNeeded;
                }
                
                player.Weapons.Remove(currentWeapon);
                SaveManifest(manifest);
                
                GTA.UI.Screen.FadeIn(fadeInTime);
                Wait(fadeInTime);
                GTA.UI.Notification.PostTicker("~g~Weapon stored in trunk", false, true);
                currentMenuState = MenuState.MainPrompt;
            }
            catch (Exception ex)
            {
                LogDebug("ERROR in PerformStoreWeapon: " + ex.Message);
                GTA.UI.Notification.PostTicker("~r~Storage error", false, true);
                // A short fade-in keeps the screen from staying dark when the error occurs between
                // a fade-out and its fade-in.
                GTA.UI.Screen.FadeIn(500);
                currentMenuState = MenuState.MainPrompt;
            }
            finally
            {
                isInteracting = false;
            }
        }

        /// <summary>
        /// Retrieves from the main entry only. Guns the player already carries are refused, while
        /// throwables can be topped up. The amount given is capped: melee gets 0, throwables get
        /// GetThrowableMaxCapacity minus what is carried, and guns get the game's max ammo for that
        /// weapon. The given amount is subtracted from the entry, which is removed at zero or
        /// below, so a capped gun retrieval leaves the rest in storage.
        /// </summary>
        private void PerformRetrieveWeapon(int weaponIndex)
        {
            if (isInteracting) return;

            try
            {
                isInteracting = true;

                string plateNumber = currentVehicle.Mods.LicensePlate.Trim();
                WeaponManifest manifest = LoadManifest(plateNumber);

                // The entry highlighted in the menu supplies the hash, stored ammo, tint and
                // components; the freshly loaded manifest supplies the index that gets updated.
                StoredWeapon storedWeapon = currentWeaponList[weaponIndex];
                int manifestIndex = manifest.StoredWeapons.FindIndex(w => 
                    w.WeaponHash == storedWeapon.WeaponHash && 
                    !w.IsRefillSlot);
                
                if (manifestIndex == -1)
                {
                    GTA.UI.Notification.PostTicker("~r~Weapon not found", false, true);
                    InitiateCategoryMenu();
                    return;
                }

                WeaponHash weaponHash;
                if (!Enum.TryParse(storedWeapon.WeaponHash, out weaponHash))
                {
                    GTA.UI.Notification.PostTicker("~r~Invalid weapon", false, true);
                    InitiateCategoryMenu();
                    return;
                }

                bool isMelee = IsMeleeWeapon(storedWeapon.WeaponGroupHash);
                bool isThrowable = IsThrowableWeapon(storedWeapon.WeaponGroupHash);
                Ped player = Game.Player.Character;
                
                // The carried-weapon check skips throwables so that more can be added to a stack
                // the player already holds.
                if (!isThrowable && player.Weapons.HasWeapon(weaponHash))
                {
                    GTA.UI.Notification.PostTicker("~r~Weapon already equipped", false, true);
                    InitiateCategoryMenu();
                    return;
                }
                
                if (isThrowable)
                {
                    int throwableMaxCapacity = GetThrowableMaxCapacity(weaponHash);
                    int currentPlayerAmmo = player.Weapons[weaponHash]?.Ammo ?? 0;
                    // Carrying 20 of a throwable capped at 25 leaves 5 free, and a result of 0 or
                    // less refuses the retrieval before any fade.
                    int spaceAvailableInPlayer = throwableMaxCapacity - currentPlayerAmmo;

                    if (spaceAvailableInPlayer <= 0)
                    {
                        GTA.UI.Notification.PostTicker("~r~You're already carrying the maximum!", false, true);
                        InitiateCategoryMenu();
                        return;
                    }
                }

                GTA.UI.Screen.FadeOut(fadeOutTime);
                Wait(fadeOutTime);

                int ammoToGive;
                
                if (isMelee)
                {
                    ammoToGive = 0;
                }
                else if (isThrowable)
                {
                    int throwableMaxCapacity = GetThrowableMaxCapacity(weaponHash);
                    int currentPlayerAmmo = player.Weapons[weaponHash]?.Ammo ?? 0;
                    int spaceAvailable = throwableMaxCapacity - currentPlayerAmmo;
                    ammoToGive = Math.Min(storedWeapon.Ammo, spaceAvailable);
                }
                else
                {
                    try
                    {
                        OutputArgument maxAmmoArg = new OutputArgument();
                        bool gotMaxAmmo = Function.Call<bool>(Hash.GET_MAX_AMMO, player, (uint)weaponHash, maxAmmoArg);
                        // When the max-ammo query fails, 1000 is used as the carry limit. With
                        // 2500 stored and a 250 limit, 250 is given and 2250 stays stored.
                        int playerCarryLimit = gotMaxAmmo ? maxAmmoArg.GetResult<int>() : 1000;
                        ammoToGive = Math.Min(storedWeapon.Ammo, playerCarryLimit);
                    }
                    catch
                    {
                        ammoToGive = Math.Min(storedWeapon.Ammo, 1000);
                    }
                }

                // Given with the equip flag set; the Select call below makes it current after the
                // tint and components have been applied.
                player.Weapons.Give(weaponHash, ammoToGive, true, true);
                
                GTA.Weapon weapon = player.Weapons[weaponHash];
                if (weapon != null)
                {
                    weapon.Tint = (WeaponTint)storedWeapon.TintIndex;
                    
                    if (storedWeapon.Components != null)
                    {
                        foreach (string componentHashString in storedWeapon.Components)
                        {
                            WeaponComponentHash componentHash;
                            if (Enum.TryParse(componentHashString, out componentHash))
                            {
                                WeaponComponent component = weapon.Components[componentHash];
                                if (component != null)
                                    component.Active = true;
                            }
                        }
                    }
                    
                    player.Weapons.Select(weapon);
                }

                // Updates the manifest entry through the index found earlier; currentWeaponList is
                // not changed here.
                manifest.StoredWeapons[manifestIndex].Ammo -= ammoToGive;

                if (manifest.StoredWeapons[manifestIndex].Ammo <= 0)
                {
                    manifest.StoredWeapons.RemoveAt(manifestIndex);
                }

                SaveManifest(manifest);
                // Manifests under the default spawn plate are deleted after any retrieval,
                // discarding whatever is still stored under it.
                DeleteDefaultPlateManifest(plateNumber);

                GTA.UI.Screen.FadeIn(fadeInTime);
                Wait(fadeInTime);
                GTA.UI.Notification.PostTicker("~g~Weapon retrieved", false, true);

                // Reopens retrieve mode from disk, which closes the trunk if nothing is left
                // stored.
                InitiateCategoryMenu();
            }
            catch (Exception ex)
            {
                LogDebug("ERROR in PerformRetrieveWeapon: " + ex.Message);
                GTA.UI.Notification.PostTicker("~r~Retrieval error", false, true);
                GTA.UI.Screen.FadeIn(500);
                InitiateCategoryMenu();
            }
            finally
            {
                isInteracting = false;
            }
        }

        /// <summary>
        /// Hands back the stored can with its ammo capped the same way as a gun retrieval, then
        /// removes the entry outright even if the amount was capped. It refuses when the player
        /// already holds a can.
        /// </summary>
        private void PerformRetrieveJerryCan()
        {
            if (isInteracting) return;

            try
            {
                isInteracting = true;
                
                Ped player = Game.Player.Character;
                if (player.Weapons[WeaponHash.PetrolCan] != null)
                {
                    GTA.UI.Notification.PostTicker("~r~Already have Jerry Can!", false, true);
                    InitiateCategoryMenu();
                    return;
                }

                string plateNumber = currentVehicle.Mods.LicensePlate.Trim();
                WeaponManifest manifest = LoadManifest(plateNumber);

                var jerryCanEntry = manifest.StoredWeapons.FirstOrDefault(w => 
                    w.WeaponHash == WeaponHash.PetrolCan.ToString() && 
                    !w.IsRefillSlot);
                
                if (jerryCanEntry == null)
                {
                    GTA.UI.Notification.PostTicker("~r~Jerry Can not found", false, true);
                    InitiateCategoryMenu();
                    return;
                }

                GTA.UI.Screen.FadeOut(fadeOutTime);
                Wait(fadeOutTime);

                int ammoToGive;
                try
                {
                    OutputArgument maxAmmoArg = new OutputArgument();
                    bool gotMaxAmmo = Function.Call<bool>(Hash.GET_MAX_AMMO, player, (uint)WeaponHash.PetrolCan, maxAmmoArg);
                    int playerCarryLimit = gotMaxAmmo ? maxAmmoArg.GetResult<int>() : 1000;
                    ammoToGive = Math.Min(jerryCanEntry.Ammo, playerCarryLimit);
                }
                catch
                {
                    ammoToGive = Math.Min(jerryCanEntry.Ammo, 1000);
                }

                player.Weapons.Give(WeaponHash.PetrolCan, ammoToGive, true, true);
                
                GTA.Weapon weapon = player.Weapons[WeaponHash.PetrolCan];
                if (weapon != null)
                {
                    weapon.Tint = (WeaponTint)jerryCanEntry.TintIndex;
                    player.Weapons.Select(weapon);
                }

                manifest.StoredWeapons.Remove(jerryCanEntry);

                SaveManifest(manifest);
                DeleteDefaultPlateManifest(plateNumber);

                GTA.UI.Screen.FadeIn(fadeInTime);
                Wait(fadeInTime);
                GTA.UI.Notification.PostTicker("~g~Jerry Can retrieved", false, true);

                InitiateCategoryMenu();
            }
            catch (Exception ex)
            {
                LogDebug("ERROR in PerformRetrieveJerryCan: " + ex.Message);
                GTA.UI.Notification.PostTicker("~r~Retrieval error", false, true);
                GTA.UI.Screen.FadeIn(500);
                InitiateCategoryMenu();
            }
            finally
            {
                isInteracting = false;
            }
        }

        /// <summary>
        /// Tops up the ammo type of a weapon the player carries, from that hash's refill entry. The
        /// room available is the game's maximum for the type minus the current count: with a max of
        /// 250, 180 carried and a refill of 1000, it gives 70 and leaves 930. Failures return to
        /// the ammo list, and success returns to the category menu.
        /// </summary>
        private void PerformRetrieveAmmo(int weaponIndex)
        {
            if (isInteracting) return;

            try
            {
                isInteracting = true;

                string plateNumber = currentVehicle.Mods.LicensePlate.Trim();
                WeaponManifest manifest = LoadManifest(plateNumber);

                StoredWeapon storedWeapon = currentWeaponList[weaponIndex];
                WeaponHash weaponHash;
                
                if (!Enum.TryParse(storedWeapon.WeaponHash, out weaponHash))
                {
                    GTA.UI.Notification.PostTicker("~r~Invalid weapon", false, true);
                    currentMenuState = MenuState.AmmoList;
                    return;
                }

                Ped player = Game.Player.Character;
                
                if (!player.Weapons.HasWeapon(weaponHash))
                {
                    GTA.UI.Notification.PostTicker("~r~Weapon not equipped", false, true);
                    currentMenuState = MenuState.AmmoList;
                    return;
                }

                int manifestIndex = manifest.StoredWeapons.FindIndex(w => 
                    w.WeaponHash == storedWeapon.WeaponHash && 
                    w.IsRefillSlot);
                
                if (manifestIndex == -1)
                {
                    GTA.UI.Notification.PostTicker("~r~Ammo not found", false, true);
                    currentMenuState = MenuState.AmmoList;
                    return;
                }

                Hash ammoTypeHash = Function.Call<Hash>(Hash.GET_PED_AMMO_TYPE_FROM_WEAPON, player, (uint)weaponHash);
                int currentAmmo = Function.Call<int>(Hash.GET_PED_AMMO_BY_TYPE, player, ammoTypeHash);
                
                OutputArgument maxAmmoArg = new OutputArgument();
                bool gotMaxAmmo = Function.Call<bool>(Hash.GET_MAX_AMMO_BY_TYPE, player, ammoTypeHash, maxAmmoArg);
                
                // A failed query or a zero maximum is reported as having no compatible weapon.
                if (!gotMaxAmmo || maxAmmoArg.GetResult<int>() <= 0)
                {
                    GTA.UI.Notification.PostTicker("~r~You don't have a compatible weapon!", false, true);
                    currentMenuState = MenuState.AmmoList;
                    return;
                }
                
                int playerMaxAmmo = maxAmmoArg.GetResult<int>();
                
                int spaceAvailable = playerMaxAmmo - currentAmmo;
                if (spaceAvailable <= 0)
                {
                    GTA.UI.Notification.PostTicker("~r~Ammo full!", false, true);
                    currentMenuState = MenuState.AmmoList;
                    return;
                }

                int ammoToGive = Math.Min(spaceAvailable, manifest.StoredWeapons[manifestIndex].Ammo);

                GTA.UI.Screen.FadeOut(fadeOutTime);
                Wait(fadeOutTime);

                // The native adds to the ammo pool of the weapon's ammo type rather than to a
                // single weapon.
                Function.Call(Hash.ADD_AMMO_TO_PED, player, (uint)weaponHash, ammoToGive);

                manifest.StoredWeapons[manifestIndex].Ammo -= ammoToGive;

                if (manifest.StoredWeapons[manifestIndex].Ammo <= 0)
                    manifest.StoredWeapons.RemoveAt(manifestIndex);

                SaveManifest(manifest);
                DeleteDefaultPlateManifest(plateNumber);

                GTA.UI.Screen.FadeIn(fadeInTime);
                Wait(fadeInTime);
                GTA.UI.Notification.PostTicker($"~g~Retrieved {ammoToGive} rounds", false, true);

                InitiateCategoryMenu();
            }
            catch (Exception ex)
            {
                LogDebug("ERROR in PerformRetrieveAmmo: " + ex.Message);
                GTA.UI.Notification.PostTicker("~r~Retrieval error", false, true);
                GTA.UI.Screen.FadeIn(500);
                InitiateCategoryMenu();
            }
            finally
            {
                isInteracting = false;
            }
        }

        /// <summary>
        /// Prunes manifests at startup. With no Persistence3 folder, every manifest is deleted.
        /// Otherwise a manifest is kept only if a matching vehicle file exists there, and the
        /// default spawn plate's manifest is always removed. Files that fail to read or parse are
        /// logged and left in place, and manifests with no plate are skipped and kept.
        /// </summary>
        private void CleanupOrphanedManifests()
        {
            try
            {
                if (!Directory.Exists(twsFolder))
                    return;
                
                bool p3Exists = Directory.Exists(persistence3Folder);
                
                if (!p3Exists)
                {
                    foreach (string file in Directory.GetFiles(twsFolder, "*.json"))
                        File.Delete(file);
                    LogDebug("Deleted all manifests (no Persistence3 folder)");
                    return;
                }
                
                int deletedCount = 0;
                
                foreach (string twsFile in Directory.GetFiles(twsFolder, "*.json"))
                {
                    try
                    {
                        string json = File.ReadAllText(twsFile);
                        WeaponManifest manifest = JsonConvert.DeserializeObject<WeaponManifest>(json);
                        
                        if (manifest == null || string.IsNullOrEmpty(manifest.PlateNumber))
                            continue;
                        
                        string plateNumber = manifest.PlateNumber.Trim();
                        
                        // CHECK IF THIS IS THE DEFAULT SPAWN PLATE FIRST
                        if (plateNumber.Equals(DEFAULT_SPAWN_PLATE, StringComparison.OrdinalIgnoreCase))
                        {
                            // ALWAYS delete on startup - common spawn storage
                            File.Delete(twsFile);
                            deletedCount++;
                            LogDebug($"Deleted default spawn plate manifest: {plateNumber}");
                            continue; // Skip Persistence3 check
                        }
                        
                        // The plate comes from the JSON content, not the file name; the two match
                        // for files written by SaveManifest.
                        string p3File = Path.Combine(persistence3Folder, $"vehicle_{plateNumber}.json");
                        
                        // If P3 file doesn't exist, delete the TWS manifest
                        if (!File.Exists(p3File))
                        {
                            File.Delete(twsFile);
                            deletedCount++;
                        }
                    }
                    catch (Exception ex)
                    {
                        LogDebug($"Error processing manifest: {ex.Message}");
                    }
                }
                
                LogDebug($"Cleanup complete: {deletedCount} manifests deleted");
            }
            catch (Exception ex)
            {
                LogDebug("ERROR in CleanupOrphanedManifests: " + ex.Message);
            }
        }

        /// <summary>
        /// Never returns null: a missing file, a null deserialisation or any exception gives an
        /// empty manifest for the trimmed plate. Entries saved with a zero group hash get one from
        /// the game, and the file is rewritten once so later loads skip the migration.
        /// </summary>
        private WeaponManifest LoadManifest(string plateNumber)
        {
            try
            {
                plateNumber = plateNumber.Trim();
                // The trimmed plate text becomes the file name directly, so a plate " ABC 123 "
                // maps to "ABC 123.json".
                string filePath = Path.Combine(twsFolder, $"{plateNumber}.json");

                if (!File.Exists(filePath))
                    return new WeaponManifest { PlateNumber = plateNumber, StoredWeapons = new List<StoredWeapon>(), Loadouts = new List<WeaponLoadout>() };

                string json = File.ReadAllText(filePath);
                WeaponManifest manifest = JsonConvert.DeserializeObject<WeaponManifest>(json);

                if (manifest == null)
                    return new WeaponManifest { PlateNumber = plateNumber, StoredWeapons = new List<StoredWeapon>(), Loadouts = new List<WeaponLoadout>() };
                
                // Ensure Loadouts list exists
                if (manifest.Loadouts == null)
                    manifest.Loadouts = new List<WeaponLoadout>();

                // Migrate old entries without group hash
                bool needsSave = false;
                foreach (var weapon in manifest.StoredWeapons)
                {
                    if (weapon.WeaponGroupHash == 0)
                    {
                        WeaponHash weaponHash;
                        // A hash that no longer parses keeps group 0 and so falls into none of the
                        // category filters.
                        if (Enum.TryParse(weapon.WeaponHash, out weaponHash))
                        {
                            weapon.WeaponGroupHash = GetWeaponGroupHash(weaponHash);
                            needsSave = true;
                        }
                    }
                }
                
                if (needsSave)
                    SaveManifest(manifest);

                return manifest;
            }
            catch (Exception ex)
            {
                LogDebug("ERROR loading manifest: " + ex.Message);
                return new WeaponManifest { PlateNumber = plateNumber, StoredWeapons = new List<StoredWeapon>(), Loadouts = new List<WeaponLoadout>() };
            }
        }

        /// <summary>
        /// Writes indented JSON to &lt;plate&gt;.json, or deletes the file when there are no stored
        /// weapons and no loadout holds any weapons. Loadouts that exist but are empty do not keep
        /// a file alive. Errors are only logged.
        /// </summary>
        private void SaveManifest(WeaponManifest manifest)
        {
            try
            {
                manifest.PlateNumber = manifest.PlateNumber.Trim();
                string filePath = Path.Combine(twsFolder, $"{manifest.PlateNumber}.json");
                
                bool hasWeapons = manifest.StoredWeapons != null && manifest.StoredWeapons.Count > 0;
                bool hasLoadouts = manifest.Loadouts != null && manifest.Loadouts.Any(l => l.Weapons != null && l.Weapons.Count > 0);
                
                if (!hasWeapons && !hasLoadouts)
                {
                    // Empty manifest - delete the file
                    if (File.Exists(filePath))
                        File.Delete(filePath);
                    return;
                }

                string json = JsonConvert.SerializeObject(manifest, Formatting.Indented);
                File.WriteAllText(filePath, json);
            }
            catch (Exception ex)
            {
                LogDebug("ERROR saving manifest: " + ex.Message);
            }
        }

        /// <summary>
        /// Deletes the file only when the trimmed plate equals DEFAULT_SPAWN_PLATE, ignoring case;
        /// for any other plate it does nothing.
        /// </summary>
        private void DeleteDefaultPlateManifest(string plateNumber)
        {
            try
            {
                plateNumber = plateNumber.Trim();
                
                // Check if this is the default spawn plate
                if (plateNumber.Equals(DEFAULT_SPAWN_PLATE, StringComparison.OrdinalIgnoreCase))
                {
                    string filePath = Path.Combine(twsFolder, $"{plateNumber}.json");
                    
                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                        LogDebug($"Deleted default spawn plate manifest: {plateNumber}");
                    }
                }
            }
            catch (Exception ex)
            {
                LogDebug("ERROR deleting default plate manifest: " + ex.Message);
            }
        }

        /// <summary>
        /// Asks the game for the weapon's group. The result is stored in each entry, so later
        /// filtering needs no native call.
        /// </summary>
        private uint GetWeaponGroupHash(WeaponHash weaponHash)
        {
            return Function.Call<uint>(Hash.GET_WEAPONTYPE_GROUP, (uint)weaponHash);
        }

        private bool IsMeleeWeapon(uint groupHash)
        {
            return groupHash == GROUP_MELEE;
        }

        private bool IsThrowableWeapon(uint groupHash)
        {
            return groupHash == GROUP_THROWN;
        }

        // Category to weapon group mapping - main slots, or refill slots when asked
        private List<StoredWeapon> FilterWeaponsByCategory(List<StoredWeapon> weapons, WeaponCategory category, bool refillSlots = false)
        {
            // Categories without a case here, such as CustomLoadouts or AmmoRefill, leave
            // targetGroup at 0 and so match only entries whose group is 0.
            uint targetGroup = 0;
            
            switch (category)
            {
                case WeaponCategory.Melee:
                    targetGroup = GROUP_MELEE;
                    break;
                case WeaponCategory.Throwable:
                    // Throwable excludes the petrol can by hash, and PetrolCan below matches by
                    // hash rather than by group. Both still honour the main-or-refill flag.
                    return weapons.Where(w => 
                        w.WeaponGroupHash == GROUP_THROWN && 
                        w.WeaponHash != WeaponHash.PetrolCan.ToString() && 
                        w.IsRefillSlot == refillSlots).ToList();
                case WeaponCategory.Pistol:
                    targetGroup = GROUP_HANDGUN;
                    break;
                case WeaponCategory.Shotgun:
                    targetGroup = GROUP_SHOTGUN;
                    break;
                case WeaponCategory.MachineGun:
                    targetGroup = GROUP_MG;
                    break;
                case WeaponCategory.SMG:
                    targetGroup = GROUP_SMG;
                    break;
                case WeaponCategory.AssaultRifle:
                    targetGroup = GROUP_ASSAULTRIFLE;
                    break;
                case WeaponCategory.Sniper:
                    targetGroup = GROUP_SNIPER;
                    break;
                case WeaponCategory.Heavy:
                    targetGroup = GROUP_HEAVY;
                    break;
                case WeaponCategory.PetrolCan:
                    return weapons.Where(w => 
                        w.WeaponHash == WeaponHash.PetrolCan.ToString() && 
                        w.IsRefillSlot == refillSlots).ToList();
            }
            
            return weapons.Where(w => w.WeaponGroupHash == targetGroup && w.IsRefillSlot == refillSlots).ToList();
        }

        /// <summary>
        /// Labels for menu rows and headers. InitiateWeaponList lowercases them for the empty-list
        /// ticker, giving "No assault rifle stored".
        /// </summary>
        private string GetCategoryDisplayName(WeaponCategory category)
        {
            switch (category)
            {
                case WeaponCategory.CustomLoadouts:
                    return "Custom Loadouts";
                case WeaponCategory.SingleWeapon:
                    return "Single Weapon";
                case WeaponCategory.Melee:
                    return "Melee";
                case WeaponCategory.Throwable:
                    return "Throwable";
                case WeaponCategory.Pistol:
                    return "Pistol";
                case WeaponCategory.Shotgun:
                    return "Shotgun";
                case WeaponCategory.MachineGun:
                    return "MG";
                case WeaponCategory.SMG:
                    return "SMG";
                case WeaponCategory.AssaultRifle:
                    return "Assault Rifle";
                case WeaponCategory.Sniper:
                    return "Sniper";
                case WeaponCategory.Heavy:
                    return "Heavy";
                case WeaponCategory.PetrolCan:
                    return "Jerry Can";
                case WeaponCategory.AmmoRefill:
                    return "Ammo Refill";
                default:
                    return "Unknown";
            }
        }

        /// <summary>
        /// Row of a category in the retrieve menu, rebuilt by the same rules as the retrieve branch
        /// of ShowCategoryMenu. All callers use it only in retrieve mode, since store mode uses
        /// fixed rows. A category that is not listed, such as SingleWeapon, gives 0.
        /// </summary>
        private int GetCategoryIndex(WeaponCategory category)
        {
            List<WeaponCategory> availableCategories = new List<WeaponCategory>();
            WeaponCategory[] allCategories = (WeaponCategory[])Enum.GetValues(typeof(WeaponCategory));
            
            foreach (var cat in allCategories)
            {
                // Same list as the retrieve menu, which has no Single Weapon entry
                if (cat == WeaponCategory.SingleWeapon)
                    continue;
                
                if (cat == WeaponCategory.PetrolCan)
                {
                    if (fullManifest.Any(w => w.WeaponHash == WeaponHash.PetrolCan.ToString()))
                    {
                        availableCategories.Add(cat);
                    }
                    continue;
                }
                availableCategories.Add(cat);
            }
            
            int idx = availableCategories.IndexOf(category);
            return idx >= 0 ? idx : 0;
        }

        /// <summary>
        /// Approximates the rear by stepping back from the vehicle's position along its forward
        /// axis by half the model length; a model 8 m long gives a point 4 m behind.
        /// </summary>
        private Vector3 GetRVRearPosition(Vehicle vehicle)
        {
            // Calculate rear of RV by moving backward from vehicle center
            Vector3 min, max;
            vehicle.Model.GetDimensions(out min, out max);
            float length = (max.Y - min.Y) / 2;
            
            // Move backward from center (negative Y direction)
            Vector3 offset = vehicle.ForwardVector * -length;
            return vehicle.Position + offset;
        }

        private bool IsRVModel(Vehicle vehicle)
        {
            return rvModels.Contains((VehicleHash)vehicle.Model.Hash);
        }

        /// <summary>
        /// Scans vehicles within 50 m, skipping the one the player is in, and keeps the nearest
        /// whose trunk point is visible, within interactionDistance and in front of the player.
        /// Returns null, with closestDistance left at float.MaxValue, when none qualifies.
        /// </summary>
        private Vehicle GetClosestVehicleWithTrunk(out float closestDistance)
        {
            Vehicle closestVehicle = null;
            closestDistance = float.MaxValue;
            Ped player = Game.Player.Character;
            Vector3 playerPosition = player.Position;
            Vector3 playerForward = player.ForwardVector;
            Vehicle playerVehicle = player.CurrentVehicle;

            Vehicle[] nearbyVehicles = World.GetNearbyVehicles(playerPosition, 50.0f);

            foreach (Vehicle vehicle in nearbyVehicles)
            {
                if (playerVehicle != null && vehicle == playerVehicle)
                    continue;

                float distance = Vector3.Distance(playerPosition, vehicle.Position);

                // Debug: Check ALL vehicles within 5m regardless of trunk bone
                if (debugMode && distance < 5.0f)
                {
                    LogDebug($"[VEHICLE CHECK] {vehicle.Model} - Distance: {distance:F2}m, HasBootBone: {vehicle.Bones.Contains("boot")}");
                }

                Vector3 trunkPosition;
                bool hasAccessibleTrunk = false;

                // A boot bone is checked before the RV rule, so an RV model that has a boot bone
                // is measured at the bone.
                if (vehicle.Bones.Contains("boot"))
                {
                    trunkPosition = vehicle.Bones["boot"].Position;
                    hasAccessibleTrunk = true;
                }
                else if (rvSleepSaveInstalled && IsRVModel(vehicle))
                {
                    trunkPosition = GetRVRearPosition(vehicle);
                    hasAccessibleTrunk = true;
                }
                else
                {
                    if (debugMode && distance < 3.0f)
                    {
                        LogDebug($"[VEHICLE CHECK] {vehicle.Model} - NO TRUNK BONE FOUND");
                    }
                    continue;
                }

                if (hasAccessibleTrunk)
                {
                    bool isVisible = Function.Call<bool>(Hash.IS_ENTITY_VISIBLE, vehicle.Handle);
                    if (!isVisible)
                        continue;

                    float trunkDistance = Vector3.Distance(playerPosition, trunkPosition);
                    if (trunkDistance > interactionDistance)
                        continue;

                    // After normalising, the dot product is the cosine of the angle between the
                    // facing and the trunk direction: 1 for a trunk straight ahead, 0 for one
                    // directly to the side.
                    Vector3 directionToTrunk = trunkPosition - playerPosition;
                    directionToTrunk.Normalize();
                    float facingDot = Vector3.Dot(playerForward, directionToTrunk);

                    if (debugMode && trunkDistance <= interactionDistance)
                    {
                        LogDebug($"[TRUNK] {vehicle.Model} - Dist: {trunkDistance:F2}m, FacingDot: {facingDot:F2} (need {facingAngleThreshold:F2})");
                    }

                    if (facingDot >= facingAngleThreshold)
                    {
                        if (debugMode)
                        {
                            LogDebug($"[TRUNK] {vehicle.Model} - PASSED all checks, trunk accessible");
                        }

                        if (trunkDistance < closestDistance)
                        {
                            closestDistance = trunkDistance;
                            closestVehicle = vehicle;
                        }
                    }
                    else
                    {
                        if (debugMode && trunkDistance <= interactionDistance)
                        {
                            LogDebug($"[TRUNK] {vehicle.Model} - FAILED facing check");
                        }
                    }
                }
            }

            return closestVehicle;
        }

        /// <summary>
        /// Builds a readable label by stripping "WEAPON_", turning underscores into spaces and
        /// title-casing the lowercased text in the current culture, so camel-case names lose their
        /// inner capitals; text that does not parse is returned unchanged.
        /// </summary>
        private string GetWeaponDisplayName(string weaponHashString)
        {
            try
            {
                WeaponHash weaponHash;
                if (Enum.TryParse(weaponHashString, out weaponHash))
                {
                    string cleanName = weaponHash.ToString()
                        .Replace("WEAPON_", "")
                        .Replace("_", " ");
                    
                    return System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(cleanName.ToLower());
                }
            }
            catch { }

            return weaponHashString;
        }

        /// <summary>
        /// Draws one centred, outlined string for the current frame only, which is why every Show
        /// method must run on every tick to keep its text on screen. Alpha is fixed at 255, and
        /// every caller passes font 0.
        /// </summary>
        private void DrawText(float x, float y, float scale, int font, int r, int g, int b, string text)
        {
            Function.Call(Hash.SET_TEXT_FONT, font);
            Function.Call(Hash.SET_TEXT_SCALE, scale, scale);
            Function.Call(Hash.SET_TEXT_COLOUR, r, g, b, 255);
            Function.Call(Hash.SET_TEXT_WRAP, 0.0, 1.0);
            Function.Call(Hash.SET_TEXT_CENTRE, 1);
            Function.Call(Hash.SET_TEXT_OUTLINE);
            Function.Call(Hash.SET_TEXT_EDGE, 2, 0, 0, 0, 150);
            Function.Call(Hash.BEGIN_TEXT_COMMAND_DISPLAY_TEXT, "STRING");
            Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, text);
            Function.Call(Hash.END_TEXT_COMMAND_DISPLAY_TEXT, x, y, 0);
        }

        /// <summary>
        /// Maps a few controls to pad labels. The embedded ~g~ turns " Button" green after the red
        /// letter set by the callers. Any other control prints its enum name.
        /// </summary>
        private string GetControllerButtonName(Control control)
        {
            switch (control)
            {
                case Control.Sprint: return "A~g~ Button";
                case Control.Jump: return "X~g~ Button";
                case Control.Enter: return "Y~g~ Button";
                case Control.VehicleExit: return "Y~g~ Button";
                case Control.FrontendCancel: return "B~g~ Button";
                case Control.FrontendAccept: return "A~g~ Button";
                case Control.FrontendX: return "X~g~ Button";
                case Control.FrontendY: return "Y~g~ Button";
                default: return control.ToString();
            }
        }

        /// <summary>
        /// Drawn only while no menu is open and no fuel question is pending.
        /// </summary>
        private void ShowTrunkPrompt()
        {
            string controlName = GetControllerButtonName(interactionControl);
            DrawText(0.5f, 0.88f, 0.45f, 0, 255, 255, 255, "Press to Access TWS:");
            DrawText(0.5f, 0.92f, 0.5f, 0, 100, 255, 100, $"~r~{interactionKey}~s~ (Keyboard) | ~r~{controlName}~s~ (Controller)");
        }

        private void ShowFuelPrompt()
        {
            string confirmButton = GetControllerButtonName(menuConfirmControl);
            string cancelButton = GetControllerButtonName(menuCancelControl);
            
            DrawText(0.5f, 0.85f, promptTextScale, 0, 255, 255, 255, "Do you need to fuel?");
            DrawText(0.5f, 0.91f, 0.45f, 0, 100, 255, 100, 
                $"Yes: ~r~{menuConfirmKey}~g~/~r~{confirmButton}~g~ | No: ~r~{menuCancelKey}~g~/~r~{cancelButton}");
        }

        /// <summary>
        /// Yes hides the trunk prompt for suppressedVehicle until the player walks away. No records
        /// the answer so the question is not repeated there. In both cases, OnTick's scan clears
        /// the flags once the player is out of range of that vehicle.
        /// </summary>
        private void HandleFuelPromptInput()
        {
            // Only accept input every 150ms like other menus
            if ((DateTime.Now - lastInputTime).TotalMilliseconds < INPUT_DELAY_MS)
                return;

            if (Game.IsControlJustPressed(menuConfirmControl) || IsKeyJustPressed(menuConfirmKey))
            {
                // Player answered YES
                fuelPromptAnswered = true;
                isFuelingSuppressed = true;
                suppressedVehicle = currentVehicle;
                shouldShowPrompt = false;
                lastInputTime = DateTime.Now;
                LogDebug("YES - Suppressing script for fueling");
            }
            else if (Game.IsControlJustPressed(menuCancelControl) || IsKeyJustPressed(menuCancelKey))
            {
                // Player answered NO
                fuelPromptAnswered = true;
                isFuelingSuppressed = false;
                suppressedVehicle = currentVehicle;
                lastInputTime = DateTime.Now;
                LogDebug("NO - Showing normal TWS prompt");
            }
            // NO timeout or auto-cancel - user can respond at any time
        }

        private bool IsKeyJustPressed(Keys key)
        {
            // True only once per press: a held key stays in heldKeys until it is released
            return Game.IsKeyPressed(key) && heldKeys.Add(key);
        }

        /// <summary>
        /// Disables the pause menu and clears the player's tasks when a trunk opens. The flag keeps
        /// a second call from clearing the tasks again.
        /// </summary>
        private void SuppressPhone()
        {
            if (!isPhoneSuppressed)
            {
                Function.Call(Hash.SET_PAUSE_MENU_ACTIVE, false);
                Game.Player.Character.Task.ClearAll();
                isPhoneSuppressed = true;
            }
        }

        /// <summary>
        /// Re-enables the pause menu only if SuppressPhone disabled it.
        /// </summary>
        private void RestorePhone()
        {
            if (isPhoneSuppressed)
            {
                Function.Call(Hash.SET_PAUSE_MENU_ACTIVE, true);
                isPhoneSuppressed = false;
            }
        }

        /// <summary>
        /// Appends a line with a millisecond timestamp to the log file. Any file error is caught
        /// and ignored, so logging does not throw into its caller.
        /// </summary>
        private void LogDebug(string message)
        {
            if (!debugMode) return;
            
            try
            {
                string timestamp = DateTime.Now.ToString("HH:mm:ss.fff");
                File.AppendAllText(logFilePath, $"[{timestamp}] {message}\n");
            }
            catch { }
        }

        /// <summary>
        /// Reads key=value lines, skipping comments, blank lines and section headers. Sections are
        /// not tracked, so a key counts wherever it appears, and keys match case-sensitively.
        /// Floats parse with the invariant culture, so "2.0" reads the same in every locale, and
        /// unknown keys are ignored.
        /// </summary>
        private void LoadConfiguration()
        {
            try
            {
                if (!File.Exists(iniPath))
                    CreateDefaultINI();

                string[] lines = File.ReadAllLines(iniPath);
                foreach (string line in lines)
                {
                    if (line.StartsWith("#") || string.IsNullOrWhiteSpace(line) || line.StartsWith("["))
                        continue;

                    // Splitting on every '=' means a value that itself contains '=' makes the line
                    // invalid, and it is skipped.
                    string[] parts = line.Split('=');
                    if (parts.Length != 2) continue;

                    string key = parts[0].Trim();
                    string value = parts[1].Trim();

                    switch (key)
                    {
                        // General mod settings
                        case "InteractionKey": Enum.TryParse(value, out interactionKey); break;
                        case "InteractionControl": Enum.TryParse(value, out interactionControl); break;
                        case "DebugMode": debugMode = value.Equals("true", StringComparison.OrdinalIgnoreCase); break;
                        case "EnableFuelCompatibility": enableFuelCompatibility = value.Equals("true", StringComparison.OrdinalIgnoreCase); break;

                        // Timing settings
                        case "FadeOutTime": int.TryParse(value, out fadeOutTime); break;
                        case "FadeInTime": int.TryParse(value, out fadeInTime); break;
                        case "CheckIntervalMS": int.TryParse(value, out checkIntervalMS); break;

                        // Control bindings
                        case "MenuUpKey": Enum.TryParse(value, out menuUpKey); break;
                        case "MenuDownKey": Enum.TryParse(value, out menuDownKey); break;
                        case "MenuConfirmKey": Enum.TryParse(value, out menuConfirmKey); break;
                        case "MenuCancelKey": Enum.TryParse(value, out menuCancelKey); break;
                        case "MenuUpControl": Enum.TryParse(value, out menuUpControl); break;
                        case "MenuDownControl": Enum.TryParse(value, out menuDownControl); break;
                        case "MenuConfirmControl": Enum.TryParse(value, out menuConfirmControl); break;
                        case "MenuCancelControl": Enum.TryParse(value, out menuCancelControl); break;

                        // Display settings
                        case "InteractionDistance": float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out interactionDistance); break;
                        case "FacingAngleThreshold": float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out facingAngleThreshold); break;
                        case "MenuTextScale": float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out menuTextScale); break;
                        case "PromptTextScale": float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out promptTextScale); break;
                    }
                }
            }
            catch (Exception ex)
            {
                LogDebug("ERROR loading configuration: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes defaults that match the field initialisers, so a first run behaves the same
        /// whether the file existed or not. There is no entry for the back key, so it stays Escape.
        /// </summary>
        private void CreateDefaultINI()
        {
            try
            {
                string defaultINI = "# TrunkWeaponStorage Configuration\r\n" +
                    "[General]\r\n" +
                    "InteractionKey=T\r\n" +
                    "InteractionControl=Sprint\r\n" +
                    "DebugMode=false\r\n" +
                    "EnableFuelCompatibility=true\r\n" +
                    "[Timing]\r\n" +
                    "FadeOutTime=1000\r\n" +
                    "FadeInTime=1000\r\n" +
                    "CheckIntervalMS=100\r\n" +
                    "[Controls]\r\n" +
                    "MenuUpKey=Up\r\n" +
                    "MenuDownKey=Down\r\n" +
                    "MenuConfirmKey=Y\r\n" +
                    "MenuCancelKey=N\r\n" +
                    "MenuUpControl=FrontendUp\r\n" +
                    "MenuDownControl=FrontendDown\r\n" +
                    "MenuConfirmControl=FrontendAccept\r\n" +
                    "MenuCancelControl=FrontendCancel\r\n" +
                    "[Display]\r\n" +
                    "InteractionDistance=2.0\r\n" +
                    "FacingAngleThreshold=0.5\r\n" +
                    "MenuTextScale=0.5\r\n" +
                    "PromptTextScale=0.6\r\n";
                File.WriteAllText(iniPath, defaultINI);
            }
            catch (Exception ex)
            {
                LogDebug("ERROR creating default INI: " + ex.Message);
            }
        }
    }
}
