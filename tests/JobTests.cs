/*
 * One test for each job of the script (the two-hour support reminder aside), run as the host runs
 * it.
 */
using GTA;
using GTA.Math;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Rally.Tests
{
    /// <summary>
    /// Each test drives the loaded script through the stub host. Host.Goto and Host.Seat move the
    /// player, and the assertions read Host.Reports, the last frame's drawn lists, the entity table
    /// and the blips.
    /// </summary>
    public class JobTests : ScriptTest
    {
        [Fact]
        public void Load_MakesTheRecordFoldersAndAttachesTheHandlers()
        {
            // The folder is checked before any tick has run, so it has to exist from the moment
            // the script loads.
            Assert.True(Directory.Exists(Path.Combine(Records, "Ghosts")));
            Tick();
            Assert.Equal(6, RegistrationBlips());
        }

        [Fact]
        public void Registration_ShowsBlipsZonesAndThePanelNearASpot()
        {
            Tick();
            Assert.Equal(6, RegistrationBlips());
            Assert.Equal(6, Host.LastFrameMarkers.Count);
            // The panel's three lines are the event name, the track best and the best for the
            // player's SULTAN. Dashes and None mean neither record exists yet.
            Assert.Equal(new[] { "MOUNTAIN RALLY 1", "Track Best: --:--.--", "Car (SULTAN): None" }, Host.LastFrameText);
            // ShowSubtitle reports a text only when it was not shown in the previous or the
            // current frame, so this one line stands for a prompt that is held over many frames.
            Assert.Contains("subtitle: Press ~g~ENTER~w~ to start race", Host.Reports);

            // Moved 8.5 metres along X from the spot, nothing is drawn, so the panel appears only
            // closer than that.
            Host.Goto(Rally1Reg + new Vector3(8.5f, 0f, 0f), 0f);
            Tick();
            Assert.Empty(Host.LastFrameText);

            // Seated in no vehicle, the player sees no registration blips after the next frame;
            // LeavingTheCar shows they come back once the player is in a car again.
            Host.Seat(Player, null);
            Tick();
            Assert.Empty(Host.Blips);
        }

        [Fact]
        public void Start_EachRegistrationSpotStartsItsEventOnItsStartLine()
        {
            // Each row holds the registration spot, the name shown in the ready notification, and
            // the start line position and heading the car must be placed at.
            var events = new[]
            {
                (Rally1Reg, "MOUNTAIN RALLY 1", Rally1Start, 270.692f),
                (new Vector3(1505.074f, 771.238f, 76.8182f), "MOUNTAIN RALLY 2", new Vector3(1494.407f, 779.6018f, 77.4397f), 323.4222f),
                (new Vector3(2300.433f, 1121.47f, 59.6347f), "MOUNTAIN RALLY 3", new Vector3(2293.354f, 1092.13f, 64.7656f), 93.6704f),
                (new Vector3(-195.188f, 1303.248f, 303.507f), "VINEWOOD 1", new Vector3(-187.3499f, 1295.088f, 303.6192f), 236.4993f),
                (new Vector3(1084.474f, 526.217f, 94.5864f), "VINEWOOD 2", new Vector3(1095.261f, 559.9783f, 96.5357f), 348.1678f),
                (new Vector3(-722.4669f, 963.7115f, 237.2513f), "ROCKFORD HILLS", new Vector3(-715.4473f, 972.2988f, 237.7482f), 201.2146f),
            };
            // All six events are started one after another in one world, so each start must work
            // after the previous event was ended by leaving the car.
            foreach (var (registration, name, start, heading) in events)
            {
                StartAt(registration);
                Assert.Equal("notification: ~g~" + name + "~w~ ready!", Host.Reports.Last(r => r.StartsWith("notification")));
                Assert.True(Car.Position.DistanceTo(start) < 0.01f, name);
                Assert.True(AngleBetween(Car.Heading, heading) < 0.01f, name);
                Assert.Equal(0, RegistrationBlips());
                // Starting spawns tyre props and a crowd. It also spawns exactly one helicopter
                // driven by the only pilot ped, and exactly one co-driver ped, who sits in the
                // player's car.
                Assert.NotEmpty(All<Prop>("prop_offroad_tyres02"));
                Assert.NotEmpty(Crowd());
                Assert.Equal(All<Ped>("s_m_m_pilot_01").Single(), All<Vehicle>("frogger").Single().Driver);
                Assert.Equal(Car, All<Ped>("a_m_y_motox_01").Single().CurrentVehicle);

                // Leaving the car for a frame ends the event; the player is then put back for the
                // next row.
                Host.Seat(Player, null);
                Tick();
                Host.Seat(Player, Car);
            }
        }

        [Fact]
        public void Countdown_HoldsTheCarAndCountsFiveToOneThenGo()
        {
            StartAt(Rally1Reg);
            // Host.Goto gives the car a velocity of 20 along its forward vector. After one frame
            // its speed is zero and the handbrake is forced on, so the countdown holds the car in
            // place.
            Host.Goto(Car.Position, 20f);
            Tick();
            Assert.Equal(0f, Car.Speed);
            Assert.True(Car.IsHandbrakeForcedOn);

            // Only a first line that differs from the one last added is kept, so a number drawn
            // for many frames is listed once, and the list ends at GO!.
            var shown = new System.Collections.Generic.List<string>();
            TickUntil(() =>
            {
                string text = Host.LastFrameText.FirstOrDefault();
                if (text != null && text != shown.LastOrDefault())
                    shown.Add(text);
                return text == "GO!";
            }, 7);
            Assert.Equal(new[] { "5", "4", "3", "2", "1", "GO!" }, shown);
            // The Native stub reports PLAY_SOUND_FRONTEND's audio name and sound set, and exactly
            // five of these are expected, one per number from 5 to 1.
            Assert.Equal(5, Host.Reports.Count(r => r == "sound: 321 HUD_MINI_GAME_SOUNDSET"));
            Assert.Contains(Go, Host.Reports);
            Assert.False(Car.IsHandbrakeForcedOn);
            Assert.Equal("Rally Checkpoint at (1308.03, -265.54, 93.48) with route", RaceBlip().ToString());
        }

        [Fact]
        public void Race_TakesCheckpointsInOrderWithinTenMetresAndTheFinishSavesTheRecord()
        {
            StartAndWaitForGo();
            Vector3 first = RaceBlip().Position;
            // The 10.5 metre check leaves the blip on the same checkpoint, while the 9.5 metre one
            // moves it on, so a checkpoint counts only within ten metres of it.
            Host.Goto(new Vector3(1285.837f, -200.1838f, 101.6768f), 25f);
            Tick();
            Host.Goto(first + new Vector3(0f, 10.5f, 0f), 25f);
            Tick();
            Assert.Equal(first, RaceBlip().Position);
            Host.Goto(first + new Vector3(0f, 9.5f, 0f), 25f);
            Tick();
            Assert.NotEqual(first, RaceBlip().Position);

            DriveToFinish();
            // The pattern allows only a time under ten seconds. Both records are new, and the
            // records file then holds exactly this one line, with a date stamp, the time in
            // milliseconds and the car's model name.
            Assert.Matches(@"^notification: ~g~FINISH \(MOUNTAIN RALLY 1\)!~w~ Time: ~y~00:0\d\.\d\d ~g~\(NEW TRACK & CAR RECORD!\)~w~$",
                Host.Reports.Last(r => r.StartsWith("notification")));
            Assert.Matches(@"^\[\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\] Direction: MOUNTAIN RALLY 1 \| Time: 00:0\d\.\d\d \(\d+\.\d ms\) \| Vehicle: SULTAN$",
                File.ReadAllLines(RecordsFile).Single());
            // One more frame draws the record banner. After the race, only the car and the player
            // are left, listed in handle order because World.Entities is sorted by handle.
            Tick();
            Assert.Contains("NEW TRACK & CAR RECORD!", Host.LastFrameText);
            Assert.Equal(new Entity[] { Car, Player }, Host.Entities);
            Assert.Equal(6, RegistrationBlips());
        }

        [Fact]
        public void Ghost_ATrackRecordIsSavedAndReplayedAtTheNextStart()
        {
            StartAndWaitForGo();
            // The test expects the replay to follow real time. The run stood on the start line for
            // about 100 ms after GO, so 200 ms after the next GO the ghost should be at the first
            // checkpoint.
            Thread.Sleep(100);
            Vector3 firstCheckpoint = RaceBlip().Position;
            DriveToFinish();
            // The ghost file begins with a header holding the car's model hash and the run time in
            // milliseconds.
            Assert.StartsWith("# MODEL:" + Car.Model.Hash + " | TIME_MS:", File.ReadAllLines(GhostFile)[0]);

            StartAt(Rally1Reg);
            Assert.Contains("notification: ~g~MOUNTAIN RALLY 1~w~ ready! | ~b~Ghost ON", Host.Reports);
            // The ghost is a second car of the same model. It is half transparent at alpha 125,
            // frozen in place and given its own blip, and before GO it waits on the start line.
            Vehicle ghost = All<Vehicle>("sultan").Single(v => v != Car);
            Assert.Equal(125, ghost.Alpha);
            Assert.True(ghost.IsPositionFrozen);
            Assert.Contains(Host.Blips, b => b.Name == "Ghost Car");
            Tick();
            Assert.True(ghost.Position.DistanceTo(Rally1Start) < 0.5f);

            WaitForGo();
            Thread.Sleep(200);
            Tick();
            Assert.True(ghost.Position.DistanceTo(firstCheckpoint) < 0.5f);
        }

        [Fact]
        public void Retire_HoldingMinusForFiveSecondsTakesThePlayerBackToRegistration()
        {
            StartAt(Rally1Reg);
            // The minus key goes down and is never released. The retire notification must come 5
            // to 5.5 seconds of real time later, after a subtitle for each second counted down.
            Host.Key(Script, Keys.Subtract, true);
            var held = Stopwatch.StartNew();
            Assert.True(TickUntil(() => Host.Reports.Contains("notification: ~y~Race retired.~w~ Teleported back to registration."), 7));
            Assert.InRange(held.Elapsed.TotalSeconds, 5.0, 5.5);
            foreach (int second in new[] { 5, 4, 3, 2, 1 })
                Assert.Contains("subtitle: Retiring in ~r~" + second + "s~w~...", Host.Reports);
            // The car is set back on the registration spot raised 0.35 metres, and everything
            // spawned for the event is gone.
            Assert.True(Car.Position.DistanceTo(Rally1Reg + new Vector3(0f, 0f, 0.35f)) < 0.01f);
            Assert.Equal(new Entity[] { Car, Player }, Host.Entities);
            Assert.Equal(6, RegistrationBlips());
        }

        [Fact]
        public void LeavingTheCar_EndsTheRaceAndRemovesEverything()
        {
            StartAt(Rally1Reg);
            // Leaving the car ends the event and removes every blip, the registration blips
            // included, until the player sits in a car again.
            Host.Seat(Player, null);
            Tick();
            Assert.Equal(new Entity[] { Car, Player }, Host.Entities);
            Assert.Empty(Host.Blips);

            Host.Seat(Player, Car);
            Tick();
            Assert.Equal(6, RegistrationBlips());
        }

        [Fact]
        public void Crowd_FacesTheCarCheersChangesAnimationAndRecoversFromAKnockdown()
        {
            StartAt(Rally1Reg);
            // Only spectators within 80 metres of the car are watched, and the first of them is
            // the one knocked down.
            var crowd = Crowd().Where(p => p.Position.DistanceTo(Car.Position) < 80f).ToList();
            var firstTasks = crowd.Select(p => p.CurrentTask).ToList();
            Ped knocked = crowd[0];
            // Knock sets IsRagdoll and clears the ped's task. After one frame down the ped is let
            // up, and the script has to give it a task again 2.9 to 4 seconds later.
            Host.Knock(knocked, true);
            Tick();
            Host.Knock(knocked, false);
            var risen = Stopwatch.StartNew();
            Assert.True(TickUntil(() => knocked.CurrentTask != null, 4));
            Assert.InRange(risen.Elapsed.TotalSeconds, 2.9, 4);

            // The first change of animation comes 6.5 to 15 seconds after the spawn.
            Assert.True(TickUntil(() => crowd.Skip(1).Any(p => p.CurrentTask != firstTasks[crowd.IndexOf(p)]), 16));
            // Every other watched spectator faces the car to within 2 degrees, measured against
            // the bearing that Heading computes.
            Assert.All(crowd.Skip(1), p => Assert.True(AngleBetween(p.Heading, Heading(p.Position, Car.Position)) < 2f));
            // A speech report carries the ped's handle and then the speech name, the first two
            // arguments of PLAY_PED_AMBIENT_SPEECH_NATIVE.
            Assert.Contains(Host.Reports, r => Regex.IsMatch(r, "^speech: \\d+ (GENERIC_CHEER|CHEER_HIGH|CHEER|APPLAUSE|GENERIC_WHISTLE)$"));
        }

        [Fact]
        public void Helicopter_CirclesTheCarWithItsSpotlightAndTheCoDriverIsPutBack()
        {
            StartAt(Rally1Reg);
            Tick();
            Vehicle heli = All<Vehicle>("frogger").Single();
            // Two frames 200 ms apart must show the helicopter has moved. It stays 10 to 25 metres
            // from the car across the ground and 8 to 21 metres above it, and exactly one
            // spotlight is drawn.
            Vector3 before = heli.Position;
            Thread.Sleep(200);
            Tick();
            Assert.NotEqual(before, heli.Position);
            Vector3 offset = heli.Position - Car.Position;
            Assert.InRange(new Vector3(offset.X, offset.Y, 0f).Length(), 10f, 25f);
            Assert.InRange(offset.Z, 8f, 21f);
            Assert.Single(Host.LastFrameLights);

            Ped coDriver = All<Ped>("a_m_y_motox_01").Single();
            // A co-driver taken out of the car is put back by the next frame into seat 0, the seat
            // after the driver's -1.
            Host.Seat(coDriver, null);
            Tick();
            Assert.Equal(Car, coDriver.CurrentVehicle);
            Assert.Equal(0, coDriver.Seat);
        }

        [Fact]
        public void Wildlife_AppearsWithin68MetresFacingItsLineAndFleesWithin36()
        {
            // Five of the six wildlife lines of the first route with their headings; the sixth,
            // heading 350.7, faces too close to 0 to show a heading read as 0.
            var spots = new[]
            {
                (new Vector3(1875.1750f, 1279.4680f, 150.1667f), 269.7836f),
                (new Vector3(1964.9320f, 1225.9750f, 183.2453f), 273.4843f),
                (new Vector3(2014.8330f, 1047.6680f, 205.6388f), 305.2477f),
                (new Vector3(1776.2220f, 462.6389f, 171.9264f), 234.0305f),
                (new Vector3(1508.5120f, -114.8597f, 150.3018f), 48.1763f),
            };
            int seen = 0;
            // A start plans none of them about four times in ten, so it is tried again.
            for (int attempt = 0; attempt < 20 && seen == 0; attempt++)
            {
                StartAt(Rally1Reg);
                foreach (var (spot, heading) in spots)
                {
                    // From 75 metres above a spot no animal is within 5 metres of it; from 50
                    // metres one may have appeared, which bounds the appearing range between the
                    // two.
                    Host.Goto(spot + new Vector3(0f, 0f, 75f), 0f);
                    Tick();
                    Assert.DoesNotContain(Animals(), a => a.Position.DistanceTo(spot) < 5f);
                    Host.Goto(spot + new Vector3(0f, 0f, 50f), 0f);
                    Tick();
                    Ped animal = Animals().SingleOrDefault(a => a.Position.DistanceTo(spot) < 5f);
                    // A start does not always place an animal at every spot, so a spot without one
                    // is passed over.
                    if (animal == null)
                        continue;
                    seen++;
                    Assert.InRange(AngleBetween(animal.Heading, heading), 0f, 25f);
                    Tick();
                    // At 50 metres the animal has no task. At 30 metres it has a
                    // TASK_SMART_FLEE_PED, which the Native stub stores as the native's name
                    // followed by its arguments.
                    Assert.Null(animal.CurrentTask);
                    Host.Goto(spot + new Vector3(0f, 0f, 30f), 0f);
                    Tick();
                    Assert.StartsWith("TASK_SMART_FLEE_PED", animal.CurrentTask);
                }
                // Leaving the car and getting back in ends the event, so the next attempt starts
                // afresh.
                Host.Seat(Player, null);
                Tick();
                Host.Seat(Player, Car);
            }
            Assert.NotEqual(0, seen);
        }

        [Fact]
        public void Unload_RemovesEverythingSpawnedAndEveryBlip()
        {
            // A ghost header of 200 ms for this car's model is written first, so the start spawns
            // a ghost with its blip. Aborting must remove it, every other spawned entity and every
            // blip.
            WriteGhost("# MODEL:" + Car.Model.Hash + " | TIME_MS:200.0");
            StartAt(Rally1Reg);
            Assert.Contains(Host.Blips, b => b.Name == "Ghost Car");
            Host.Abort(Script);
            Assert.Equal(new Entity[] { Car, Player }, Host.Entities);
            Assert.Empty(Host.Blips);
        }

        /// <summary>
        /// Animal peds are told apart by the a_c_ prefix of their model name.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<Ped> Animals() =>
            Host.Entities.OfType<Ped>().Where(p => p.Model.Name.StartsWith("a_c_"));

        /// <summary>
        /// Gives degrees from +Y turning toward -X. A target along +Y gives 0, along -X gives
        /// atan2(1, 0) = 90, and along +X gives -90 + 360 = 270. Adding 360 before the modulo keeps
        /// the result in 0 to 360.
        /// </summary>
        private static float Heading(Vector3 from, Vector3 to) =>
            (float)(System.Math.Atan2(-(to.X - from.X), to.Y - from.Y) * 180.0 / System.Math.PI + 360.0) % 360f;
    }
}
