/*
 * Runs the race lifecycle for a set of point-to-point rallies. Pressing Enter near a registration
 * spot calls StartSingleEventCountdown, which picks the route and clears nearby traffic. It then
 * parks the car at the start, loads a best-run ghost and spawns props, crowd, helicopter and
 * co-driver before entering the Countdown phase. While a race runs, UpdateGhostPlayback moves the
 * ghost along its recorded frames using a cursor that only moves forward. Holding minus starts a
 * retire timer that other code checks. Retiring teleports the player back and
 * EndRaceAndCleanupProps resets every timer and deletes everything spawned. After long sessions,
 * finishing a race can trigger a one-time support reminder with an F9 clipboard fallback.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;

namespace Rally
{
    public partial class RallyRaceScript : Script
    {
        /// <summary>
        /// Called with the race time so far. It places the ghost at the recorded pose for that time
        /// by blending between the two frames on either side. _ghostPlaybackIndex carries over
        /// between calls, so elapsedMs should not go backwards without the index being reset
        /// (DestroyGhostVehicle sets it to 0).
        /// </summary>
        private void UpdateGhostPlayback(double elapsedMs, Vehicle playerVeh)
        {
            // With no ghost or no frames there is nothing to show, so a leftover blip is removed
            // instead of pointing at a stale spot.
            if (_ghostVehicle == null || !_ghostVehicle.Exists() || _activeGhostFrames.Count == 0)
            {
                RemoveGhostBlip();
                return;
            }

            // Make sure ghost never collides with player and never gets physically pushed.
            KeepSafeCollision(playerVeh, _ghostVehicle);

            // Not started yet -> first frame
            if (elapsedMs <= _activeGhostFrames[0].TimeMs)
            {
                // Before the first recorded timestamp, the ghost waits on its first pose rather
                // than blending frames from outside the range.
                GhostFrame f0 = _activeGhostFrames[0];
                _ghostVehicle.Position = f0.Position;
                _ghostVehicle.Rotation = f0.Rotation;
                CreateOrUpdateGhostBlip(f0.Position);
                return;
            }

            // Advance the playback cursor to the segment containing the elapsed time
            while (_ghostPlaybackIndex < _activeGhostFrames.Count - 2 &&
                   _activeGhostFrames[_ghostPlaybackIndex + 1].TimeMs < elapsedMs)
            {
                // Example: frames at 0, 100 and 200 ms with elapsedMs 150 move the index from 0 to
                // 1 and stop, because the loop never goes past Count-2. So a and b are always two
                // real frames.
                _ghostPlaybackIndex++;
            }

            // Since the loop stops at Count-2, this is reached in practice only with a one-frame
            // list (index 0 >= 0). Past the last timestamp, the blend below clamps t to 1 instead.
            if (_ghostPlaybackIndex >= _activeGhostFrames.Count - 1)
            {
                GhostFrame last = _activeGhostFrames[_activeGhostFrames.Count - 1];
                _ghostVehicle.Position = last.Position;
                _ghostVehicle.Rotation = last.Rotation;
                CreateOrUpdateGhostBlip(last.Position);
                return;
            }

            GhostFrame a = _activeGhostFrames[_ghostPlaybackIndex];
            GhostFrame b = _activeGhostFrames[_ghostPlaybackIndex + 1];

            double span = b.TimeMs - a.TimeMs;
            // t is the fraction of the way from a to b, clamped to 0..1. Continuing the example,
            // (150-100)/100 gives t=0.5. A zero-length span would divide by zero, so it falls back
            // to frame a.
            float t = span > 0.0001
                ? Math.Max(0f, Math.Min(1f, (float)((elapsedMs - a.TimeMs) / span)))
                : 0f;

            Vector3 pos = Vector3.Lerp(a.Position, b.Position, t);
            // Each angle is blended the short way round, so a heading crossing the wrap point does
            // not swing through a full turn.
            Vector3 rot = new Vector3(
                LerpAngleDeg(a.Rotation.X, b.Rotation.X, t),
                LerpAngleDeg(a.Rotation.Y, b.Rotation.Y, t),
                LerpAngleDeg(a.Rotation.Z, b.Rotation.Z, t)
            );

            _ghostVehicle.Position = pos;
            _ghostVehicle.Rotation = rot;
            CreateOrUpdateGhostBlip(pos);
        }

        /// <summary>
        /// Runs on every playback update, so these flags are set again each frame. The ghost is
        /// frozen and fully driven by the position and rotation assigned from the recorded frames.
        /// </summary>
        private static void KeepSafeCollision(Vehicle playerVeh, Vehicle otherVeh)
        {
            if (otherVeh == null || !otherVeh.Exists())
                return;

            // Ghost dummy should never physically react.
            otherVeh.IsCollisionEnabled = false;
            otherVeh.IsPositionFrozen = true;
            otherVeh.IsInvincible = true;

            if (playerVeh != null && playerVeh.Exists())
            {
                // Turns off contact between the ghost and the player's car. This is skipped when
                // the player has no vehicle.
                Function.Call(Hash.SET_ENTITY_NO_COLLISION_ENTITY, otherVeh.Handle, playerVeh.Handle, false);
            }
        }

        /// <summary>
        /// Uses the signed shortest difference in degrees. Example: a=350 and b=10 give
        /// (10-350+540)%360-180 = 20, so t=0.5 returns 360, not 180. The result is not wrapped back
        /// into any range.
        /// </summary>
        private static float LerpAngleDeg(float a, float b, float t)
        {
            float delta = ((b - a + 540f) % 360f) - 180f;
            return a + delta * t;
        }

        /// <summary>
        /// Safe to call when no ghost exists. It always rewinds the playback cursor so the next
        /// ghost starts from its first frame.
        /// </summary>
        private void DestroyGhostVehicle()
        {
            RemoveGhostBlip();

            if (_ghostVehicle != null && _ghostVehicle.Exists())
            {
                _ghostVehicle.Delete();
                _ghostVehicle = null;
            }

            // The reset happens even when there was no ghost, because UpdateGhostPlayback only
            // ever moves the index forward.
            _ghostPlaybackIndex = 0;
        }

        /// <summary>
        /// Expects the form model|px|py|pz|rx|ry|rz with an optional eighth frozen field; fields
        /// after the eighth are ignored. Any blank line, short line, empty model or bad number is
        /// rejected and leaves bp at its default.
        /// </summary>
        private bool TryParseStagePropLine(string line, out StagePropBlueprint bp)
        {
            bp = default(StagePropBlueprint);
            if (string.IsNullOrWhiteSpace(line))
                return false;

            string[] parts = line.Split('|');
            if (parts.Length < 7)
                return false;

            string model = parts[0].Trim();
            if (string.IsNullOrEmpty(model))
                return false;

            float px, py, pz, rx, ry, rz;
            // Invariant culture makes '.' the decimal separator whatever the player's locale, so
            // the same prop lines parse the same everywhere.
            if (!float.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out px) ||
                !float.TryParse(parts[2].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out py) ||
                !float.TryParse(parts[3].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out pz) ||
                !float.TryParse(parts[4].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out rx) ||
                !float.TryParse(parts[5].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out ry) ||
                !float.TryParse(parts[6].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out rz))
            {
                return false;
            }

            bool frozen = false;
            if (parts.Length >= 8)
            {
                string f = parts[7].Trim();
                // Only "1" or "true" (any case) freeze the prop. Anything else, or a missing
                // field, leaves it free to move.
                frozen = f == "1" || f.Equals("true", StringComparison.OrdinalIgnoreCase);
            }

            bp = new StagePropBlueprint
            {
                ModelName = model,
                Position = new Vector3(px, py, pz),
                Rotation = new Vector3(rx, ry, rz),
                IsFrozen = frozen
            };
            return true;
        }

        /// <summary>
        /// Both Vinewood events share one prop list. Any event not matched here, including the
        /// first two mountain rallies, uses _rally1And2PropLines.
        /// </summary>
        private string[] GetPropLinesForEvent(RallyEventType eventType)
        {
            if (eventType == RallyEventType.Vinewood1 || eventType == RallyEventType.Vinewood2)
                return _vinewoodPropLines;
            if (eventType == RallyEventType.MountainRally3)
                return _rally3PropLines;
            if (eventType == RallyEventType.RockfordHills)
                return _rockfordHillsPropLines;

            return _rally1And2PropLines;
        }

        /// <summary>
        /// Clearing first means starting again never stacks a second copy of the props. Lines that
        /// fail to parse, or models the game doesn't have or couldn't load, are skipped one at a
        /// time without stopping the rest.
        /// </summary>
        private void SpawnStageProps(RallyEventType eventType)
        {
            ClearStageProps();

            string[] lines = GetPropLinesForEvent(eventType);
            for (int i = 0; i < lines.Length; i++)
            {
                StagePropBlueprint bp;
                if (!TryParseStagePropLine(lines[i], out bp))
                    continue;

                Model model = new Model(bp.ModelName);
                if (!model.IsInCdImage || !model.IsValid)
                    continue;

                // Waits up to 1000 ms for the model, so each prop line can hold up this call while
                // its model streams in.
                model.Request(1000);
                if (!model.IsLoaded)
                {
                    model.MarkAsNoLongerNeeded();
                    continue;
                }

                // A prop that is not frozen is created dynamic so physics can move it. Position
                // and rotation are assigned again right after creation so the prop sits exactly at
                // the blueprint pose.
                Prop p = World.CreateProp(model, bp.Position, !bp.IsFrozen, false);
                if (p != null && p.Exists())
                {
                    p.Position = bp.Position;
                    p.Rotation = bp.Rotation;
                    p.IsPositionFrozen = bp.IsFrozen;
                    // Only props that really spawned are tracked, and ClearStageProps deletes
                    // exactly this list.
                    _spawnedStageProps.Add(p);
                }

                // Releasing the model request after creation does not remove the prop that was
                // made from it.
                model.MarkAsNoLongerNeeded();
            }
        }

        private void ClearStageProps()
        {
            for (int i = 0; i < _spawnedStageProps.Count; i++)
            {
                Prop p = _spawnedStageProps[i];
                if (p != null && p.Exists())
                {
                    p.Delete();
                }
            }
            _spawnedStageProps.Clear();
        }

        /// <summary>
        /// The single teardown for a race. It releases the freeze and handbrake set during the
        /// start, stops every race timer, drops the current recording and the loaded ghost frames,
        /// and returns to Idle. It then removes every spawned entity group, so any new spawned
        /// thing needs its cleanup added here.
        /// </summary>
        private void EndRaceAndCleanupProps()
        {
            Vehicle playerVeh;
            if (IsPlayerInVehicle(out playerVeh))
            {
                playerVeh.IsPositionFrozen = false;
                playerVeh.IsHandbrakeForcedOn = false;
            }

            _raceTimer.Reset();
            _startTimer.Reset();
            _retireHoldTimer.Reset();
            _npcSweepTimer.Reset();
            _goBannerTimer.Reset();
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
        }

        /// <summary>
        /// Unknown values fall back to the first mountain rally's name.
        /// </summary>
        private string GetEventDisplayName(RallyEventType eventType)
        {
            if (eventType == RallyEventType.MountainRally1)
                return "MOUNTAIN RALLY 1";
            if (eventType == RallyEventType.MountainRally2)
                return "MOUNTAIN RALLY 2";
            if (eventType == RallyEventType.MountainRally3)
                return "MOUNTAIN RALLY 3";
            if (eventType == RallyEventType.Vinewood1)
                return "VINEWOOD 1";
            if (eventType == RallyEventType.Vinewood2)
                return "VINEWOOD 2";
            if (eventType == RallyEventType.RockfordHills)
                return "ROCKFORD HILLS";
            return "MOUNTAIN RALLY 1";
        }

        /// <summary>
        /// vehicle is null whenever this returns false, so callers may only use it after a true
        /// result.
        /// </summary>
        private bool IsPlayerInVehicle(out Vehicle vehicle)
        {
            vehicle = null;
            Ped ped = Game.Player.Character;
            if (ped == null || !ped.Exists())
                return false;
            if (!ped.IsInVehicle() || ped.CurrentVehicle == null || !ped.CurrentVehicle.Exists())
                return false;

            vehicle = ped.CurrentVehicle;
            return true;
        }

        /// <summary>
        /// Finds the closest of the six registration spots. If even the closest is beyond
        /// maxDistance it returns false, with MountainRally1 only as a placeholder. Ties go to the
        /// first match in the order below, and anything not matched earlier is Rockford Hills.
        /// Example: distances of 4 m to Vinewood 1 and 12 m to all others, with a 10 m limit, give
        /// Vinewood1.
        /// </summary>
        private bool TryGetRegistrationAtPosition(Vector3 pos, float maxDistance, out RallyEventType eventType)
        {
            float d1 = pos.DistanceTo(_rally1RegPos);
            float d2 = pos.DistanceTo(_rally2RegPos);
            float d3 = pos.DistanceTo(_rally3RegPos);
            float dV1 = pos.DistanceTo(_vinewood1RegPos);
            float dV2 = pos.DistanceTo(_vinewood2RegPos);
            float dRH = pos.DistanceTo(_rockfordHillsRegPos);

            float min = Math.Min(d1, Math.Min(d2, Math.Min(d3, Math.Min(dV1, Math.Min(dV2, dRH)))));
            if (min > maxDistance)
            {
                eventType = RallyEventType.MountainRally1;
                return false;
            }

            if (min == d1)
            {
                eventType = RallyEventType.MountainRally1;
                return true;
            }
            if (min == d2)
            {
                eventType = RallyEventType.MountainRally2;
                return true;
            }
            if (min == d3)
            {
                eventType = RallyEventType.MountainRally3;
                return true;
            }
            if (min == dV1)
            {
                eventType = RallyEventType.Vinewood1;
                return true;
            }
            if (min == dV2)
            {
                eventType = RallyEventType.Vinewood2;
                return true;
            }

            eventType = RallyEventType.RockfordHills;
            return true;
        }

        /// <summary>
        /// Runs on a background thread started by TryTriggerSupportReminderOnFinish, so its sleeps
        /// of about 800 ms in total do not stall the game script. Every exception, from a missing
        /// window to a failed shell launch, is swallowed.
        /// </summary>
        private void MinimizeGameAndOpenSupportBrowser()
        {
            try
            {
                Process currentProcess = Process.GetCurrentProcess();
                IntPtr gameHandle = currentProcess.MainWindowHandle;

                // Minimize GTA V window first.
                if (gameHandle != IntPtr.Zero)
                {
                    ShowWindowAsync(gameHandle, SW_MINIMIZE);
                }

                // A short pause lets the minimize take effect before the browser is launched.
                Thread.Sleep(250);

                // Open mod page, then the support link.
                ProcessStartInfo psiMod = new ProcessStartInfo
                {
                    FileName = ModPageUrl,
                    UseShellExecute = true
                };
                // Shell execute hands the link to the system's default handler. Process.Start may
                // return null when no new process is started, which is why either result is tried
                // below.
                Process modProc = Process.Start(psiMod);

                Thread.Sleep(250);

                ProcessStartInfo psiSupport = new ProcessStartInfo
                {
                    FileName = SupportUrl,
                    UseShellExecute = true
                };
                Process supportProc = Process.Start(psiSupport);

                // Best-effort attempt to bring a browser window into focus instead of GTA.
                Process anyBrowserProc = modProc ?? supportProc;
                if (anyBrowserProc != null)
                {
                    Thread.Sleep(300);
                    // Refresh is needed because MainWindowHandle is cached on the Process object
                    // and is usually still zero right after launch.
                    anyBrowserProc.Refresh();
                    if (anyBrowserProc.MainWindowHandle != IntPtr.Zero)
                    {
                        SetForegroundWindow(anyBrowserProc.MainWindowHandle);
                    }
                }
            }
            catch
            {
                // Silent failure: nothing else needed.
            }
        }

        /// <summary>
        /// Fires at most once per session, and only after the session timer has passed TwoHoursMs.
        /// Setting _canCopySupportLink is what enables the F9 handler in OnKeyDown.
        /// </summary>
        private void TryTriggerSupportReminderOnFinish()
        {
            if (_supportPromptShown)
                return;
            if (_sessionTimer.Elapsed.TotalMilliseconds < TwoHoursMs)
                return;

            _supportPromptShown = true;
            _canCopySupportLink = true;

            Notification.Show(
                "~b~Gravel Works~w~: Enjoying the tracks?~n~Rate on ~b~GTAinside~w~ or support via ~g~PayPal~w~~n~Opening browser... (or press ~y~F9~w~ to copy PayPal link)",
                false);

            // Open the support links on a background thread.
            Thread openLinkThread = new Thread(MinimizeGameAndOpenSupportBrowser);
            // As a background thread it cannot keep the game process alive if the game exits
            // before the links open.
            openLinkThread.IsBackground = true;
            openLinkThread.Start();
        }

        /// <summary>
        /// F9 is checked first, so it works in any phase and even on foot. Retiring only needs a
        /// running race. Registering needs Idle, a vehicle and a spot within 10 m.
        /// </summary>
        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            // Manual support-link copy (after minimize/pop-up)
            if (e.KeyCode == Keys.F9 && _canCopySupportLink)
            {
                // Set from the copy thread and read here after the join. A copy that has not
                // finished within 500 ms is reported as a failure.
                bool copied = false;

                // Clipboard can be busy/locked briefly; retry a few times.
                Thread copyThread = new Thread(() =>
                {
                    // Up to five tries 25 ms apart. The loop stops at the first copy that does not
                    // throw.
                    for (int i = 0; i < 5; i++)
                    {
                        try
                        {
                            Clipboard.SetDataObject(SupportUrl, true);
                            copied = true;
                            break;
                        }
                        catch
                        {
                            Thread.Sleep(25);
                        }
                    }
                });
                // The Windows Forms clipboard needs a single-threaded apartment thread, so the
                // copy cannot run on an arbitrary thread.
                copyThread.SetApartmentState(ApartmentState.STA);
                copyThread.Start();
                copyThread.Join(500);

                if (copied)
                {
                    // F9 is disabled only after a successful copy. On failure the link is shown as
                    // text and F9 stays available for another try.
                    _canCopySupportLink = false;
                    Notification.Show("~g~Link copied!~w~ Paste it into your browser anytime. <3", false);
                }
                else
                {
                    Notification.Show("~y~https://donate.example/support", false);
                }
                return;
            }

            if (e.KeyCode == Keys.Subtract && _phase != RallyPhase.Idle)
            {
                // Key auto-repeat sends repeated KeyDown events, so the timer is only started when
                // not already running. Otherwise the hold time would never build up. OnKeyUp
                // resets it.
                if (!_retireHoldTimer.IsRunning)
                    _retireHoldTimer.Restart();
                return;
            }

            Vehicle playerVeh;
            if (!IsPlayerInVehicle(out playerVeh))
                return;

            if (e.KeyCode == Keys.Return && _phase == RallyPhase.Idle)
            {
                RallyEventType regEvent;
                if (!TryGetRegistrationAtPosition(playerVeh.Position, 10f, out regEvent))
                    return;

                // Hide any record popup immediately.
                _showRecordPopup = false;
                // Clears any record popup so it does not overlap the countdown.
                _recordPopupTimer.Reset();

                StartSingleEventCountdown(playerVeh, regEvent);
            }
        }

        private void OnKeyUp(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Subtract)
                _retireHoldTimer.Reset();
        }

        /// <summary>
        /// The return spot follows _activeEvent, with the first mountain rally as the default. The
        /// vehicle's record key is read before the race is torn down, because RefreshRecordCache
        /// needs the car the player actually drove. On foot the key stays "Unknown".
        /// </summary>
        private void TeleportToReturnRegistration()
        {
            Ped player = Game.Player.Character;
            if (player == null || !player.Exists())
                return;

            Vector3 regPos = _rally1RegPos;
            float regHeading = _rally1RegHeading;
            if (_activeEvent == RallyEventType.MountainRally2)
            {
                regPos = _rally2RegPos;
                regHeading = _rally2RegHeading;
            }
            else if (_activeEvent == RallyEventType.MountainRally3)
            {
                regPos = _rally3RegPos;
                regHeading = _rally3RegHeading;
            }
            else if (_activeEvent == RallyEventType.Vinewood1)
            {
                regPos = _vinewood1RegPos;
                regHeading = _vinewood1RegHeading;
            }
            else if (_activeEvent == RallyEventType.Vinewood2)
            {
                regPos = _vinewood2RegPos;
                regHeading = _vinewood2RegHeading;
            }
            else if (_activeEvent == RallyEventType.RockfordHills)
            {
                regPos = _rockfordHillsRegPos;
                regHeading = _rockfordHillsRegHeading;
            }

            Vector3 snapped = SnapPositionToGround(regPos);

            string vehicleRecordKey = "Unknown";

            if (player.IsInVehicle() && player.CurrentVehicle != null && player.CurrentVehicle.Exists())
            {
                Vehicle playerVeh = player.CurrentVehicle;
                vehicleRecordKey = GetVehicleRecordKey(playerVeh);
                playerVeh.IsPositionFrozen = false;
                playerVeh.IsHandbrakeForcedOn = false;

                // The car is set slightly above the ground point and then settled onto its wheels,
                // so it does not spawn clipped into the terrain.
                Function.Call(Hash.SET_ENTITY_COORDS_NO_OFFSET, playerVeh.Handle, snapped.X, snapped.Y, snapped.Z + 0.35f, false, false, false);
                playerVeh.Heading = regHeading;
                Function.Call(Hash.SET_VEHICLE_ON_GROUND_PROPERLY, playerVeh.Handle, 5f);
                playerVeh.Velocity = Vector3.Zero;
                playerVeh.Speed = 0f;
            }
            else
            {
                player.Position = snapped;
                player.Heading = regHeading;
            }

            // Teardown runs after the teleport. It clears the freeze and handbrake again and sets
            // Idle, so registration works again straight away.
            EndRaceAndCleanupProps();
            RefreshRecordCache(_activeEvent, vehicleRecordKey);

            Vehicle teleportedVeh;
            // Registration blips are shown only while in a vehicle, because registering needs one.
            // On foot all blips are removed.
            if (IsPlayerInVehicle(out teleportedVeh))
                SetRegistrationBlips();
            else
                RemoveAllBlips();

            Notification.Show("~y~Race retired.~w~ Teleported back to registration.", false);
        }

        /// <summary>
        /// Leaves the car stopped with the handbrake forced on, which holds it at the line through
        /// the countdown. The freeze itself is lifted so the car can settle.
        /// </summary>
        private void PlaceVehicleOnGroundAtStart(Vehicle veh, Vector3 basePos, float heading)
        {
            if (veh == null || !veh.Exists())
                return;

            veh.IsPositionFrozen = false;
            veh.IsHandbrakeForcedOn = true;
            // Speed is zeroed before the move so the car carries no movement to the start. It is
            // zeroed again after the ground fix, which can nudge the body.
            veh.Velocity = Vector3.Zero;
            veh.RotationVelocity = Vector3.Zero;
            veh.Speed = 0f;

            Vector3 snapped = SnapPositionToGround(basePos);

            Function.Call(
                Hash.SET_ENTITY_COORDS_NO_OFFSET,
                veh.Handle,
                snapped.X,
                snapped.Y,
                snapped.Z + 0.35f,
                false,
                false,
                false
            );

            veh.Heading = heading;
            Function.Call(Hash.SET_VEHICLE_ON_GROUND_PROPERLY, veh.Handle, 5f);

            veh.Velocity = Vector3.Zero;
            veh.RotationVelocity = Vector3.Zero;
            veh.Speed = 0f;
        }

        /// <summary>
        /// Order matters here. _activeEvent is set first because ConfigureEventRoute reads it.
        /// Traffic is cleared within 160 m of the new start before the car is placed there. The
        /// crowd is spawned around the car's settled position, not the raw start point.
        /// </summary>
        private void StartSingleEventCountdown(Vehicle veh, RallyEventType eventType)
        {
            if (veh == null || !veh.Exists())
                return;

            _activeEvent = eventType;
            ConfigureEventRoute();
            ClearRouteNpcsAndTraffic(_activeStartPos, 160f, veh);
            _npcSweepTimer.Restart();
            PlaceVehicleOnGroundAtStart(veh, _activeStartPos, _activeStartHeading);

            Vector3 spawnPos = veh.Position;

            _currentCheckpointIndex = 0;
            // The countdown starts from this value. Each number is compared against
            // _lastCountdownNumber so a beep plays once per step rather than every frame.
            _lastCountdownNumber = 6;
            _retireHoldTimer.Reset();
            _goBannerTimer.Reset();

            // The new recording is reset before the ghost loads, so this run's frames never mix
            // with the stored best run. Without a saved ghost, any old ghost vehicle is removed.
            ResetGhostRecording(veh);
            bool hasGhost = LoadGhostForEvent(_activeEvent);
            if (hasGhost)
                SpawnGhostVehicle();
            else
                DestroyGhostVehicle();

            PlanRandomWildlifeForEvent(_activeEvent);
            SpawnStageProps(_activeEvent);
            SpawnCrowdForEvent(_activeEvent, spawnPos);
            SpawnTvHeli(veh);
            SpawnCoDriver(veh);

            EquipRallyHelmets();

            RemoveRegistrationBlips();
            // The phase and start timer are set last, so the countdown only begins once everything
            // for the event has spawned.
            _phase = RallyPhase.Countdown;
            _startTimer.Restart();
            string ghostTag = hasGhost ? " | ~b~Ghost ON" : "";
            Notification.Show("~g~" + GetEventDisplayName(_activeEvent) + "~w~ ready!" + ghostTag, false);
        }

        /// <summary>
        /// Fills in the start, heading, finish and checkpoint list for _activeEvent. Any event not
        /// matched falls through to Rockford Hills.
        /// </summary>
        private void ConfigureEventRoute()
        {
            if (_activeEvent == RallyEventType.MountainRally1)
            {
                _activeStartPos = _forwardStartPos;
                _activeStartHeading = _forwardStartHeading;
                _activeFinishPos = _forwardFinishPos;
                // The list is always copied so later changes, such as the Reverse below, never
                // alter the shared base route.
                _activeCheckpoints = new List<Vector3>(_baseCheckpoints);
            }
            else if (_activeEvent == RallyEventType.MountainRally2)
            {
                _activeStartPos = _forwardFinishPos;
                // The reverse event starts at the forward finish facing the other way. Example: a
                // finish heading of 270 gives (270+180)%360 = 90.
                _activeStartHeading = (_forwardFinishHeading + 180f) % 360f;
                _activeFinishPos = _forwardStartPos;

                _activeCheckpoints = new List<Vector3>(_baseCheckpoints);
                _activeCheckpoints.Reverse();
            }
            else if (_activeEvent == RallyEventType.MountainRally3)
            {
                _activeStartPos = _rally3StartPos;
                _activeStartHeading = _rally3StartHeading;
                _activeFinishPos = _rally3FinishPos;
                _activeCheckpoints = new List<Vector3>(_rally3Checkpoints);
            }
            else if (_activeEvent == RallyEventType.Vinewood1)
            {
                _activeStartPos = _vinewoodForwardStartPos;
                _activeStartHeading = _vinewoodForwardStartHeading;
                _activeFinishPos = _vinewoodForwardFinishPos;
                _activeCheckpoints = new List<Vector3>(_vinewoodBaseCheckpoints);
            }
            else if (_activeEvent == RallyEventType.Vinewood2)
            {
                _activeStartPos = _vinewoodForwardFinishPos;
                _activeStartHeading = (_vinewoodForwardFinishHeading + 180f) % 360f;
                _activeFinishPos = _vinewoodForwardStartPos;

                _activeCheckpoints = new List<Vector3>(_vinewoodBaseCheckpoints);
                _activeCheckpoints.Reverse();
            }
            else
            {
                _activeStartPos = _rockfordHillsStartPos;
                _activeStartHeading = _rockfordHillsStartHeading;
                _activeFinishPos = _rockfordHillsFinishPos;
                _activeCheckpoints = new List<Vector3>(_rockfordHillsCheckpoints);
            }
        }

        /// <summary>
        /// These natives only apply to the frame in which they are called, so this has to run on
        /// every tick of the race to keep traffic and pedestrians away.
        /// </summary>
        private void SuppressNpcsDuringRace()
        {
            Function.Call(Hash.SET_VEHICLE_DENSITY_MULTIPLIER_THIS_FRAME, 0f);
            Function.Call(Hash.SET_RANDOM_VEHICLE_DENSITY_MULTIPLIER_THIS_FRAME, 0f);
            Function.Call(Hash.SET_PARKED_VEHICLE_DENSITY_MULTIPLIER_THIS_FRAME, 0f);
            Function.Call(Hash.SET_PED_DENSITY_MULTIPLIER_THIS_FRAME, 0f);
            Function.Call(Hash.SET_SCENARIO_PED_DENSITY_MULTIPLIER_THIS_FRAME, 0f);
        }

        /// <summary>
        /// Deletes every vehicle and ped within radius of center except the player and their car,
        /// the ghost, the helicopter and its pilot, the co-driver, other players, and the race's
        /// crowd and wildlife. The race's own entities therefore survive repeated sweeps.
        /// </summary>
        private void ClearRouteNpcsAndTraffic(Vector3 center, float radius, Vehicle playerVeh)
        {
            Ped playerPed = Game.Player.Character;

            Vehicle[] vehicles = World.GetAllVehicles();
            for (int i = 0; i < vehicles.Length; i++)
            {
                Vehicle v = vehicles[i];
                if (v == null || !v.Exists())
                    continue;

                if (v == playerVeh)
                    continue;

                if (v == _ghostVehicle)
                    continue;

                if (v == _tvHeli)
                    continue;

                if (v.Position.DistanceTo(center) > radius)
                    continue;

                // Parked and empty vehicles are removed as well, not only traffic.
                v.Delete();
            }

            Ped[] peds = World.GetAllPeds();
            for (int j = 0; j < peds.Length; j++)
            {
                Ped ped = peds[j];
                if (ped == null || !ped.Exists())
                    continue;

                if (ped == playerPed)
                    continue;

                if (ped.IsPlayer)
                    continue;

                if (ped == _tvHeliPilot)
                    continue;

                if (ped == _coDriverPed)
                    continue;

                if (IsCrowdPed(ped))
                    continue;

                if (IsWildlifePed(ped))
                    continue;

                if (ped.Position.DistanceTo(center) > radius)
                    continue;

                ped.Delete();
            }
        }

        private void PlayCountdownBeep()
        {
            // Plays the named sound from the mini-game sound set at the front end, not at a
            // position in the world.
            Function.Call(Hash.PLAY_SOUND_FRONTEND, -1, "321", "HUD_MINI_GAME_SOUNDSET", true);
        }

        private void PlayGoSound()
        {
            Function.Call(Hash.PLAY_SOUND_FRONTEND, -1, "GO", "HUD_MINI_GAME_SOUNDSET", true);
        }
    }
}
