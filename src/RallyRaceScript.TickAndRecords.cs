/*
 * Runs one rally stage per call. On foot it tears down race entities. In a registration zone it
 * shows cached best times and prompts to start. During the countdown it holds the car still and
 * counts 5 to 1, and while racing it times the run, steps through checkpoints and handles the
 * finish. The phase in _phase moves from Idle to Countdown to Racing and back to Idle at the
 * finish, and blips swap between the six registration markers and one race blip that follows the
 * next target. Lap records are one text line per run in the file at _recordsFilePath: SaveRecord
 * writes that format, TryParseRecordLine reads it back, and GetEventBestMs and RefreshRecordCache
 * scan every line for the best track and per-car times.
 */
using System;
using System.Drawing;
using System.IO;
using System.Globalization;
using GTA;
using GTA.Math;
using GTA.UI;
using GTA.Native;

namespace Rally
{
    public partial class RallyRaceScript : Script
    {
        /// <summary>
        /// The record popup and GO banner are handled before any early return, so they keep drawing
        /// even on ticks where the player is on foot.
        /// </summary>
        private void OnTick(object sender, EventArgs e)
        {
            // Always tick overlays regardless of race phase or vehicle state
            if (_showRecordPopup)
            {
                // The popup stays up for 5 seconds from its Restart in
                // EvaluateAndTriggerNewRecordPopup; Reset leaves the stopwatch stopped at zero,
                // ready for the next record.
                if (_recordPopupTimer.Elapsed.TotalSeconds >= 5.0)
                {
                    _showRecordPopup = false;
                    _recordPopupTimer.Reset();
                }
                else
                {
                    DrawRecordPopup();
                }
            }

            // The GO banner stopwatch is restarted at race start and the banner drawn for 0.9
            // seconds; Reset stops it, so IsRunning turns false and drawing ends.
            if (_goBannerTimer.IsRunning)
            {
                if (_goBannerTimer.Elapsed.TotalSeconds >= 0.9)
                {
                    _goBannerTimer.Reset();
                }
                else
                {
                    DrawCenterGoOverlay();
                }
            }

        // During a countdown or race, once the retire stopwatch has run a full 5 seconds, control
        // passes to TeleportToReturnRegistration and the rest of the tick is skipped.
        if (_phase != RallyPhase.Idle && _retireHoldTimer.IsRunning)
        {
            double retireHeld = _retireHoldTimer.Elapsed.TotalSeconds;
            if (retireHeld >= 5.0)
            {
                TeleportToReturnRegistration();
                return;
            }

            // Counts down in whole seconds: held 0.2 s gives ceil(4.8) = 5 and held 4.9 s gives
            // ceil(0.1) = 1, so the subtitle shows 5 down to 1 before the teleport fires.
            int retireSecondsLeft = Math.Max(1, (int)Math.Ceiling(5.0 - retireHeld));
            GTA.UI.Screen.ShowSubtitle("Retiring in ~r~" + retireSecondsLeft + "s~w~...", 200);
        }

            // _wasInVehicle remembers the previous tick, so the branches below act once on the
            // tick the player gets in or out rather than on every tick.
            Vehicle playerVeh;
            bool inVeh = IsPlayerInVehicle(out playerVeh);

            if (!inVeh)
            {
                // On the first tick on foot after driving, all blips are removed and any countdown
                // or race is ended through EndRaceAndCleanupProps.
                if (_wasInVehicle)
                {
                    RemoveAllBlips();
                    if (_phase != RallyPhase.Idle)
                    {
                        EndRaceAndCleanupProps();
                    }
                    _wasInVehicle = false;
                }
                else
                {
                    // Escape cleanup: if player is on foot and registration background props remain, despawn immediately
                    if (_phase == RallyPhase.Idle && (_spawnedStageProps.Count > 0 || _spawnedCrowdPeds.Count > 0 || _scheduledWildlife.Count > 0 || _ghostVehicle != null || _ghostBlip != null || _tvHeli != null || _coDriverPed != null))
                    {
                        // This is the same teardown set used at the finish, and it runs only while
                        // some tracked prop, ped, wildlife spawn, ghost, helicopter or co-driver
                        // remains.
                        DestroyGhostVehicle();
                        DestroyTvHeli();
                        RemoveRallyHelmets();
                        DestroyCoDriver();
                        ClearWildlifeSpawns();
                        ClearStageProps();
                        ClearCrowdPeds();
                    }
                }
                // Nothing below runs on foot, because every later step reads playerVeh.
                return;
            }

            // On getting back into a vehicle, the blips removed on exit are rebuilt for the
            // current phase.
            if (!_wasInVehicle)
            {
                _wasInVehicle = true;
                RefreshBlipsForCurrentState();
            }

            if (_phase != RallyPhase.Idle)
            {
                // These keep the stage populated and its surroundings managed on every tick of
                // both the countdown and the race.
                SuppressNpcsDuringRace();
                UpdateCrowdPeds(playerVeh);
                UpdateWildlifeSpawns(playerVeh);
                UpdateTvHeli(playerVeh);
                MaintainCoDriver(playerVeh);
                // The wider NPC and traffic sweep within 160 units of the car runs at most once
                // per 800 ms. A stopped stopwatch, as after the Reset at the finish, makes the
                // next tick sweep at once.
                if (!_npcSweepTimer.IsRunning || _npcSweepTimer.ElapsedMilliseconds >= 800)
                {
                    ClearRouteNpcsAndTraffic(playerVeh.Position, 160f, playerVeh);
                    _npcSweepTimer.Restart();
                }
            }

            Vector3 pos = playerVeh.Position;

            if (_phase == RallyPhase.Idle)
            {
                // Clear leftover race entities while idle
                if (_spawnedStageProps.Count > 0 || _spawnedCrowdPeds.Count > 0 || _scheduledWildlife.Count > 0 || _ghostVehicle != null || _ghostBlip != null || _tvHeli != null || _coDriverPed != null)
                {
                    DestroyGhostVehicle();
                    DestroyTvHeli();
                    RemoveRallyHelmets();
                    DestroyCoDriver();
                    ClearWildlifeSpawns();
                    ClearStageProps();
                    ClearCrowdPeds();
                }

                // There are six fixed registration zones, each with its own colour, and the same 8
                // is passed as the match radius below.
                DrawZone(_rally1RegPos, Color.FromArgb(140, 255, 215, 0), 8f);
                DrawZone(_rally2RegPos, Color.FromArgb(140, 255, 140, 0), 8f);
                DrawZone(_rally3RegPos, Color.FromArgb(140, 80, 200, 255), 8f);
                DrawZone(_vinewood1RegPos, Color.FromArgb(140, 110, 240, 140), 8f);
                DrawZone(_vinewood2RegPos, Color.FromArgb(140, 200, 120, 255), 8f);
                DrawZone(_rockfordHillsRegPos, Color.FromArgb(140, 255, 105, 180), 8f);

                RallyEventType matchedEventType;
                if (TryGetRegistrationAtPosition(pos, 8f, out matchedEventType))
                {
                    // Dynamic Record Syncing: Refresh cache only when event or vehicle changes, or every 3 seconds as a safety
                    string currentVehicleName = GetVehicleRecordKey(playerVeh);
                    // The record file is reread only when the event changes, when the vehicle name
                    // changes (compared case-insensitively), on the first visit while the
                    // stopwatch has never run, or after 3000 ms. This keeps the panel from reading
                    // the disk every frame.
                    if (matchedEventType != _cachedEventType || !string.Equals(currentVehicleName, _cachedVehicleName, StringComparison.OrdinalIgnoreCase) || !_recordCacheTimer.IsRunning || _recordCacheTimer.ElapsedMilliseconds >= 3000)
                    {
                        RefreshRecordCache(matchedEventType, currentVehicleName);
                    }

                    // The panel text comes only from the cache fields that RefreshRecordCache
                    // fills.
                    DrawRegistrationPanel(GetEventDisplayName(matchedEventType), _cachedTrackBestText, _cachedVehicleName, _cachedCarBestText);
                    Screen.ShowSubtitle("Press ~g~ENTER~w~ to start race", 250);
                }
            }
            else if (_phase == RallyPhase.Countdown)
            {
                double elapsedSec = _startTimer.Elapsed.TotalSeconds;
                // The number is 5 minus the whole seconds elapsed: 0.0 to 0.99 s shows 5, 4.0 to
                // 4.99 s shows 1, and at 5.0 s it reaches 0 and the race starts.
                int currentNum = 5 - (int)Math.Floor(elapsedSec);

                // The car is held by a forced handbrake and zero speed rather than by freezing, so
                // physics still runs and the ground-settling call below can move it.
                playerVeh.IsPositionFrozen = false;
                playerVeh.IsHandbrakeForcedOn = true;
                playerVeh.Speed = 0f;
                Function.Call(Hash.SET_VEHICLE_BRAKE_LIGHTS, playerVeh.Handle, true);

                // Settle the car on the ground early in the countdown if it is not on all wheels
                if (elapsedSec < 0.45 && !Function.Call<bool>(Hash.IS_VEHICLE_ON_ALL_WHEELS, playerVeh.Handle))
                {
                    Function.Call(Hash.SET_VEHICLE_ON_GROUND_PROPERLY, playerVeh.Handle, 5.0f);
                }

                MaintainCoDriver(playerVeh);
                // Ghost playback is fed time zero for the whole countdown and gets the real race
                // clock only once Racing begins.
                UpdateGhostPlayback(0, playerVeh);

                if (currentNum > 0)
                {
                    // _lastCountdownNumber only ever decreases here, so the beep plays once per
                    // new number instead of on every tick that shows it.
                    if (currentNum < _lastCountdownNumber)
                    {
                        _lastCountdownNumber = currentNum;
                        PlayCountdownBeep();
                    }
                    DrawCenterCountdownOverlay(currentNum.ToString(CultureInfo.InvariantCulture), false);
                }
                else
                {
                    // Start Race
                    playerVeh.IsPositionFrozen = false;
                    playerVeh.IsHandbrakeForcedOn = false;
                    // The phase switch, timer restart and first ghost frame happen together, so
                    // the race clock and the recording share the same starting moment.
                    _phase = RallyPhase.Racing;
                    _raceTimer.Restart();
                    _goBannerTimer.Restart();
                    // The recording is cleared and seeded with a frame at 0 ms so ghost time lines
                    // up with _raceTimer.
                    ResetGhostRecording(playerVeh);
                    RecordGhostFrame(playerVeh, 0);
                    PlayGoSound();

                    // A stage with no checkpoints sends the player straight to the finish blip.
                    if (_activeCheckpoints.Count > 0)
                    {
                        SetRaceBlip(_activeCheckpoints[0], "Rally Checkpoint", BlipColor.Orange, BlipSprite.Standard);
                    }
                    else
                    {
                        SetRaceBlip(_activeFinishPos, "Rally Finish", BlipColor.Red, BlipSprite.Flag);
                    }
                }
            }
            else if (_phase == RallyPhase.Racing)
            {
                // One elapsed value feeds both recording and playback, so both see the same time
                // on this tick.
                double racingElapsedMs = _raceTimer.Elapsed.TotalMilliseconds;
                RecordGhostFrame(playerVeh, racingElapsedMs);
                UpdateGhostPlayback(racingElapsedMs, playerVeh);

                // mm holds only the minutes part of the TimeSpan, giving text such as 01:23.45;
                // record comparisons use the millisecond value instead.
                string timeStr = _raceTimer.Elapsed.ToString("mm\\:ss\\.ff");
                string dirName = GetEventDisplayName(_activeEvent);
                // The timer subtitle is held back while the retire countdown is using the subtitle
                // line.
                if (!_retireHoldTimer.IsRunning)
                {
                    Screen.ShowSubtitle("~y~" + timeStr + "~w~", 250);
                }

                // Checkpoints are taken strictly in order: only the one at _currentCheckpointIndex
                // is drawn and tested, and once the index reaches Count the finish becomes the
                // target.
                if (_currentCheckpointIndex < _activeCheckpoints.Count)
                {
                    Vector3 cp = _activeCheckpoints[_currentCheckpointIndex];
                    DrawZone(cp, Color.FromArgb(140, 255, 180, 0), 10f);

                    // Distance is measured in 3D from the car to the checkpoint centre; within 10
                    // units the index advances and the blip moves on, so at most one checkpoint is
                    // taken per tick.
                    if (pos.DistanceTo(cp) <= 10f)
                    {
                        _currentCheckpointIndex++;
                        if (_currentCheckpointIndex < _activeCheckpoints.Count)
                        {
                            SetRaceBlip(_activeCheckpoints[_currentCheckpointIndex], "Rally Checkpoint", BlipColor.Orange, BlipSprite.Standard);
                        }
                        else
                        {
                            SetRaceBlip(_activeFinishPos, "Rally Finish", BlipColor.Red, BlipSprite.Flag);
                        }
                    }
                }
                else
                {
                    DrawZone(_activeFinishPos, Color.FromArgb(160, 230, 40, 40), 10f);

                    if (pos.DistanceTo(_activeFinishPos) <= 10f)
                    {
                        // The timer is stopped before Elapsed is read, so the time shown, compared
                        // and saved is one fixed value.
                        _raceTimer.Stop();
                        // Resetting these stopwatches stops any retire countdown, NPC sweep
                        // interval or GO banner from carrying into the idle phase.
                        _retireHoldTimer.Reset();
                        _npcSweepTimer.Reset();
                        _goBannerTimer.Reset();

                        TimeSpan ts = _raceTimer.Elapsed;
                        string formattedTime = ts.ToString("mm\\:ss\\.ff");
                        double totalMs = ts.TotalMilliseconds;
                        string finishVehicleName = GetVehicleRecordKey(playerVeh);

                        RecordGhostFrame(playerVeh, totalMs);

                        string recordTag;
                        bool beatTrack;
                        // This must run before SaveRecord, because it compares against the file's
                        // current bests. After the append, this lap would equal itself and never
                        // count as faster.
                        EvaluateAndTriggerNewRecordPopup(_activeEvent, finishVehicleName, formattedTime, totalMs, out recordTag, out beatTrack);

                        if (beatTrack)
                        {
                            // Only a new track record replaces the saved ghost, and this must
                            // happen before _currentRecording is cleared further down.
                            SaveGhostRecording(_activeEvent, totalMs);
                        }

                        // The display name doubles as the direction label stored in the file, so
                        // later lookups find this line only if MatchesEventDirection accepts that
                        // label.
                        SaveRecord(dirName, formattedTime, totalMs, finishVehicleName);

                        // Immediately update terminal overlay caches so next entry reflects new lap times
                        RefreshRecordCache(_activeEvent, finishVehicleName);

                        // This is empty when no record was set; otherwise a green tag such as (NEW
                        // CAR RECORD!) is appended to the finish notice.
                        string recordLabel = string.IsNullOrEmpty(recordTag) ? "" : " ~g~(" + recordTag + "!)~w~";
                        Notification.Show("~g~FINISH (" + dirName + ")!~w~ Time: ~y~" + formattedTime + recordLabel, false);
                        TryTriggerSupportReminderOnFinish();

                        // Ghost buffers are cleared and the phase returns to Idle before teardown,
                        // so the next tick takes the idle path with the registration blips
                        // restored.
                        _currentRecording.Clear();
                        _activeGhostFrames.Clear();
                        _phase = RallyPhase.Idle;

                        RemoveRaceBlip();
                        DestroyGhostVehicle();
                        DestroyTvHeli();
                        RemoveRallyHelmets();
                        DestroyCoDriver();
                        ClearWildlifeSpawns();
                        ClearStageProps();
                        ClearCrowdPeds();
                        SetRegistrationBlips();
                    }
                }
            }
        }

