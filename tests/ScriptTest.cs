/*
 * Drives RallyRaceScript only as the host does, through the stand-in's Host: each test gets a new
 * world with the player in a sultan at the Mountain Rally 1 registration spot, a new script and an
 * empty records folder in the temporary Documents folder that the README's test command sets.
 */
using GTA;
using GTA.Math;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Rally.Tests
{
    public abstract class ScriptTest
    {
        protected static readonly Vector3 Rally1Reg = new Vector3(1232.444f, -283.1679f, 71.4158f);
        protected static readonly Vector3 Rally1Start = new Vector3(1274.442f, -278.0524f, 80.6878f + 0.35f);
        protected static readonly string Records = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "GTA5_Rally_Records");
        protected static readonly string RecordsFile = Path.Combine(Records, "rally_records.txt");
        protected static readonly string GhostFile = Path.Combine(Records, "Ghosts", "ghost_MountainRally1.txt");
        protected const string Go = "sound: GO HUD_MINI_GAME_SOUNDSET";
        protected readonly Vehicle Car;
        protected readonly Ped Player;
        protected readonly RallyRaceScript Script;

        protected ScriptTest()
        {
            // The README's test command gives the run a temporary Documents folder; never the user's.
            Assert.StartsWith(Path.GetTempPath(), Records);
            if (Directory.Exists(Records))
                Directory.Delete(Records, true);
            Car = Host.Start("sultan", Rally1Reg, 274.927f);
            Player = Game.Player.Character;
            Script = new RallyRaceScript();
        }

        protected void Tick(int frames = 1)
        {
            for (int i = 0; i < frames; i++)
                Host.Tick(Script);
        }

        protected void Press(Keys key)
        {
            Host.Key(Script, key, true);
            Host.Key(Script, key, false);
        }

        /// <summary>
        /// Runs frames about 20 ms apart in real time until done holds or the seconds run out.
        /// </summary>
        protected bool TickUntil(Func<bool> done, double seconds)
        {
            var clock = Stopwatch.StartNew();
            while (true)
            {
                Tick();
                if (done())
                    return true;
                if (clock.Elapsed.TotalSeconds > seconds)
                    return false;
                Thread.Sleep(20);
            }
        }

        protected void StartAt(Vector3 registration)
        {
            Host.Goto(registration, 0f);
            Tick();
            Press(Keys.Return);
        }

        protected void StartAndWaitForGo()
        {
            StartAt(Rally1Reg);
            WaitForGo();
        }

        protected void WaitForGo()
        {
            int before = Host.Reports.Count(r => r == Go);
            Assert.True(TickUntil(() => Host.Reports.Count(r => r == Go) > before, 7));
        }

        protected static Blip RaceBlip() => Host.Blips.SingleOrDefault(b => b.Name == "Rally Checkpoint" || b.Name == "Rally Finish");

        /// <summary>
        /// Drives to each blip the race shows, as a player follows them, until the finish.
        /// </summary>
        protected void DriveToFinish()
        {
            for (int i = 0; i < 100 && RaceBlip() != null; i++)
            {
                Host.Goto(RaceBlip().Position, 25f);
                Tick();
            }
        }

        protected static List<T> All<T>(string model) where T : Entity =>
            Host.Entities.OfType<T>().Where(e => e.Model.Name == model).ToList();

        protected static List<Ped> Crowd() =>
            Host.Entities.OfType<Ped>().Where(p => p.Model.Name.StartsWith("a_") && !p.Model.Name.StartsWith("a_c_") && p.Model.Name != "a_m_y_motox_01").ToList();

        protected static int RegistrationBlips() => Host.Blips.Count(b => b.Name.EndsWith(" Registration"));

        protected static float AngleBetween(float a, float b) => Math.Abs((a - b + 540f) % 360f - 180f);

        protected static void WriteRecords(params string[] lines) => File.WriteAllLines(RecordsFile, lines);

        /// <summary>
        /// A Mountain Rally 1 ghost file with the given header and two frames from the start line.
        /// </summary>
        protected static void WriteGhost(string header, string secondFrame = "200.0 | 1308.0340 | -265.5387 | 93.4797 | 0.00 | 0.00 | 270.69") =>
            File.WriteAllLines(GhostFile, new[] { header, "0.0 | 1274.4420 | -278.0524 | 81.0378 | 0.00 | 0.00 | 270.69", secondFrame });

        protected static string Record(string direction, string time, double ms, string vehicle) =>
            string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "[2026-01-01 10:00:00] Direction: {0,-16} | Time: {1} ({2:0.0} ms) | Vehicle: {3}", direction, time, ms, vehicle);
    }
}
