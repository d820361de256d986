/*
 * Holds the state that the race script's methods share: checkpoint lists for each route, paths for
 * stored records and ghosts, the ghost car and camera helicopter with its pilot, the chosen start
 * and finish, and the blips for the registration markers and the race in progress. It also imports
 * two Win32 calls so the game window can be minimized or brought to the front.
 */
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using System;
using System.Collections.Generic;
using System.Media;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Rally
{
    public partial class RallyRaceScript : Script
    {
        private Ped _coDriverPed;

        private const string SupportUrl = "https://support.example/donate";
        private const string ModPageUrl = "https://mods.example/gta5/mods/0";

        private const double TwoHoursMs = 2 * 60 * 60 * 1000;
        /// <summary>
        /// A 60 ms spacing gives about 16.7 ghost samples per second of racing.
        /// </summary>
        private const double GhostSampleIntervalMs = 60.0;

        private const string TvHeliModelName = "frogger";

        /// <summary>
        /// Because these fields are readonly, each list reference is set only during construction.
        /// </summary>
        private readonly List<Vector3> _baseCheckpoints;
        private readonly List<Vector3> _rally3Checkpoints;
        private readonly List<Vector3> _vinewoodBaseCheckpoints;
        private readonly List<Vector3> _rockfordHillsCheckpoints;

        private readonly string _recordsFilePath;
        private readonly string _ghostsDirectoryPath;

        private Vehicle _ghostVehicle;
        private Blip _ghostBlip;

        private Vehicle _tvHeli;
        private Ped _tvHeliPilot;
        private Vector3 _tvHeliSmoothedPos;

        private Vector3 _activeStartPos;
        private float _activeStartHeading;
        private Vector3 _activeFinishPos;

        private Blip _rally1RegBlip;
        private Blip _rally2RegBlip;
        private Blip _rally3RegBlip;
        private Blip _vinewood1RegBlip;
        private Blip _vinewood2RegBlip;
        private Blip _rockfordHillsRegBlip;
        private Blip _activeRaceBlip;

        /// <summary>
        /// ShowWindowAsync posts the show-state change to the window's own thread, so the caller
        /// does not wait for it.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// This is the Win32 show command value that minimizes a window when passed as nCmdShow.
        /// </summary>
        private const int SW_MINIMIZE = 6;
    }
}