        /// <summary>
        /// Draws the countdown number in a dark panel centred at x 0.5, y 0.34 in normalised screen
        /// units (0 to 1 across and down), with a yellow strip along its top edge.
        /// </summary>
        private void DrawCenterCountdownOverlay(string numberText, bool isGo)
        {
            // Center flat panel rectangle
            float pw = 0.140f;
            float ph = 0.130f;
            float px = 0.5f;
            float py = 0.340f; // Upper area of screen

            // DRAW_RECT takes a centre point and a size. The strip that follows is centred at
            // 0.340 - 0.065 + 0.002 = 0.277 with height 0.004, spanning 0.275 to 0.279, so its top
            // lines up with the panel's top edge at 0.275.
            Function.Call(Hash.DRAW_RECT, px, py, pw, ph, 12, 15, 22, 185);

            // Yellow accent line at top
            Function.Call(Hash.DRAW_RECT, px, py - ph * 0.5f + 0.002f, pw, 0.004f, 255, 195, 0, 240);

            // Text rendering
            Function.Call(Hash.SET_TEXT_FONT, 4);
            // These style calls configure the next text draw, so they must all come before the
            // BEGIN, ADD and END sequence that places the string.
            Function.Call(Hash.SET_TEXT_SCALE, 1.35f, 1.35f);
            Function.Call(Hash.SET_TEXT_CENTRE, true);
            Function.Call(Hash.SET_TEXT_COLOUR, 255, 205, 35, 255);
            Function.Call(Hash.SET_TEXT_DROP_SHADOW);
            Function.Call(Hash.BEGIN_TEXT_COMMAND_DISPLAY_TEXT, "STRING");
            Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, numberText);
            // The text y is raised 0.056 above the panel centre to offset the large 1.35-scale
            // glyphs.
            Function.Call(Hash.END_TEXT_COMMAND_DISPLAY_TEXT, px, py - 0.056f);
        }

