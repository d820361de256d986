/*
 * Stand-in for ScriptHookVDotNet's GTA.Native and the game's natives, not the real library: a Hash
 * for each native the script names, and Function.Call acting on the stand-in world. Natives that
 * read or change the world (coordinates, heading, seats, anim dictionaries, clock, ground, alpha)
 * do so; a TASK_ native becomes the ped's CurrentTask; sounds, speech, text and spotlights go to
 * the host; the rest are accepted with no effect.
 */
using GTA.Math;
using System;
using System.Linq;

namespace GTA.Native
{
    /// <summary>
    /// The members count up from zero in this stub, unlike ScriptHookVDotNet, where each member's
    /// value is the native's hash; Invoke picks the case by member name instead.
    /// </summary>
    public enum Hash : ulong
    {
        ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, BEGIN_TEXT_COMMAND_DISPLAY_TEXT, CLEAR_PED_PROP, CLEAR_PED_TASKS,
        CLEAR_PED_TASKS_IMMEDIATELY, CREATE_PED_INSIDE_VEHICLE, DRAW_RECT, DRAW_SPOT_LIGHT, END_TEXT_COMMAND_DISPLAY_TEXT,
        GET_CLOCK_HOURS, GET_GROUND_Z_FOR_3D_COORD, GET_VEHICLE_MAX_NUMBER_OF_PASSENGERS, GIVE_PED_HELMET,
        HAS_ANIM_DICT_LOADED, IS_PED_FALLING, IS_PED_GETTING_UP, IS_PED_IN_VEHICLE, IS_VEHICLE_ON_ALL_WHEELS,
        IS_VEHICLE_SEAT_FREE, PLACE_OBJECT_ON_GROUND_PROPERLY, PLAY_PED_AMBIENT_SPEECH_NATIVE, PLAY_SOUND_FRONTEND,
        REMOVE_PED_HELMET, REQUEST_ANIM_DICT, SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, SET_ENTITY_ALPHA,
        SET_ENTITY_ANIM_CURRENT_TIME, SET_ENTITY_ANIM_SPEED, SET_ENTITY_COORDS_NO_OFFSET, SET_ENTITY_HEADING,
        SET_ENTITY_NO_COLLISION_ENTITY, SET_HELI_BLADES_FULL_SPEED, SET_HELI_BLADES_SPEED,
        SET_PARKED_VEHICLE_DENSITY_MULTIPLIER_THIS_FRAME, SET_PED_ALERTNESS, SET_PED_COMBAT_ATTRIBUTES,
        SET_PED_CONFIG_FLAG, SET_PED_DENSITY_MULTIPLIER_THIS_FRAME, SET_PED_FLEE_ATTRIBUTES, SET_PED_INTO_VEHICLE,
        SET_PED_KEEP_TASK, SET_PED_PROP_INDEX, SET_RANDOM_VEHICLE_DENSITY_MULTIPLIER_THIS_FRAME,
        SET_SCENARIO_PED_DENSITY_MULTIPLIER_THIS_FRAME, SET_TEXT_CENTRE, SET_TEXT_COLOUR, SET_TEXT_DROP_SHADOW,
        SET_TEXT_FONT, SET_TEXT_SCALE, SET_VEHICLE_BRAKE_LIGHTS, SET_VEHICLE_DENSITY_MULTIPLIER_THIS_FRAME,
        SET_VEHICLE_ON_GROUND_PROPERLY, TASK_COWER, TASK_GO_STRAIGHT_TO_COORD, TASK_PLAY_ANIM, TASK_SMART_FLEE_PED,
        TASK_START_SCENARIO_IN_PLACE,
    }

    public class InputArgument
    {
        internal object Value;

        public InputArgument(object value)
        {
            Value = value;
        }

        public static implicit operator InputArgument(int value) => new InputArgument(value);
        public static implicit operator InputArgument(float value) => new InputArgument(value);
        public static implicit operator InputArgument(bool value) => new InputArgument(value);
        public static implicit operator InputArgument(string value) => new InputArgument(value);

        public override string ToString() => Convert.ToString(Value, System.Globalization.CultureInfo.InvariantCulture);
    }

    public class OutputArgument : InputArgument
    {
        public OutputArgument() : base(null)
        {
        }

        public T GetResult<T>() => Value == null ? default(T) : (T)Convert.ChangeType(Value, typeof(T));
    }

    public static class Function
    {
        private static string _text = "";

        public static void Call(Hash hash, params InputArgument[] args) => Invoke(hash, args);

