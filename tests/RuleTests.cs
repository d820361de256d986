/*
 * The rules the jobs rest on: which record lines count, record kinds, ghost files, where Enter
 * starts a race, retire cancelling, models missing from the game and when spectators flinch.
 */
using GTA;
using GTA.Math;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace Rally.Tests
{
    /// <summary>
    /// Each test gets a fresh world, script and empty records folder from ScriptTest's constructor,
    /// and judges the script only by Host's reports, frame text, blips and entities.
    /// </summary>
    public class RuleTests : ScriptTest
    {
        [Fact]
        public void Records_ThePanelCountsOnlyWholeLinesOfItsEventWithTheOldLabels()
        {
            // The expected panel shows that only whole lines count. The first line is the track
            // best and the lower-case "sultan" line under "FORWARD" is the car best for Mountain
            // Rally 1. The faster lines that lack the ms part, lack a vehicle or put the fields
            // out of order are passed over, as is the empty line.
            WriteRecords(
                Record("MOUNTAIN RALLY 1", "01:00.00", 60000, "OTHER"),
                Record("FORWARD", "01:30.00", 90000, "sultan"),
                "[2026-01-01 10:00:00] Direction: MOUNTAIN RALLY 1 | Time: 00:10.00 | Vehicle: SULTAN",
                "[2026-01-01 10:00:00] Direction: MOUNTAIN RALLY 1 | Time: 00:20.00 (20000.0 ms) | Vehicle: ",
                "Direction: MOUNTAIN RALLY 1 Vehicle: SULTAN Time: 00:05.00 (5000.0 ms)",
                "",
                Record("VINEWOOD 1", "00:30.00", 30000, "SULTAN"),
                Record("REVERSE", "00:40.00", 40000, "SULTAN"));
            Tick();
            // One frame at the Mountain Rally 1 spot draws three panel lines: the event, the track
            // best with its car, and the best for the player's car.
            Assert.Equal(new[] { "MOUNTAIN RALLY 1", "Track Best: 01:00.00 (OTHER)", "Car (SULTAN): 01:30.00" }, Host.LastFrameText);

            // At this other spot the panel switches events. The "REVERSE" line fills both bests,
            // while VINEWOOD 1's faster 00:30.00 is not shown, so a record only counts for its own
            // event.
            Host.Goto(new Vector3(1505.074f, 771.238f, 76.8182f), 0f);
            Tick();
            Assert.Equal(new[] { "MOUNTAIN RALLY 2", "Track Best: 00:40.00 (SULTAN)", "Car (SULTAN): 00:40.00" }, Host.LastFrameText);
        }

        [Fact]
        public void Records_ACarRecordIsNoTrackRecordAndASlowerRunNoRecord()
        {
            // No run can beat the 0.1 ms OTHER record, but the 10-minute SULTAN one is beaten, so
            // this run sets a car record only.
            WriteRecords(Record("MOUNTAIN RALLY 1", "00:00.00", 0.1, "OTHER"), Record("MOUNTAIN RALLY 1", "10:00.00", 600000, "SULTAN"));
            StartAndWaitForGo();
            DriveToFinish();
            Assert.EndsWith(" ~g~(NEW CAR RECORD!)~w~", Host.Reports.Last(r => r.StartsWith("notification")));
            Tick();
            Assert.Contains("NEW CAR RECORD!", Host.LastFrameText);
            // A run that sets only a car record leaves no ghost file.
            Assert.False(File.Exists(GhostFile));

            // Now the unbeatable record belongs to SULTAN, so the next run beats neither best.
            WriteRecords(Record("MOUNTAIN RALLY 1", "00:00.00", 0.1, "SULTAN"));
            StartAndWaitForGo();
            DriveToFinish();
            // The notification has no record tag, and the pattern expects a time under ten
            // seconds.
            Assert.Matches(@"^notification: ~g~FINISH \(MOUNTAIN RALLY 1\)!~w~ Time: ~y~00:0\d\.\d\d$", Host.Reports.Last(r => r.StartsWith("notification")));
            Tick();
            Assert.Empty(Host.LastFrameText);
            // The one rewritten line plus the slower run's line: a run is still written to the
            // file when it is no record.
            Assert.Equal(2, File.ReadAllLines(RecordsFile).Length);
        }

        [Fact]
        public void Ghost_AFileWithoutAModelOrTwoWholeFramesIsIgnored()
        {
            // This header names the car by its model hash. Each case below breaks one thing: no
            // MODEL field, a model given by name, a second frame with six fields, or a seventh
            // field that is not a number.
            string model = "# MODEL:" + Car.Model.Hash + " | TIME_MS:200.0";
            foreach (var (header, secondFrame) in new[]
            {
                ("# TIME_MS:200.0", "200.0 | 1308.0340 | -265.5387 | 93.4797 | 0.00 | 0.00 | 270.69"),
                ("# MODEL:sultan | TIME_MS:200.0", "200.0 | 1308.0340 | -265.5387 | 93.4797 | 0.00 | 0.00 | 270.69"),
                (model, "200.0 | 1308.0340 | -265.5387 | 93.4797 | 0.00 | 0.00"),
                (model, "200.0 | 1308.0340 | -265.5387 | 93.4797 | 0.00 | 0.00 | east"),
            })
            {
                WriteGhost(header, secondFrame);
                StartAt(Rally1Reg);
                Assert.Equal("notification: ~g~MOUNTAIN RALLY 1~w~ ready!", Host.Reports.Last(r => r.StartsWith("notification")));
                // The race is ready and the player's sultan is the only one in the world, so no
                // ghost car was spawned.
                Assert.Single(All<Vehicle>("sultan"));
                // Getting out for a frame and back in ends the ready race, so the next case can
                // start again from registration.
                Host.Seat(Player, null);
                Tick();
                Host.Seat(Player, Car);
            }
        }

        [Fact]
        public void Enter_StartsWithinTenMetresOfASpotInACarAndNowhereElse()
        {
            Tick();
            Host.Seat(Player, null);
            Tick();
            Press(Keys.Return);
            Host.Seat(Player, Car);
            // 10.5 m from the spot, just past the ten-metre reach. The earlier press was made on
            // foot.
            Host.Goto(Rally1Reg + new Vector3(0f, 10.5f, 0f), 0f);
            Tick();
            Press(Keys.Return);
            Tick();
            Assert.DoesNotContain(Host.Reports, r => r.StartsWith("notification"));
            // Nothing started, and all six registration blips are still there.
            Assert.Equal(6, RegistrationBlips());

            // At 9.5 m the player is inside the reach. The panel is empty because no records exist
            // yet.
            Host.Goto(Rally1Reg + new Vector3(0f, 9.5f, 0f), 0f);
            Tick();
            Assert.Empty(Host.LastFrameText);
            Press(Keys.Return);
            Assert.Contains("notification: ~g~MOUNTAIN RALLY 1~w~ ready!", Host.Reports);
        }

        [Fact]
        public void Retire_LettingGoBeforeFiveSecondsCancels()
        {
            StartAt(Rally1Reg);
            // The minus key is held for about two real seconds, then let go before five.
            Host.Key(Script, Keys.Subtract, true);
            TickUntil(() => false, 2);
            Host.Key(Script, Keys.Subtract, false);
            // After GO and another second, no new "Retiring" subtitle appears and the race blip
            // remains.
            int retiring = Host.Reports.Count(r => r.StartsWith("subtitle: Retiring"));
            WaitForGo();
            TickUntil(() => false, 1);
            Assert.Equal(retiring, Host.Reports.Count(r => r.StartsWith("subtitle: Retiring")));
            Assert.DoesNotContain(Host.Reports, r => r.Contains("Race retired"));
            Assert.NotNull(RaceBlip());
        }

        [Fact]
        public void Props_ALineNamingAModelNotInTheGameIsSkipped()
        {
            var lights = new Model("prop_air_lights_04a");
            // Dropping the hash from Model.Known makes the model missing from the game. The
            // finally block puts it back for later tests.
            Model.Known.Remove(lights.Hash);
            try
            {
                StartAt(new Vector3(-722.4669f, 963.7115f, 237.2513f));
                Assert.Contains("notification: ~g~ROCKFORD HILLS~w~ ready!", Host.Reports);
                // All 194 props are tyres, so the lights line was skipped and every other line was
                // still placed.
                Assert.Equal(194, Host.Entities.OfType<Prop>().Count());
                Assert.Equal(194, All<Prop>("prop_offroad_tyres02").Count);
            }
            finally
            {
                Model.Add("prop_air_lights_04a", 'o');
            }
        }

        [Fact]
        public void Crowd_FlinchesOnlyFromACloseFastPass()
        {
            StartAt(Rally1Reg);
            Ped first = Crowd()[0];
            // A second spectator more than 20 m away, so a pass at the first does not reach it.
            Ped second = Crowd().First(p => p.Position.DistanceTo(first.Position) > 20f);
            // At 6 m the first spectator flinches at 13 but not at 12, and at 7 m not even at 13.
            // The second flinches at 2 m and 4.5 but not at 2.5 m and 5.
            Assert.False(Passes(first, 6.0f, 12.0f));
            Assert.False(Passes(first, 7.0f, 13.0f));
            Assert.True(Passes(first, 6.0f, 13.0f));
            Assert.False(Passes(second, 2.5f, 5.0f));
            Assert.True(Passes(second, 2.0f, 4.5f));
        }

        /// <summary>
        /// Drives past the spectator at that distance and speed; true when it cries out in panic.
        /// </summary>
        private bool Passes(Ped spectator, float distance, float speed)
        {
            // Only reports from this one frame are checked.
            int before = Host.Reports.Count;
            Host.Goto(spectator.Position + new Vector3(distance, 0f, 0f), speed);
            Tick();
            // Matches this ped's handle with any of the five frightened, shocked or dodge speech
            // names.
            var panic = new Regex("^speech: " + spectator.Handle + " (GENERIC_FRIGHTENED_HIGH|GENERIC_FRIGHTENED_MED|GENERIC_SHOCKED_HIGH|GENERIC_SHOCKED_MED|DODGE)$");
            return Host.Reports.Skip(before).Any(panic.IsMatch);
        }
    }
}
