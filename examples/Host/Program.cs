/*
 * Plays the game's part for the rally script on the stand-in of stubs/: sets the player in a car,
 * constructs RallyRaceScript as ScriptHookVDotNet does, runs about 30 frames a second and takes one
 * command a frame from standard input (see README). Prints what the stand-in reports, and a
 * frame's text lines when they change.
 *   Host.exe [CAR [X Y Z [HEADING]]]
 */
using GTA;
using GTA.Math;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace Rally.Example
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            // Numbers after the car name are read with invariant culture, so a dot is always the
            // decimal point; fewer than three keep the default spot, and a fourth sets the
            // heading.
            float[] at = args.Skip(1).Select(a => float.Parse(a, CultureInfo.InvariantCulture)).ToArray();
            // By default the car waits at the first registration spot.
            Vehicle car = Host.Start(args.Length > 0 ? args[0] : "sultan",
                at.Length >= 3 ? new Vector3(at[0], at[1], at[2]) : new Vector3(1232.444f, -283.1679f, 71.4158f),
                at.Length >= 4 ? at[3] : 274.927f);
            Host.Reported += Console.WriteLine;
            var script = new RallyRaceScript();

            var commands = new BlockingCollection<string>();
            // Standard input is read on its own thread, so the blocking ReadLine never stalls the
            // frame loop; IsBackground lets the process exit while that read is still waiting.
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                    commands.Add(line);
                // Marking the queue complete at end of input is what lets the loop below turn an
                // empty, finished queue into "quit".
                commands.CompleteAdding();
            }) { IsBackground = true }.Start();

            string shownText = "";
            var clock = Stopwatch.StartNew();
            long waitUntilMs = 0;
            for (long frame = 1; ; frame++)
            {
                string command = null;
                // TryTake never blocks, so a frame without input still ticks. While a wait is
                // pending no command is taken at all. Example: "wait 500" at 1000 ms keeps input
                // untouched until 1500 ms.
                if (clock.ElapsedMilliseconds >= waitUntilMs && !commands.TryTake(out command) && commands.IsCompleted)
                    command = "quit";
                string[] words = (command ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // Unparseable numbers become 0, so "goto a 2 3" moves to X 0.
                float[] n = words.Skip(1).Select(w => float.TryParse(w, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : 0f).ToArray();
                // The first number is taken as an entity handle; target stays null when it is not
                // a Ped, and knock or rise then do nothing.
                Ped target = n.Length > 0 ? Host.EntityAt((int)n[0]) as Ped : null;
                switch (words.FirstOrDefault())
                {
                    case null: break;
                    case "goto": Host.Goto(new Vector3(n[0], n[1], n[2]), n.Length > 3 ? n[3] : 0f); break;
                    case "wait": waitUntilMs = clock.ElapsedMilliseconds + (long)n[0]; break;
                    // Press and release both reach the script before this frame's Tick.
                    case "key": Host.Key(script, Key(words[1]), true); Host.Key(script, Key(words[1]), false); break;
                    case "down": Host.Key(script, Key(words[1]), true); break;
                    case "up": Host.Key(script, Key(words[1]), false); break;
                    case "exit": Host.Seat(Game.Player.Character, null); break;
                    case "enter": Host.Seat(Game.Player.Character, car); break;
                    case "knock": case "rise": if (target != null) Host.Knock(target, words[0] == "knock"); break;
                    case "world": ListWorld(); break;
                    case "quit":
                        // The script is aborted before the final listing, so that listing shows
                        // the world after its cleanup.
                        Host.Abort(script);
                        ListWorld();
                        return;
                    default: Console.WriteLine("unknown command: " + command); break;
                }

                // Every frame ticks the script once, after any command, and the text is printed
                // only when the joined lines differ from the last shown set.
                Host.Tick(script);
                string text = string.Join("\n", Host.LastFrameText);
                if (text != shownText)
                {
                    foreach (string line in Host.LastFrameText)
                        Console.WriteLine("text: " + line);
                    shownText = text;
                }
                // Targets are absolute, frame times 1000/30 ms, so lateness does not accumulate.
                // Example: frame 3 aims at 100 ms; at 92 ms elapsed it sleeps 8, and a late frame
                // skips its sleep.
                int sleepMs = (int)(frame * 1000 / 30 - clock.ElapsedMilliseconds);
                if (sleepMs > 0)
                    Thread.Sleep(sleepMs);
            }
        }

        /// <summary>
        /// Key names match case-insensitively; an unknown name makes Enum.Parse throw.
        /// </summary>
        private static Keys Key(string name) => (Keys)Enum.Parse(typeof(Keys), name, true);

        private static void ListWorld()
        {
            foreach (Entity e in Host.Entities)
            {
                Ped ped = e as Ped;
                Console.WriteLine("entity: {0} {1} {2} {3} heading {4:0.0}{5}{6} alpha {7}{8}",
                    e.GetType().Name.ToLowerInvariant(), e.Handle, e.Model.Name, e.Position, e.Heading,
                    ped?.CurrentVehicle != null ? " in vehicle " + ped.CurrentVehicle.Handle + " seat " + ped.Seat : "",
                    e.IsPositionFrozen ? " frozen" : "", e.Alpha, ped?.CurrentTask != null ? " task " + ped.CurrentTask : "");
            }
            foreach (Blip blip in Host.Blips)
                Console.WriteLine("blip: " + blip);
            // Markers are printed before lights, both from the last ticked frame.
            foreach (string marker in Host.LastFrameMarkers.Concat(Host.LastFrameLights))
                Console.WriteLine("drawn: " + marker);
        }
    }
}
