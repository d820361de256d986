/*
 * Stand-in for ScriptHookVDotNet's World and the game world behind it, not the real library: a
 * table of live entities by handle, the blips and the set of loaded models. There is no terrain, so
 * no ground height is ever found. Markers drawn in a frame are kept for the host (Host.cs).
 */
using GTA.Math;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace GTA
{
    public static class World
    {
        internal static readonly SortedDictionary<int, Entity> Entities = new SortedDictionary<int, Entity>();
        internal static readonly List<Blip> Blips = new List<Blip>();
        internal static readonly HashSet<int> LoadedModels = new HashSet<int>();
        internal static int LastHandle;

        public static Blip CreateBlip(Vector3 position)
        {
            var blip = new Blip(position);
            Blips.Add(blip);
            Host.Unreported.Add(blip);
            return blip;
        }

        /// <summary>
        /// Null unless the model is a ped model that is loaded; likewise for vehicles and props.
        /// </summary>
        public static Ped CreatePed(Model model, Vector3 position, float heading = 0f) =>
            model.IsPed && model.IsLoaded ? new Ped(model, position, heading) : null;

        public static Vehicle CreateVehicle(Model model, Vector3 position, float heading = 0f) =>
            model.IsVehicle && model.IsLoaded ? new Vehicle(model, position, heading) : null;

        public static Prop CreateProp(Model model, Vector3 position, bool dynamic, bool placeOnGround) =>
            model.IsInCdImage && !model.IsPed && !model.IsVehicle && model.IsLoaded ? new Prop(model, position) : null;

        public static Vehicle[] GetAllVehicles() => Entities.Values.OfType<Vehicle>().ToArray();

        public static Ped[] GetAllPeds() => Entities.Values.OfType<Ped>().ToArray();

        public static float GetGroundHeight(Vector2 position) => 0f;

        public static void DrawMarker(MarkerType type, Vector3 position, Vector3 direction, Vector3 rotation, Vector3 scale, Color color) =>
            Host.FrameMarkers.Add(type + " at " + position + " size " + scale + " colour " + color.R + "," + color.G + "," + color.B);
    }
}