        public static T Call<T>(Hash hash, params InputArgument[] args)
        {
            object result = Invoke(hash, args);
            if (typeof(Entity).IsAssignableFrom(typeof(T)))
                return (T)(object)Host.EntityAt(result is int handle ? handle : 0);
            return result == null ? default(T) : (T)Convert.ChangeType(result, typeof(T));
        }

        private static object Invoke(Hash hash, InputArgument[] args)
        {
            Entity entity = args.Length > 0 && args[0].Value is int handle ? Host.EntityAt(handle) : null;
            Ped ped = entity as Ped;
            Vehicle veh = entity as Vehicle;
            switch (hash)
            {
                case Hash.SET_ENTITY_COORDS_NO_OFFSET:
                    if (entity != null) entity.Position = new Vector3(F(args[1]), F(args[2]), F(args[3]));
                    return null;
                case Hash.SET_ENTITY_HEADING:
                    if (entity != null) entity.Heading = F(args[1]);
                    return null;
                case Hash.SET_ENTITY_ALPHA:
                    if (entity != null) entity.Alpha = (int)args[1].Value;
                    return null;
                case Hash.CREATE_PED_INSIDE_VEHICLE:
                    Ped created = veh == null ? null : World.CreatePed(new Model((int)args[2].Value), veh.Position, veh.Heading);
                    created?.SetVehicle(veh, (int)args[3].Value);
                    return created?.Handle ?? 0;
                case Hash.IS_VEHICLE_SEAT_FREE:
                    return veh != null && !veh.Seats.ContainsKey((int)args[1].Value);
                case Hash.GET_VEHICLE_MAX_NUMBER_OF_PASSENGERS:
                    // Any vehicle reports three passenger seats in this stub, whatever its model,
                    // unlike the game, where the count comes from the vehicle model.
                    return veh != null ? 3 : 0;
                case Hash.IS_PED_IN_VEHICLE:
                    return ped != null && ped.CurrentVehicle == Host.EntityAt((int)args[1].Value);
                case Hash.SET_PED_INTO_VEHICLE:
                    if (ped != null && Host.EntityAt((int)args[1].Value) is Vehicle into)
                        ped.SetVehicle(into, (int)args[2].Value);
                    return null;
                case Hash.REQUEST_ANIM_DICT:
                    Host.RequestedAnimDicts.Add((string)args[0].Value);
                    return null;
                case Hash.HAS_ANIM_DICT_LOADED:
                    return Host.LoadedAnimDicts.Contains((string)args[0].Value);
                case Hash.GET_CLOCK_HOURS:
                    return 12; // the stand-in's clock stands at noon
                // All three always answer false in this stub; in the game the ground query
                // succeeds where collision is loaded, and the two ped checks follow the ped's
                // actual state.
                case Hash.GET_GROUND_Z_FOR_3D_COORD:
                case Hash.IS_PED_FALLING:
                case Hash.IS_PED_GETTING_UP:
                    return false;
                // Always true in this stub, unlike the game, which checks whether every wheel of
                // the vehicle touches the ground.
                case Hash.IS_VEHICLE_ON_ALL_WHEELS:
                    return true;
                case Hash.CLEAR_PED_TASKS:
                case Hash.CLEAR_PED_TASKS_IMMEDIATELY:
                    if (ped != null) ped.CurrentTask = null;
                    return null;
                case Hash.PLAY_SOUND_FRONTEND:
                    Host.Report("sound", args[1] + " " + args[2]);
                    return null;
                case Hash.PLAY_PED_AMBIENT_SPEECH_NATIVE:
                    Host.Report("speech", args[0] + " " + args[1]);
                    return null;
                case Hash.BEGIN_TEXT_COMMAND_DISPLAY_TEXT:
                    _text = "";
                    return null;
                case Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME:
                    _text += args[0];
                    return null;
                case Hash.END_TEXT_COMMAND_DISPLAY_TEXT:
                    Host.FrameText.Add(_text);
                    return null;
                case Hash.DRAW_SPOT_LIGHT:
                    Host.FrameLights.Add("spotlight from " + new Vector3(F(args[0]), F(args[1]), F(args[2])) +
                        " toward " + new Vector3(F(args[3]), F(args[4]), F(args[5])));
                    return null;
            }
            if (ped != null && hash.ToString().StartsWith("TASK_"))
                ped.CurrentTask = hash + " " + string.Join(" ", args.Skip(1));
            return null;
        }

        private static float F(InputArgument arg) => Convert.ToSingle(arg.Value);
    }
}
