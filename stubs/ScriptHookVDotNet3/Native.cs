// Stand-in for ScriptHookVDotNet's v3 API and the game behind it: not the real ScriptHookVDotNet3.dll.
// The natives the mod calls, each doing its work on the stand-in's world; any other native throws.
using System;
using System.Linq;

namespace GTA.Native
{
    public enum Hash : ulong
    {
        /// <summary>
        /// Names only the natives below, where ScriptHookVDotNet's Hash names thousands.
        /// </summary>
        ADD_AMMO_TO_PED = 0x78F0424C34306220,
        ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME = 0x6C188BE134E074AA,
        BEGIN_TEXT_COMMAND_DISPLAY_TEXT = 0x25FBB336DF1804CB,
        DISABLE_CONTROL_ACTION = 0xFE99B66D079CF6BC,
        END_TEXT_COMMAND_DISPLAY_TEXT = 0xCD015E5BB0D96A57,
        GET_MAX_AMMO = 0xDC16122C7A20C933,
        GET_MAX_AMMO_BY_TYPE = 0x585847C5E4E11709,
        GET_PED_AMMO_BY_TYPE = 0x39D22031557946C1,
        GET_PED_AMMO_TYPE_FROM_WEAPON = 0x7FEAD38B326B9F74,
        GET_VEHICLE_NUMBER_PLATE_TEXT = 0x7CE1CCB9B293020E,
        GET_WEAPONTYPE_GROUP = 0xC3287EE3050FB74C,
        IS_ENTITY_VISIBLE = 0x47D6F43D77935C75,
        SET_PAUSE_MENU_ACTIVE = 0xDF47FC56C71569CF,
        SET_TEXT_CENTRE = 0xC02F4DBFB51D988B,
        SET_TEXT_COLOUR = 0xBE6B23FFA53FB442,
        SET_TEXT_EDGE = 0x441603240D202FA6,
        SET_TEXT_FONT = 0x66E0276CC5F6B9DA,
        SET_TEXT_OUTLINE = 0x2513DFB0FB8400FE,
        SET_TEXT_SCALE = 0x07C837F9A01C34C9,
        SET_TEXT_WRAP = 0x63145D9C883A1A70
    }

    public class InputArgument
    {
        internal readonly object value;

        private InputArgument(object value)
        {
            this.value = value;
        }

        public static implicit operator InputArgument(int value) { return new InputArgument(value); }
        public static implicit operator InputArgument(uint value) { return new InputArgument(value); }
        public static implicit operator InputArgument(bool value) { return new InputArgument(value); }
        public static implicit operator InputArgument(float value) { return new InputArgument(value); }
        public static implicit operator InputArgument(double value) { return new InputArgument(value); }
        public static implicit operator InputArgument(string value) { return new InputArgument(value); }
        public static implicit operator InputArgument(Entity value) { return new InputArgument(value); }
        public static implicit operator InputArgument(Enum value) { return new InputArgument(value); }
        public static implicit operator InputArgument(OutputArgument value) { return new InputArgument(value); }

        internal uint ToUInt32()
        {
            return Convert.ToUInt32(value);
        }
    }

    public class OutputArgument
    {
        internal object result;

        public T GetResult<T>()
        {
            return (T)Convert.ChangeType(result, typeof(T));
        }
    }

    public static class Function
    {
        // The text being put together between BEGIN_TEXT_COMMAND_DISPLAY_TEXT and END_TEXT_COMMAND_DISPLAY_TEXT
        private static string text = "";

        public static void Call(Hash hash, params InputArgument[] arguments)
        {
            Invoke(hash, arguments);
        }

        public static T Call<T>(Hash hash, params InputArgument[] arguments)
        {
            object result = Invoke(hash, arguments);
            return typeof(T).IsEnum ? (T)Enum.ToObject(typeof(T), result) : (T)Convert.ChangeType(result, typeof(T));
        }

        private static object Invoke(Hash hash, InputArgument[] arguments)
        {
            switch (hash)
            {
                case Hash.GET_WEAPONTYPE_GROUP:
                    return WeaponInfo.Of((WeaponHash)arguments[0].ToUInt32()).Group;
                case Hash.GET_PED_AMMO_TYPE_FROM_WEAPON:
                    return WeaponInfo.Of((WeaponHash)arguments[1].ToUInt32()).AmmoType;
                case Hash.GET_PED_AMMO_BY_TYPE:
                    // The ped must come as an Entity here, and a bare handle fails; in
                    // ScriptHookVDotNet an Entity is passed as its handle, so both forms reach the
                    // game alike.
                    return ((Ped)arguments[0].value).Weapons
                        .Where(w => WeaponInfo.Of(w.Hash).AmmoType == arguments[1].ToUInt32())
                        .Sum(w => w.Ammo);
                case Hash.GET_MAX_AMMO:
                    return SetResult(arguments[2], WeaponInfo.Of((WeaponHash)arguments[1].ToUInt32()).MaxAmmo);
                case Hash.GET_MAX_AMMO_BY_TYPE:
                    return SetResult(arguments[2], WeaponInfo.OfAmmoType(arguments[1].ToUInt32()).MaxAmmo);
                case Hash.ADD_AMMO_TO_PED:
                    Weapon weapon = ((Ped)arguments[0].value).Weapons[(WeaponHash)arguments[1].ToUInt32()];
                    if (weapon != null)
                        weapon.Ammo += Convert.ToInt32(arguments[2].value);
                    return null;
                case Hash.GET_VEHICLE_NUMBER_PLATE_TEXT:
                    return ((Vehicle)arguments[0].value).Mods.LicensePlate;
                case Hash.IS_ENTITY_VISIBLE:
                    // Here a handle is required and an Entity makes Convert.ToInt32 throw, while
                    // ScriptHookVDotNet takes either form.
                    int handle = Convert.ToInt32(arguments[0].value);
                    Entity entity = World.entities.Find(e => e.Handle == handle);
                    return entity != null && entity.IsVisible;
                case Hash.BEGIN_TEXT_COMMAND_DISPLAY_TEXT:
                    // The text label passed in is ignored; in the game it is the format that the
                    // added components fill.
                    text = "";
                    return null;
                case Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME:
                    text += (string)arguments[0].value;
                    return null;
                case Hash.END_TEXT_COMMAND_DISPLAY_TEXT:
                    // The x coordinate is ignored here; the game draws the text at both x and y.
                    Host.Draw(Convert.ToSingle(arguments[1].value), text);
                    return null;
                case Hash.SET_TEXT_FONT:
                case Hash.SET_TEXT_SCALE:
                case Hash.SET_TEXT_COLOUR:
                case Hash.SET_TEXT_WRAP:
                case Hash.SET_TEXT_CENTRE:
                case Hash.SET_TEXT_OUTLINE:
                case Hash.SET_TEXT_EDGE:
                case Hash.DISABLE_CONTROL_ACTION:
                case Hash.SET_PAUSE_MENU_ACTIVE:
                    // Taken: the stand-in has no text styles, pause menu or disabled controls
                    return null;
                default:
                    throw new NotSupportedException("The stand-in does not know the native " + hash);
            }
        }

        // A native that answers through an OutputArgument: true where there is an answer
        private static bool SetResult(InputArgument output, int result)
        {
            ((OutputArgument)output.value).result = result;
            return result > 0;
        }
    }
}
