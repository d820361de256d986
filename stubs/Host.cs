/*
 * Stand-in only, no part of ScriptHookVDotNet's API: the game's side of the stand-in. A host (the
 * example program or a test) sets the world up, raises frames and keys on a loaded script as
 * ScriptHookVDotNet does, moves the player and knocks peds down, and reads what a player would see
 * or hear: Reports holds each notification, subtitle, front-end sound, ped speech and blip made or
 * removed as a "kind: text" line, and the LastFrame lists hold the text, markers and lights drawn
 * in the last frame.
 */
using GTA.Math;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace GTA
{
    public static class Host
    {
        public static readonly List<string> Reports = new List<string>();
        public static event Action<string> Reported;

        public static List<string> LastFrameText { get; private set; } = new List<string>();
        public static List<string> LastFrameMarkers { get; private set; } = new List<string>();
        public static List<string> LastFrameLights { get; private set; } = new List<string>();

        internal static List<string> FrameText = new List<string>();
        internal static List<string> FrameMarkers = new List<string>();
        internal static List<string> FrameLights = new List<string>();
        internal static List<string> FrameSubtitles = new List<string>();
        internal static List<string> LastFrameSubtitles = new List<string>();
        internal static readonly HashSet<string> RequestedAnimDicts = new HashSet<string>();
        internal static readonly HashSet<string> LoadedAnimDicts = new HashSet<string>();
        internal static readonly List<Blip> Unreported = new List<Blip>();

        public static IEnumerable<Entity> Entities => World.Entities.Values;
        public static IEnumerable<Blip> Blips => World.Blips;

        /// <summary>
        /// Empties the world, then puts the player in the driver seat of a car of carModel.
        /// </summary>
        public static Vehicle Start(string carModel, Vector3 position, float heading)
        {
            World.Entities.Clear();
            World.Blips.Clear();
            World.LoadedModels.Clear();
            Reports.Clear();
            Unreported.Clear();
            RequestedAnimDicts.Clear();
            LoadedAnimDicts.Clear();
            LastFrameSubtitles.Clear();
            Model.Add(carModel, 'v');
            Model.Add("player_zero", 'p');
            var car = new Vehicle(new Model(carModel), position, heading);
            var player = new Ped(new Model("player_zero"), position, heading);
            player.SetVehicle(car, -1);
            Game.Player.Character = player;
            return car;
        }

        /// <summary>
        /// One frame: streaming, then the script's Tick; what it drew becomes the last frame's.
        /// </summary>
        public static void Tick(Script script)
        {
            StreamIn();
            script.OnTick();
            LastFrameText = FrameText;
            LastFrameMarkers = FrameMarkers;
            LastFrameLights = FrameLights;
            LastFrameSubtitles = FrameSubtitles;
            FrameText = new List<string>();
            FrameMarkers = new List<string>();
            FrameLights = new List<string>();
            FrameSubtitles = new List<string>();
            ReportNewBlips();
        }

        public static void Key(Script script, Keys key, bool down)
        {
            script.OnKey(key, down);
            ReportNewBlips();
        }

        /// <summary>
        /// Unloads the script, as a reload does.
        /// </summary>
        public static void Abort(Script script)
        {
            script.OnAborted();
            ReportNewBlips();
        }

        /// <summary>
        /// The player drives there, or walks there on foot, at that speed along its heading.
        /// </summary>
        public static void Goto(Vector3 position, float speed)
        {
            Ped player = Game.Player.Character;
            Entity mover = (Entity)player.CurrentVehicle ?? player;
            mover.Position = position;
            mover.Velocity = mover.ForwardVector * speed;
        }

        /// <summary>
        /// Puts a ped into a vehicle seat, or out of its vehicle onto the ground beside it.
        /// </summary>
        public static void Seat(Ped ped, Vehicle vehicle, int seat = -1) => ped.SetVehicle(vehicle, seat);

        /// <summary>
        /// The game's physics knocks a ped down, ending its task, or lets it get up again.
        /// </summary>
        public static void Knock(Ped ped, bool down)
        {
            ped.IsRagdoll = down;
            if (down)
                ped.CurrentTask = null;
        }

        public static Entity EntityAt(int handle) => World.Entities.TryGetValue(handle, out Entity entity) ? entity : null;

        internal static void StreamIn()
        {
            LoadedAnimDicts.UnionWith(RequestedAnimDicts);
            RequestedAnimDicts.Clear();
        }

        internal static void Report(string kind, string text)
        {
            string line = kind + ": " + text;
            Reports.Add(line);
            Reported?.Invoke(line);
        }

        private static void ReportNewBlips()
        {
            foreach (Blip blip in Unreported)
                Report("blip", blip.ToString());
            Unreported.Clear();
        }
    }
}
