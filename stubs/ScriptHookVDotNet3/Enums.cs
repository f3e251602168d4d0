// Stand-in for ScriptHookVDotNet's v3 API and the game behind it: not the real ScriptHookVDotNet3.dll.
// The game's own names and values, for the members the mod and its example use.
namespace GTA
{
    /// <summary>
    /// Only the weapons used here are listed. ScriptHookVDotNet's WeaponHash has many more, so
    /// Enum.Parse on any other weapon name throws with this stub.
    /// </summary>
    public enum WeaponHash : uint
    {
        Unarmed = 2725352035,
        Knife = 2578778090,
        Pistol = 453432689,
        PumpShotgun = 487013001,
        MG = 2634544996,
        SMG = 736523883,
        AssaultRifle = 3220176749,
        SniperRifle = 100416529,
        RPG = 2982836145,
        Grenade = 2481070269,
        StickyBomb = 741814745,
        Molotov = 615608432,
        Flare = 1233104067,
        BZGas = 2694266206,
        SmokeGrenade = 4256991824,
        ProximityMine = 2874559379,
        PipeBomb = 3125143736,
        StunGun = 911657153,
        PetrolCan = 883325847,
        Parachute = 4222310262
    }

    public enum WeaponComponentHash : uint
    {
        PistolClip01 = 4275109233,
        PistolClip02 = 3978713628,
        AtPiFlsh = 899381934,
        AtPiSupp02 = 1709866683
    }

    public enum WeaponTint
    {
        Normal,
        Green,
        Gold,
        Pink,
        Army,
        LSPD,
        Orange,
        Platinum
    }

    public enum VehicleHash : uint
    {
        Sultan = 970598228,
        Camper = 1876516712,
        Journey = 4174679674,
        Journey2 = 2667889793
    }

    public enum VehicleDoorIndex
    {
        FrontLeftDoor,
        FrontRightDoor,
        BackLeftDoor,
        BackRightDoor,
        Hood,
        Trunk
    }

    public enum Control
    {
        Sprint = 21,
        Jump = 22,
        Enter = 23,
        VehicleExit = 75,
        FrontendDown = 187,
        FrontendUp = 188,
        FrontendPause = 199,
        FrontendAccept = 201,
        FrontendCancel = 202,
        FrontendX = 203,
        FrontendY = 204
    }
}