        /// <summary>
        /// Uses the same layout as the countdown panel but is wider, with a green strip and a fixed
        /// GO! label; OnTick draws it while _goBannerTimer is under 0.9 seconds.
        /// </summary>
        private void DrawCenterGoOverlay()
        {
            // Center flat panel rectangle
            float pw = 0.200f;
            float ph = 0.125f;
            float px = 0.5f;
            float py = 0.340f; // Upper area of screen

            Function.Call(Hash.DRAW_RECT, px, py, pw, ph, 12, 22, 16, 195);

            // Green accent line at top
            Function.Call(Hash.DRAW_RECT, px, py - ph * 0.5f + 0.002f, pw, 0.004f, 95, 245, 130, 245);

            // Text rendering
            Function.Call(Hash.SET_TEXT_FONT, 4);
            Function.Call(Hash.SET_TEXT_SCALE, 1.20f, 1.20f);
            Function.Call(Hash.SET_TEXT_CENTRE, true);
            Function.Call(Hash.SET_TEXT_COLOUR, 110, 250, 140, 255);
            Function.Call(Hash.SET_TEXT_DROP_SHADOW);
            Function.Call(Hash.BEGIN_TEXT_COMMAND_DISPLAY_TEXT, "STRING");
            Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, "GO!");
            Function.Call(Hash.END_TEXT_COMMAND_DISPLAY_TEXT, px, py - 0.048f);
        }

        /// <summary>
        /// Decides whether a finish sets a track record, a car record or both by comparing with
        /// bests read from the file before this lap is saved. Ties do not count, since both checks
        /// use a strict less-than. With no earlier line for the event, both bests are null and both
        /// checks pass, giving the combined badge. Example: with a track best of 90000 ms, a car
        /// best of 95000 ms and a lap of 92000 ms, only the car record is set.
        /// </summary>
        private void EvaluateAndTriggerNewRecordPopup(RallyEventType eventType, string carName, string formattedTime, double totalMs, out string recordTag, out bool beatTrack)
        {
            recordTag = null;
            double? trackBestMs, carBestMs;
            GetEventBestMs(eventType, carName, out trackBestMs, out carBestMs);

            beatTrack = !trackBestMs.HasValue || totalMs < trackBestMs.Value;
            bool beatCar = !carBestMs.HasValue || totalMs < carBestMs.Value;

            // With no record, any popup still showing is cut off and recordTag stays null.
            if (!beatTrack && !beatCar)
            {
                _showRecordPopup = false;
                return;
            }

            if (beatTrack && beatCar)
            {
                _popupBadgeText = "NEW TRACK & CAR RECORD!";
                recordTag = "NEW TRACK & CAR RECORD";
            }
            else if (beatTrack)
            {
                _popupBadgeText = "NEW TRACK RECORD!";
                recordTag = "NEW TRACK RECORD";
            }
            else
            {
                _popupBadgeText = "NEW CAR RECORD!";
                recordTag = "NEW CAR RECORD";
            }

            // The four popup strings are kept in fields because DrawRecordPopup redraws them on
            // every tick for the next 5 seconds.
            _popupTitleText = "Congratulations! " + GetEventDisplayName(eventType);
            _popupTimeText = "New Record: " + formattedTime;
            _popupDetailText = "Vehicle: " + carName;
            _showRecordPopup = true;
            _recordPopupTimer.Restart();
        }

        /// <summary>
        /// Draws the record popup centred at y 0.2, with a gold strip on top and a green strip on
        /// the bottom edge centred at 0.2 + 0.0725 - 0.002 = 0.2705.
        /// </summary>
        private void DrawRecordPopup()
        {
            float pw = 0.340f;
            float ph = 0.145f;
            float px = 0.5f;
            float py = 0.200f; // 20% from top

            // Shadow rectangle
            Function.Call(Hash.DRAW_RECT, px, py, pw, ph, 12, 15, 22, 220);

            // Amber / Gold accent border line at top
            Function.Call(Hash.DRAW_RECT, px, py - ph * 0.5f + 0.003f, pw, 0.006f, 255, 200, 20, 255);

            // Highlighted status bar at bottom
            Function.Call(Hash.DRAW_RECT, px, py + ph * 0.5f - 0.002f, pw, 0.003f, 90, 230, 130, 220);

            // Text starts 46% of the width left of centre: 0.5 - 0.34 × 0.46 = 0.3436, leaving a
            // small margin inside the panel's left edge at 0.33.
            float left = px - (pw * 0.46f);

            // Badge (Gold)
            DrawPanelText(_popupBadgeText, left, py - 0.060f, 0.36f, 255, 210, 40, 255);

            // Congratulations Title
            DrawPanelText(_popupTitleText, left, py - 0.028f, 0.35f, 220, 235, 255, 255);

            // Lap Time
            DrawPanelText(_popupTimeText, left, py + 0.005f, 0.42f, 115, 245, 145, 255);

            // Vehicle Details
            DrawPanelText(_popupDetailText, left, py + 0.042f, 0.33f, 200, 205, 215, 255);
        }

        /// <summary>
        /// Right-side panel shown while parked in a registration zone. Its width of 0.842 ± 0.1275
        /// spans about 0.715 to 0.97 across, and its text starts at 0.842 - 0.1173 ≈ 0.725.
        /// </summary>
        private void DrawRegistrationPanel(string stageTitle, string trackBestText, string vehicleName, string carBestText)
        {
            float pw = 0.255f;
            float ph = 0.112f;
            float px = 0.842f;
            float py = 0.450f;

            Function.Call(Hash.DRAW_RECT, px, py, pw, ph, 15, 18, 24, 190);
            Function.Call(Hash.DRAW_RECT, px, py - ph * 0.5f + 0.002f, pw, 0.004f, 255, 195, 0, 235);

            float left = px - (pw * 0.46f);

            DrawPanelText(stageTitle, left, py - 0.047f, 0.32f, 255, 200, 30, 255);
            DrawPanelText("Track Best: " + trackBestText, left, py - 0.017f, 0.34f, 255, 255, 255, 255);
            DrawPanelText("Car (" + vehicleName + "): " + carBestText, left, py + 0.013f, 0.34f, 120, 235, 155, 255);
        }

        /// <summary>
        /// Draws one left-aligned line at the given position, scale and colour, with the style
        /// calls placed before the BEGIN, ADD and END sequence they apply to.
        /// </summary>
        private void DrawPanelText(string text, float x, float y, float scale, int r, int g, int b, int a)
        {
            Function.Call(Hash.SET_TEXT_FONT, 4);
            Function.Call(Hash.SET_TEXT_SCALE, scale, scale);
            Function.Call(Hash.SET_TEXT_COLOUR, r, g, b, a);
            Function.Call(Hash.SET_TEXT_DROP_SHADOW);
            Function.Call(Hash.BEGIN_TEXT_COMMAND_DISPLAY_TEXT, "STRING");
            Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, text);
            Function.Call(Hash.END_TEXT_COMMAND_DISPLAY_TEXT, x, y);
        }

        /// <summary>
        /// Maps a stored direction label to an event by comparing the trimmed text
        /// case-insensitively. Mountain Rally 1 and 2 also accept FORWARD and REVERSE. Any event
        /// not tested by name falls to the final branch and matches only ROCKFORD HILLS. Null,
        /// empty or blank labels never match.
        /// </summary>
        private bool MatchesEventDirection(RallyEventType targetEvent, string recordedDir)
        {
            if (string.IsNullOrWhiteSpace(recordedDir)) return false;
            string trimmedRecDir = recordedDir.Trim();

            if (targetEvent == RallyEventType.MountainRally1)
            {
                return string.Equals(trimmedRecDir, "MOUNTAIN RALLY 1", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(trimmedRecDir, "FORWARD", StringComparison.OrdinalIgnoreCase);
            }
            else if (targetEvent == RallyEventType.MountainRally2)
            {
                return string.Equals(trimmedRecDir, "MOUNTAIN RALLY 2", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(trimmedRecDir, "REVERSE", StringComparison.OrdinalIgnoreCase);
            }
            else if (targetEvent == RallyEventType.MountainRally3)
            {
                return string.Equals(trimmedRecDir, "MOUNTAIN RALLY 3", StringComparison.OrdinalIgnoreCase);
            }
            else if (targetEvent == RallyEventType.Vinewood1)
            {
                return string.Equals(trimmedRecDir, "VINEWOOD 1", StringComparison.OrdinalIgnoreCase);
            }
            else if (targetEvent == RallyEventType.Vinewood2)
            {
                return string.Equals(trimmedRecDir, "VINEWOOD 2", StringComparison.OrdinalIgnoreCase);
            }
            else
            {
                return string.Equals(trimmedRecDir, "ROCKFORD HILLS", StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Scans every line of the record file for the fastest time on the event and the fastest
        /// with this vehicle. Lines that are blank, fail to parse or belong to another event are
        /// skipped. A missing file or any read error leaves both outputs null, which callers treat
        /// as no record yet. A blank vehicle name never matches, so bestCarMs stays null in that
        /// case.
        /// </summary>
        private void GetEventBestMs(RallyEventType eventType, string currentVehicleName, out double? bestTrackMs, out double? bestCarMs)
        {
            bestTrackMs = null;
            bestCarMs = null;

            try
            {
                if (!System.IO.File.Exists(_recordsFilePath)) return;

                string[] lines = System.IO.File.ReadAllLines(_recordsFilePath);
                foreach (string line in lines)
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;

                    string dir;
                    double ms;
                    string dispTime, veh;
                    if (!TryParseRecordLine(line, out dir, out ms, out dispTime, out veh)) continue;

                    if (!MatchesEventDirection(eventType, dir)) continue;

                    if (!bestTrackMs.HasValue || ms < bestTrackMs.Value)
                    {
                        bestTrackMs = ms;
                    }

                    if (!string.IsNullOrWhiteSpace(currentVehicleName) && string.Equals(veh, currentVehicleName, StringComparison.OrdinalIgnoreCase))
                    {
                        if (!bestCarMs.HasValue || ms < bestCarMs.Value)
                        {
                            bestCarMs = ms;
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Fills the registration panel cache by scanning the file like GetEventBestMs, while also
        /// keeping the display text and car of the fastest line. The vehicle name is set to Unknown
        /// when blank, and that value is used for matching, so a blank name matches lines saved
        /// with Unknown. Restarting _recordCacheTimer here holds off the next refresh in OnTick for
        /// 3 seconds.
        /// </summary>
        private void RefreshRecordCache(RallyEventType eventType, string currentVehicleName)
        {
            _cachedEventType = eventType;
            _cachedVehicleName = string.IsNullOrWhiteSpace(currentVehicleName) ? "Unknown" : currentVehicleName;
            _recordCacheTimer.Restart();

            double? bestTrackMs = null;
            string bestTrackTime = null, bestTrackCarName = null;
            double? bestCarMs = null;
            string bestCarTime = null;

            try
            {
                if (System.IO.File.Exists(_recordsFilePath))
                {
                    string[] lines = System.IO.File.ReadAllLines(_recordsFilePath);
                    foreach (string line in lines)
                    {
                        if (string.IsNullOrWhiteSpace(line)) continue;

                        string dir;
                        double ms;
                        string dispTime, veh;
                        if (!TryParseRecordLine(line, out dir, out ms, out dispTime, out veh)) continue;

                        if (!MatchesEventDirection(eventType, dir)) continue;

                        // Among equal lowest times, the first line seen wins, since later equal
                        // times fail the strict less-than.
                        if (!bestTrackMs.HasValue || ms < bestTrackMs.Value)
                        {
                            bestTrackMs = ms;
                            bestTrackTime = dispTime;
                            bestTrackCarName = veh;
                        }

                        if (string.Equals(veh, _cachedVehicleName, StringComparison.OrdinalIgnoreCase) && (!bestCarMs.HasValue || ms < bestCarMs.Value))
                        {
                            bestCarMs = ms;
                            bestCarTime = dispTime;
                        }
                    }
                }
            }
            catch { }

            // Gives text such as 01:23.45 (car name), drops the suffix when the car name is blank,
            // and shows --:--.-- when no line matches.
            _cachedTrackBestText = bestTrackTime != null
                ? (string.IsNullOrWhiteSpace(bestTrackCarName) ? bestTrackTime : bestTrackTime + " (" + bestTrackCarName + ")")
                : "--:--.--";
            _cachedCarBestText = bestCarTime ?? "None";
        }

        /// <summary>
        /// Returns the key under which lap times are stored and compared: Unknown for a missing
        /// vehicle, otherwise the trimmed display name, or the model hash as decimal text when the
        /// display name is blank.
        /// </summary>
        private string GetVehicleRecordKey(Vehicle veh)
        {
            if (veh == null || !veh.Exists()) return "Unknown";
            string dn = veh.DisplayName;
            if (!string.IsNullOrWhiteSpace(dn)) return dn.Trim();
            return veh.Model.Hash.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads one line written by SaveRecord by finding the Direction:, Time: and Vehicle:
        /// labels. Example: for Direction: VINEWOOD 1, padding and a bar, then Time: 01:23.45
        /// (83450.0 ms) | Vehicle: followed by a name, the direction is VINEWOOD 1 with spaces and
        /// bars trimmed. The time block becomes 01:23.45 (83450.0 ms), giving formattedTime
        /// 01:23.45 and totalMs 83450.0. A missing label, ms value or vehicle name, or any
        /// exception, gives false.
        /// </summary>
        private bool TryParseRecordLine(string line, out string direction, out double totalMs, out string formattedTime, out string vehicle)
        {
            direction = null;
            totalMs = 0;
            formattedTime = null;
            vehicle = null;

            try
            {
                // Format: [YYYY-MM-DD HH:mm:ss] Direction: {dir,-16} | Time: {mm:ss.ff} ({total} ms) | Vehicle: {name}
                int dirPos = line.IndexOf("Direction:", StringComparison.OrdinalIgnoreCase);
                int timePos = line.IndexOf("Time:", StringComparison.OrdinalIgnoreCase);
                int vehPos = line.IndexOf("Vehicle:", StringComparison.OrdinalIgnoreCase);

                // Each label must be present, and the Substring lengths below also need Direction:
                // before Time: and Time: before Vehicle:, or they throw and the catch returns
                // false.
                if (dirPos < 0 || timePos < 0 || vehPos < 0) return false;

                string dirBlock = line.Substring(dirPos + "Direction:".Length, timePos - (dirPos + "Direction:".Length)).Trim();
                direction = dirBlock.Trim('|').Trim();

                string timeBlock = line.Substring(timePos + "Time:".Length, vehPos - (timePos + "Time:".Length)).Trim();
                timeBlock = timeBlock.Trim('|').Trim();

                // The display time is everything before the first space; with no space, the whole
                // block is used.
                int space = timeBlock.IndexOf(' ');
                formattedTime = space > 0 ? timeBlock.Substring(0, space).Trim() : timeBlock;

                int parenStart = timeBlock.IndexOf('(');
                int parenEnd = timeBlock.IndexOf("ms)", StringComparison.OrdinalIgnoreCase);

                if (parenStart < 0 || parenEnd <= parenStart) return false;

                string msStr = timeBlock.Substring(parenStart + 1, parenEnd - (parenStart + 1)).Trim();
                // Invariant culture matches SaveRecord's 0.0 formatting, so the dot is read as the
                // decimal point whatever the system locale.
                if (!double.TryParse(msStr, NumberStyles.Any, CultureInfo.InvariantCulture, out totalMs)) return false;

                vehicle = line.Substring(vehPos + "Vehicle:".Length).Trim();
                return !string.IsNullOrWhiteSpace(vehicle);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Rebuilds blips after getting back into a vehicle: the registration markers when idle, or
        /// the current checkpoint or finish when racing. The countdown phase is left as it is.
        /// </summary>
        private void RefreshBlipsForCurrentState()
        {
            if (_phase == RallyPhase.Idle)
            {
                RemoveRaceBlip();
                SetRegistrationBlips();
            }
            else if (_phase == RallyPhase.Racing)
            {
                RemoveRegistrationBlips();
                if (_currentCheckpointIndex < _activeCheckpoints.Count)
                {
                    SetRaceBlip(_activeCheckpoints[_currentCheckpointIndex], "Rally Checkpoint", BlipColor.Orange, BlipSprite.Standard);
                }
                else
                {
                    SetRaceBlip(_activeFinishPos, "Rally Finish", BlipColor.Red, BlipSprite.Flag);
                }
            }
        }


        /// <summary>
        /// Appends one line per finished run and never rewrites old lines, so the file holds every
        /// lap and the readers above take the minimum. The direction is padded on the right to 16
        /// characters, and the ms value is written with one decimal in invariant culture, which
        /// TryParseRecordLine reads back. Write errors are swallowed, so a failed save loses only
        /// that lap.
        /// </summary>
        private void SaveRecord(string directionLabel, string formattedTime, double totalMs, string carName)
        {
            try
            {
                string totalMsStr = totalMs.ToString("0.0", CultureInfo.InvariantCulture);
                string line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Direction: {directionLabel,-16} | " +
                              $"Time: {formattedTime} ({totalMsStr} ms) | Vehicle: {carName}";
                System.IO.File.AppendAllText(_recordsFilePath, line + Environment.NewLine);
            }
            catch { }
        }

        /// <summary>
        /// Draws a vertical cylinder marker whose base sits 1 unit below the given point, scaled
        /// radius by radius across and 4 units tall; OnTick draws it anew on each tick.
        /// </summary>
        private void DrawZone(Vector3 center, Color color, float radius)
        {
            World.DrawMarker(MarkerType.VerticalCylinder,
                center - new Vector3(0f, 0f, 1f),
                Vector3.Zero,
                Vector3.Zero,
                new Vector3(radius, radius, 4f),
                color);
        }

        /// <summary>
        /// Removes any existing registration blips first, so repeated calls never leave duplicates;
        /// these blips are created with showRoute false, so no GPS route is drawn to them.
        /// </summary>
        private void SetRegistrationBlips()
        {
            RemoveRegistrationBlips();
            _rally1RegBlip = CreateBlip(_rally1RegPos, "Mountain Rally 1 Registration", BlipColor.Yellow, BlipSprite.RaceFinish, false);
            _rally2RegBlip = CreateBlip(_rally2RegPos, "Mountain Rally 2 Registration", BlipColor.Orange, BlipSprite.RaceFinish, false);
            _rally3RegBlip = CreateBlip(_rally3RegPos, "Mountain Rally 3 Registration", BlipColor.Blue, BlipSprite.RaceFinish, false);
            _vinewood1RegBlip = CreateBlip(_vinewood1RegPos, "Vinewood 1 Registration", BlipColor.Green, BlipSprite.RaceFinish, false);
            _vinewood2RegBlip = CreateBlip(_vinewood2RegPos, "Vinewood 2 Registration", BlipColor.Purple, BlipSprite.RaceFinish, false);
            _rockfordHillsRegBlip = CreateBlip(_rockfordHillsRegPos, "Rockford Hills Registration", BlipColor.Pink, BlipSprite.RaceFinish, false);
        }

        /// <summary>
        /// Turns the route off before deleting each blip, then nulls the field so a later
        /// SetRegistrationBlips starts from empty.
        /// </summary>
        private void RemoveRegistrationBlips()
        {
            if (_rally1RegBlip != null && _rally1RegBlip.Exists())
            {
                _rally1RegBlip.ShowRoute = false;
                _rally1RegBlip.Delete();
                _rally1RegBlip = null;
            }
            if (_rally2RegBlip != null && _rally2RegBlip.Exists())
            {
                _rally2RegBlip.ShowRoute = false;
                _rally2RegBlip.Delete();
                _rally2RegBlip = null;
            }
            if (_rally3RegBlip != null && _rally3RegBlip.Exists())
            {
                _rally3RegBlip.ShowRoute = false;
                _rally3RegBlip.Delete();
                _rally3RegBlip = null;
            }
            if (_vinewood1RegBlip != null && _vinewood1RegBlip.Exists())
            {
                _vinewood1RegBlip.ShowRoute = false;
                _vinewood1RegBlip.Delete();
                _vinewood1RegBlip = null;
            }
            if (_vinewood2RegBlip != null && _vinewood2RegBlip.Exists())
            {
                _vinewood2RegBlip.ShowRoute = false;
                _vinewood2RegBlip.Delete();
                _vinewood2RegBlip = null;
            }
            if (_rockfordHillsRegBlip != null && _rockfordHillsRegBlip.Exists())
            {
                _rockfordHillsRegBlip.ShowRoute = false;
                _rockfordHillsRegBlip.Delete();
                _rockfordHillsRegBlip = null;
            }
        }

        /// <summary>
        /// Keeps exactly one race blip by removing the old one before creating the new target, with
        /// a GPS route by default.
        /// </summary>
        private void SetRaceBlip(Vector3 pos, string name, BlipColor color, BlipSprite sprite, bool showRoute = true)
        {
            RemoveRaceBlip();
            _activeRaceBlip = CreateBlip(pos, name, color, sprite, showRoute);
        }

        /// <summary>
        /// Does nothing when no race blip exists, so callers can invoke it whether or not one was
        /// set.
        /// </summary>
        private void RemoveRaceBlip()
        {
            if (_activeRaceBlip != null && _activeRaceBlip.Exists())
            {
                _activeRaceBlip.ShowRoute = false;
                _activeRaceBlip.Delete();
                _activeRaceBlip = null;
            }
        }
    }
}
