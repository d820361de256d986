/*
 * Runs the rally's roadside crowd and its ghost car. SpawnCrowdForEvent turns the event's crowd
 * lines into spectator peds placed on the ground, facing the nearest track point and playing a
 * looping animation. Each update, UpdateCrowdPeds is passed the player's vehicle; it turns
 * spectators toward the car, cycles their animations and cheers, makes them flinch on a close fast
 * pass, and restores them after a panic or knockdown. Ghost support samples position and rotation
 * during a run, writes them to a pipe-separated text file per event, reads that file back, and
 * spawns a frozen, collisionless, see-through vehicle of the recorded model with a blip. All
 * timing uses milliseconds from the shared _sessionTimer, and _rng drives every random choice.
 */
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace Rally
{
    public partial class RallyRaceScript : Script
    {
        // ====================================================================================
        // SMART SPECTATOR ORIENTATION & LIFELIKE ANIMATION MECHANICS
        // ====================================================================================

        private static void PlacePedFirmlyOnGround(Ped ped, Vector3 groundPos, float heading)
        {
            // Missing or deleted peds are ignored, so callers may pass a ped that has just been
            // removed.
            if (ped == null || !ped.Exists()) return;

            // The position is snapped first so the native below receives a ground-level Z rather
            // than the raw input height.
            Vector3 snapped = SnapPositionToGround(groundPos);
            // The NO_OFFSET variant sets the coordinates as given; the three false flags leave the
            // axes unchanged.
            Function.Call(Hash.SET_ENTITY_COORDS_NO_OFFSET, ped.Handle, snapped.X, snapped.Y, snapped.Z, false, false, false);
            ped.Heading = heading;
            // The heading is set before the ground-settling call, and velocity is zeroed last so
            // no movement left over from spawning pushes the ped off its spot.
            Function.Call(Hash.PLACE_OBJECT_ON_GROUND_PROPERLY, ped.Handle);
            ped.Velocity = Vector3.Zero;
        }

        /// <summary>
        /// Returns a game heading in degrees, 0 to 360, pointing from fromPos toward targetPos on
        /// the horizontal plane only. Z is ignored, so a target directly above or below counts as
        /// coincident.
        /// </summary>
        private static float ComputeHeadingToward(Vector3 fromPos, Vector3 targetPos, float fallbackHeading)
        {
            float dx = targetPos.X - fromPos.X;
            float dy = targetPos.Y - fromPos.Y;

            // A squared distance under 0.01 means the points are closer than 0.1 units
            // horizontally; the direction would be meaningless there, so the caller's fallback is
            // returned.
            if ((dx * dx + dy * dy) < 0.01f)
                return fallbackHeading;

            // Atan2(-dx, dy) gives 0 for a target along +Y and grows toward -X. Example: dx = 1,
            // dy = 0 gives -90 degrees, which the wrap below turns into 270.
            double angleRad = Math.Atan2(-dx, dy);
            float angleDeg = (float)(angleRad * (180.0 / Math.PI));
            // Adding 360 before the modulo maps Atan2's -180 to 180 range into 0 to 360.
            return (angleDeg + 360.0f) % 360.0f;
        }

        /// <summary>
        /// Used once per spawned spectator, right after creation, so that game AI events and
        /// targeting don't pull the ped off its spot before the crowd logic takes over.
        /// </summary>
        private void ConfigureSpectatorPed(Ped ped, Vector3 homePos, float heading)
        {
            if (ped == null || !ped.Exists()) return;

            // Persistence keeps the game from cleaning the ped up while it is tracked in
            // _spawnedCrowdPeds; ClearCrowdPeds deletes it explicitly.
            ped.IsPersistent = true;
            ped.BlockPermanentEvents = true;
            ped.CanBeTargetted = false;

            // Tasks are cleared immediately so nothing the game assigned at creation survives the
            // reconfiguration below.
            Function.Call(Hash.CLEAR_PED_TASKS_IMMEDIATELY, ped.Handle);
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, ped.Handle, true);
            Function.Call(Hash.SET_PED_FLEE_ATTRIBUTES, ped.Handle, 0, false);
            Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, ped.Handle, 46, true);
            Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, ped.Handle, 17, true);
            Function.Call(Hash.SET_PED_ALERTNESS, ped.Handle, 0);
            Function.Call(Hash.SET_PED_CONFIG_FLAG, ped.Handle, 294, true);
            Function.Call(Hash.SET_PED_CONFIG_FLAG, ped.Handle, 128, true);
            Function.Call(Hash.SET_PED_CONFIG_FLAG, ped.Handle, 183, false);
            // Keep-task asks the ped to hold its assigned task, so the animations started later
            // are not dropped.
            Function.Call(Hash.SET_PED_KEEP_TASK, ped.Handle, true);

            // Placement runs last, after all flags are set.
            PlacePedFirmlyOnGround(ped, homePos, heading);
        }

        /// <summary>
        /// Finds the closest of all checkpoints, the start and the finish to spectatorPos by
        /// squared distance, then returns the heading toward it. Ties keep the earlier candidate
        /// because each comparison is strict.
        /// </summary>
        private float GetNearestTrackHeading(Vector3 spectatorPos, float fallbackHeading)
        {
            // With no checkpoints the fallback is returned at once, so start and finish are not
            // considered either.
            if (_activeCheckpoints == null || _activeCheckpoints.Count == 0)
                return fallbackHeading;

            Vector3 nearestTarget = _activeCheckpoints[0];
            float minDistSq = spectatorPos.DistanceToSquared(nearestTarget);

            for (int i = 1; i < _activeCheckpoints.Count; i++)
            {
                float distSq = spectatorPos.DistanceToSquared(_activeCheckpoints[i]);
                if (distSq < minDistSq)
                {
                    minDistSq = distSq;
                    nearestTarget = _activeCheckpoints[i];
                }
            }

            // Start and finish are tested after the checkpoints, so a spectator nearer to either
            // of them faces that point instead.
            float startDistSq = spectatorPos.DistanceToSquared(_activeStartPos);
            if (startDistSq < minDistSq)
            {
                minDistSq = startDistSq;
                nearestTarget = _activeStartPos;
            }

            float finishDistSq = spectatorPos.DistanceToSquared(_activeFinishPos);
            if (finishDistSq < minDistSq)
            {
                nearestTarget = _activeFinishPos;
            }

            return ComputeHeadingToward(spectatorPos, nearestTarget, fallbackHeading);
        }

        /// <summary>
        /// Requests every preset dictionary, then blocks for up to 400 ms while they stream in. It
        /// yields each pass so the game can keep loading.
        /// </summary>
        private void EnsureCrowdAnimDictsLoaded()
        {
            for (int i = 0; i < CrowdAnimPresets.Length; i++)
            {
                string dict = CrowdAnimPresets[i].Dict;
                // Presets without a dictionary have no animation to load and are skipped in both
                // passes.
                if (string.IsNullOrEmpty(dict))
                    continue;

                if (!Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, dict))
                {
                    Function.Call(Hash.REQUEST_ANIM_DICT, dict);
                }
            }

            // The wait is measured on the session timer; after the timeout the method simply
            // returns. Anything still unloaded is handled per ped by ApplyCrowdAnimation, which
            // re-requests it or uses the scenario fallback.
            double preloadStartMs = _sessionTimer.Elapsed.TotalMilliseconds;
            const double preloadTimeoutMs = 400.0;

            while ((_sessionTimer.Elapsed.TotalMilliseconds - preloadStartMs) < preloadTimeoutMs)
            {
                bool allLoaded = true;

                for (int i = 0; i < CrowdAnimPresets.Length; i++)
                {
                    string dict = CrowdAnimPresets[i].Dict;
                    if (string.IsNullOrEmpty(dict))
                        continue;

                    if (!Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, dict))
                    {
                        allLoaded = false;
                        break;
                    }
                }

                if (allLoaded)
                    return;

                // Script.Yield hands control back to the game for a frame; without it the loop
                // would spin and the dictionaries could not finish loading.
                Script.Yield();
            }
        }

        /// <summary>
        /// Starts one preset on a spectator and schedules its next change. It uses the animation
        /// when the preset's dictionary is loaded, otherwise the preset's fallback scenario if it
        /// has one. If neither is available, the ped keeps its current task, but the index and
        /// timer are still updated.
        /// </summary>
        private void ApplyCrowdAnimation(ActiveCrowdMember member, int presetIndex, double nowMs, bool randomizeStartPhase)
        {
            if (member == null || member.Ped == null || !member.Ped.Exists() || CrowdAnimPresets.Length == 0)
                return;

            // Double modulo wraps any int, negative included, into range. Example with 5 presets:
            // -1 % 5 is -1, plus 5 gives 4, and 4 % 5 is 4.
            int safeIndex = ((presetIndex % CrowdAnimPresets.Length) + CrowdAnimPresets.Length) % CrowdAnimPresets.Length;
            CrowdAnimPreset preset = CrowdAnimPresets[safeIndex];

            Function.Call(Hash.PLACE_OBJECT_ON_GROUND_PROPERLY, member.Ped.Handle);

            // A request that hasn't finished yet falls through to the fallback scenario this time.
            // A later call finds the dictionary loaded and plays the real animation.
            if (!string.IsNullOrEmpty(preset.Dict) && !Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, preset.Dict))
            {
                Function.Call(Hash.REQUEST_ANIM_DICT, preset.Dict);
            }

            if (!string.IsNullOrEmpty(preset.Dict) && Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, preset.Dict))
            {
                // Existing tasks are cleared so the new animation replaces a previous one or a
                // scenario instead of queuing behind it.
                Function.Call(Hash.CLEAR_PED_TASKS, member.Ped.Handle);

                // Blend-in 4 and blend-out -4, with duration -1 so the clip keeps running until
                // another task replaces it.
                Function.Call(Hash.TASK_PLAY_ANIM,
                    member.Ped.Handle,
                    preset.Dict,
                    preset.Anim,
                    4.0f,
                    -4.0f,
                    -1,
                    1,
                    0.0f,
                    false,
                    false,
                    false);

                if (randomizeStartPhase)
                {
                    // The phase is drawn from 0 to 0.92 so neighbouring spectators playing the
                    // same clip are out of step; the upper bound keeps it short of the clip's end.
                    float randomPhase = (float)(_rng.NextDouble() * 0.92);
                    Function.Call(Hash.SET_ENTITY_ANIM_CURRENT_TIME, member.Ped.Handle, preset.Dict, preset.Anim, randomPhase);
                }

                // Per-member speed, from 0.85 to 1.15 and chosen at spawn, also keeps identical
                // clips from moving in sync.
                Function.Call(Hash.SET_ENTITY_ANIM_SPEED, member.Ped.Handle, preset.Dict, preset.Anim, member.AnimSpeed);
                member.UsingScenarioFallback = false;
            }
            else if (!string.IsNullOrEmpty(preset.FallbackScenario))
            {
                Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, member.Ped.Handle, preset.FallbackScenario, 0, true);
                // This flag tells the rest of the crowd logic the ped is in a scenario rather than
                // a scripted animation.
                member.UsingScenarioFallback = true;
            }

            member.AnimPresetIndex = safeIndex;
            // The next preset change comes 6.5 to 15 seconds after this one.
            member.NextAnimSwitchMs = nowMs + 6500.0 + (_rng.NextDouble() * 8500.0);
        }

        /// <summary>
        /// Rebuilds the crowd for an event. The previous crowd is always deleted first, even when
        /// the new event has no crowd. Lines that fail to parse, or that name an invalid, non-ped
        /// or unloadable model, are skipped without stopping the rest.
        /// </summary>
        private void SpawnCrowdForEvent(RallyEventType eventType, Vector3 lookTargetPos)
        {
            ClearCrowdPeds();

            if (!ShouldSpawnCrowdForEvent(eventType))
                return;

            string[] crowdLines = GetCrowdLinesForEvent(eventType);
            if (crowdLines == null || crowdLines.Length == 0)
                return;

            // Dictionaries are preloaded once for the whole crowd rather than per ped.
            EnsureCrowdAnimDictsLoaded();

            double sessionNowMs = _sessionTimer.Elapsed.TotalMilliseconds;

            for (int i = 0; i < crowdLines.Length; i++)
            {
                CrowdMemberBlueprint blueprint;
                if (!TryParseCrowdLine(crowdLines[i], out blueprint))
                    continue;

                Model pedModel = new Model(blueprint.ModelName);
                if (!pedModel.IsInCdImage || !pedModel.IsPed || !pedModel.IsValid)
                    continue;

                // Request waits up to 1000 ms; a model that hasn't loaded by then is released and
                // its line skipped.
                pedModel.Request(1000);
                if (!pedModel.IsLoaded)
                {
                    pedModel.MarkAsNoLongerNeeded();
                    continue;
                }

                Vector3 groundSnappedPos = SnapPositionToGround(blueprint.Position);
                // The blueprint heading is only a fallback; spawned peds face the nearest track
                // point whenever checkpoints exist.
                float initialSmartHeading = GetNearestTrackHeading(groundSnappedPos, blueprint.Heading);

                Ped spectatorPed = World.CreatePed(pedModel, groundSnappedPos, initialSmartHeading);
                if (spectatorPed != null && spectatorPed.Exists())
                {
                    ConfigureSpectatorPed(spectatorPed, groundSnappedPos, initialSmartHeading);

                    // The home position is read back after ConfigureSpectatorPed, so it records
                    // where the ped settled after ground placement rather than the requested spot.
                    Vector3 actualStabilizedPos = spectatorPed.Position;

                    int initialPresetIndex = _rng.Next(CrowdAnimPresets.Length);
                    float animSpeed = 0.85f + (float)(_rng.NextDouble() * 0.30);

                    var member = new ActiveCrowdMember
                    {
                        Ped = spectatorPed,
                        HomePosition = actualStabilizedPos,
                        DefaultFacingHeading = initialSmartHeading,
                        AnimPresetIndex = initialPresetIndex,
                        AnimSpeed = animSpeed,
                        NextAnimSwitchMs = sessionNowMs + (_rng.NextDouble() * 5000.0),
                        UsingScenarioFallback = false,
                        NextCheerAudioMs = sessionNowMs + (_rng.NextDouble() * 3000.0),
                        NextPanicAudioMs = 0.0,
                        IsPanicking = false,
                        PanicUntilMs = 0.0,
                        WasKnockedDown = false,
                        RecoverAfterMs = 0.0
                    };

                    ApplyCrowdAnimation(member, initialPresetIndex, sessionNowMs, randomizeStartPhase: true);
                    _spawnedCrowdPeds.Add(member);
                }

                // The model is released whether or not the ped was created; peds already spawned
                // are unaffected.
                pedModel.MarkAsNoLongerNeeded();
            }
        }

        /// <summary>
        /// Plays a random cheer line with a random shouted parameter set; any failure from the
        /// native call is swallowed so one ped cannot interrupt the crowd update.
        /// </summary>
        private void PlayCrowdCheerSpeech(Ped ped)
        {
            if (ped == null || !ped.Exists() || ped.IsDead) return;

            try
            {
                string[] eventTypes = { "GENERIC_CHEER", "CHEER_HIGH", "CHEER", "APPLAUSE", "GENERIC_WHISTLE" };
                string[] paramSets = { "SPEECH_PARAMS_FORCE_SHOUTED_CLEAR", "SPEECH_PARAMS_FORCE_SHOUTED", "SPEECH_PARAMS_SHOUTED" };

                string chosenEvent = eventTypes[_rng.Next(eventTypes.Length)];
                string chosenParams = paramSets[_rng.Next(paramSets.Length)];

                Function.Call(Hash.PLAY_PED_AMBIENT_SPEECH_NATIVE, ped.Handle, chosenEvent, chosenParams);
            }
            catch { }
        }

        /// <summary>
        /// Like the cheer, but draws from frightened or shocked lines and always uses the critical
        /// shouted parameters.
        /// </summary>
        private void PlayCrowdPanicSpeech(Ped ped)
        {
            if (ped == null || !ped.Exists() || ped.IsDead) return;

            try
            {
                string[] panicEvents = { "GENERIC_FRIGHTENED_HIGH", "GENERIC_FRIGHTENED_MED", "GENERIC_SHOCKED_HIGH", "GENERIC_SHOCKED_MED", "DODGE" };
                string chosenEvent = panicEvents[_rng.Next(panicEvents.Length)];
                Function.Call(Hash.PLAY_PED_AMBIENT_SPEECH_NATIVE, ped.Handle, chosenEvent, "SPEECH_PARAMS_FORCE_SHOUTED_CRITICAL");
            }
            catch { }
        }

        /// <summary>
        /// Sends a spectator away from the car for 2.2 seconds. A roll of 0 to 99 picks the
        /// reaction: below 55 a jump with a velocity kick (55%), 55 to 84 a stumble backward (30%),
        /// otherwise a cower (15%).
        /// </summary>
        private void TriggerCrowdFlinchReaction(ActiveCrowdMember member, Vector3 carPos, double nowMs)
        {
            if (member == null || member.Ped == null || !member.Ped.Exists())
                return;

            Ped ped = member.Ped;
            member.IsPanicking = true;
            member.PanicUntilMs = nowMs + 2200.0;

            // The away direction is flattened to the horizontal. If the car is almost exactly on
            // the ped, the ped's own backward vector is used so Normalize never receives a
            // near-zero vector.
            Vector3 awayDir = ped.Position - carPos;
            awayDir.Z = 0.0f;
            if (awayDir.LengthSquared() < 0.001f)
            {
                awayDir = -ped.ForwardVector;
                awayDir.Z = 0.0f;
            }
            awayDir.Normalize();

            // A random rotation of up to 0.35 radians either side scatters the escape directions
            // so a group of spectators doesn't dive in parallel.
            double rotationOffset = (_rng.NextDouble() * 0.7) - 0.35;
            float cosAngle = (float)Math.Cos(rotationOffset);
            float sinAngle = (float)Math.Sin(rotationOffset);

            Vector3 wobbledDir = new Vector3(
                awayDir.X * cosAngle - awayDir.Y * sinAngle,
                awayDir.X * sinAngle + awayDir.Y * cosAngle,
                0.0f
            );
            wobbledDir.Normalize();

            // Heading from the car toward a point just beyond the ped along the scattered
            // direction, so a jumping ped faces away from the car.
            float targetPanicHeading = ComputeHeadingToward(carPos, ped.Position + wobbledDir, ped.Heading);

            // Immediate clearing stops the current animation or scenario on the same frame, so the
            // reaction starts at once.
            Function.Call(Hash.CLEAR_PED_TASKS_IMMEDIATELY, ped.Handle);

            int randomAction = _rng.Next(100);

            if (randomAction < 55)
            {
                Function.Call(Hash.SET_ENTITY_HEADING, ped.Handle, targetPanicHeading);

                if (!Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, "anim@mp_freemode_animation@jump"))
                {
                    Function.Call(Hash.REQUEST_ANIM_DICT, "anim@mp_freemode_animation@jump");
                }

                if (Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, "anim@mp_freemode_animation@jump"))
                {
                    // A 1100 ms one-shot clip; if the dictionary has not loaded yet, the ped still
                    // gets the velocity kick below without the animation.
                    Function.Call(Hash.TASK_PLAY_ANIM, ped.Handle, "anim@mp_freemode_animation@jump", "jump_for_joy", 6.0f, -4.0f, 1100, 32, 0.0f, false, false, false);
                }

                // Kick of 4.2 along the escape direction plus 2.3 upward throws the ped clear; it
                // can also knock the ped over, which UpdateCrowdPeds then treats as a knockdown.
                Vector3 kickVelocity = (wobbledDir * 4.2f) + new Vector3(0.0f, 0.0f, 2.3f);
                ped.Velocity = kickVelocity;
                member.UsingScenarioFallback = false;
            }
            else if (randomAction < 85)
            {
                // For the stumble, the ped faces the car and then moves 1.8 units away from it, so
                // it backs off while still watching.
                float worldBackwardHeading = ComputeHeadingToward(ped.Position, carPos, ped.Heading);
                Function.Call(Hash.SET_ENTITY_HEADING, ped.Handle, worldBackwardHeading);
                
                Vector3 stumbleTarget = SnapPositionToGround(ped.Position + (awayDir * 1.8f));
                Function.Call(Hash.TASK_GO_STRAIGHT_TO_COORD, ped.Handle, stumbleTarget.X, stumbleTarget.Y, stumbleTarget.Z, 2.6f, 1200, worldBackwardHeading, 0.20f);
                member.UsingScenarioFallback = false;
            }
            else
            {
                // The cower runs for 1600 ms, and the member is marked as using a scenario like a
                // preset fallback.
                Function.Call(Hash.TASK_COWER, ped.Handle, 1600);
                member.UsingScenarioFallback = true;
            }
        }

        /// <summary>
        /// Runs once per update with the player's vehicle. The loop goes backward so RemoveAt on a
        /// vanished ped doesn't skip the next entry. Priority order: knockdown recovery first, then
        /// flinch checks, then idle animation, cheering and turning toward the car.
        /// </summary>
        private void UpdateCrowdPeds(Vehicle playerVehicle)
        {
            if (_spawnedCrowdPeds.Count == 0 || playerVehicle == null || !playerVehicle.Exists())
                return;

            Vector3 carPos = playerVehicle.Position;
            float carSpeed = playerVehicle.Speed;
            double sessionNowMs = _sessionTimer.Elapsed.TotalMilliseconds;

            for (int i = _spawnedCrowdPeds.Count - 1; i >= 0; i--)
            {
                ActiveCrowdMember member = _spawnedCrowdPeds[i];
                if (member == null || member.Ped == null || !member.Ped.Exists())
                {
                    _spawnedCrowdPeds.RemoveAt(i);
                    continue;
                }

                Ped ped = member.Ped;

                // Dead peds stay in the list but get no further behaviour.
                if (ped.IsDead)
                    continue;

                // STATE VALIDATION: Detect ragdoll, falling or getting-up states
                bool isKnockedDown = ped.IsRagdoll || 
                                     Function.Call<bool>(Hash.IS_PED_FALLING, ped.Handle) || 
                                     Function.Call<bool>(Hash.IS_PED_GETTING_UP, ped.Handle);

                // While the ped is down the recovery deadline keeps moving forward, so the 3
                // seconds count from the last update in which it was still down.
                if (isKnockedDown)
                {
                    member.WasKnockedDown = true;
                    member.RecoverAfterMs = sessionNowMs + 3000.0; // Wait 3 seconds before auto-restoring
                    continue;
                }
                else if (member.WasKnockedDown)
                {
                    if (sessionNowMs < member.RecoverAfterMs)
                        continue; // Let ped finish standing up on the floor

                    // State cycle complete. Clean state machine and re-cycle clean animations.
                    member.WasKnockedDown = false;
                    member.IsPanicking = false;
                    // After recovery the ped gets a fresh random preset, since the knockdown
                    // interrupted whatever it was playing.
                    ApplyCrowdAnimation(member, _rng.Next(CrowdAnimPresets.Length), sessionNowMs, randomizeStartPhase: true);
                }

                float distanceToCar = ped.Position.DistanceTo(carPos);

                // Two cases count as a threatening pass: within 6.5 m at 12.5 m/s or more, or
                // within 2.2 m at 4 m/s or more. Example: a car 5 m away at 10 m/s triggers
                // neither, while the same car at 2 m triggers the second.
                bool shouldPanicFlinch = (distanceToCar <= 6.5f && carSpeed >= 12.5f) || 
                                         (distanceToCar <= 2.2f && carSpeed >= 4.0f);

                if (shouldPanicFlinch)
                {
                    // NextPanicAudioMs gates both the scream and the flinch, so a ped reacts at
                    // most once every 3.2 seconds while the car stays close. Cheering is pushed
                    // back 4 seconds so a ped doesn't cheer right after panicking.
                    if (sessionNowMs >= member.NextPanicAudioMs)
                    {
                        PlayCrowdPanicSpeech(ped);
                        TriggerCrowdFlinchReaction(member, carPos, sessionNowMs);

                        member.NextPanicAudioMs = sessionNowMs + 3200.0;
                        member.NextCheerAudioMs = sessionNowMs + 4000.0;
                    }
                }
                else
                {
                    // A panic ends only once the car is outside the flinch range and PanicUntilMs
                    // has passed; the ped then returns to a random crowd animation.
                    if (member.IsPanicking && sessionNowMs >= member.PanicUntilMs)
                    {
                        member.IsPanicking = false;
                        ApplyCrowdAnimation(member, _rng.Next(CrowdAnimPresets.Length), sessionNowMs, randomizeStartPhase: true);
                    }
                    else if (!member.IsPanicking)
                    {
                        // Animation changes happen only within 95 m of the car, so peds far from
                        // the car keep their current preset.
                        if (sessionNowMs >= member.NextAnimSwitchMs && distanceToCar <= 95.0f)
                        {
                            // Adds 1 plus a random 0 to count-2 to the current index, so the new
                            // preset always differs when there are two or more. Example with 5
                            // presets and current index 3: the sums 4 to 7 wrap to 4, 0, 1 and 2,
                            // never 3.
                            int nextPreset = (member.AnimPresetIndex + 1 + _rng.Next(CrowdAnimPresets.Length - 1)) % CrowdAnimPresets.Length;
                            ApplyCrowdAnimation(member, nextPreset, sessionNowMs, randomizeStartPhase: true);
                        }

                        // Each ped has its own cheer timer, and a shared timer allows at most one
                        // cheer across the whole crowd every 650 ms, which stops dozens of voices
                        // firing on the same frame.
                        if (distanceToCar <= 28.0f && sessionNowMs >= member.NextCheerAudioMs && sessionNowMs >= _nextGlobalCrowdCheerAudioMs)
                        {
                            PlayCrowdCheerSpeech(ped);
                            member.NextCheerAudioMs = sessionNowMs + 4500.0 + (_rng.NextDouble() * 3500.0);
                            _nextGlobalCrowdCheerAudioMs = sessionNowMs + 650.0;
                        }
                    }
                }

                if (!member.IsPanicking)
                {
                    // Within 85 m the ped tracks the car; farther out it turns back to its spawn
                    // heading.
                    float targetLookHeading = distanceToCar <= 85.0f
                        ? ComputeHeadingToward(ped.Position, carPos, member.DefaultFacingHeading)
                        : member.DefaultFacingHeading;

                    // Shortest angular gap, 0 to 180 degrees. Example: target 10, current 350
                    // gives (10 - 350 + 540) % 360 = 200, minus 180 = 20.
                    float headingDiff = Math.Abs((targetLookHeading - ped.Heading + 540.0f) % 360.0f - 180.0f);
                    if (headingDiff > 1.5f)
                    {
                        // Turns of 1.5 degrees or less are skipped to avoid jitter; larger gaps
                        // are eased through LerpAngleDeg with factor 0.22 on each update rather
                        // than set at once.
                        float smoothHeading = LerpAngleDeg(ped.Heading, targetLookHeading, 0.22f);
                        Function.Call(Hash.SET_ENTITY_HEADING, ped.Handle, smoothHeading);
                    }
                }
            }
        }

        /// <summary>
        /// Linear scan over the tracked members; a ped that no longer exists is reported as not
        /// part of the crowd.
        /// </summary>
        private bool IsCrowdPed(Ped ped)
        {
            if (ped == null || !ped.Exists())
                return false;

            for (int i = 0; i < _spawnedCrowdPeds.Count; i++)
            {
                if (_spawnedCrowdPeds[i].Ped == ped)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Deletes every tracked ped that still exists and empties the list. Resetting the shared
        /// cheer gate lets the next crowd cheer straight away.
        /// </summary>
        private void ClearCrowdPeds()
        {
            for (int i = 0; i < _spawnedCrowdPeds.Count; i++)
            {
                Ped ped = _spawnedCrowdPeds[i].Ped;
                if (ped != null && ped.Exists())
                {
                    ped.Delete();
                }
            }

            _spawnedCrowdPeds.Clear();
            _nextGlobalCrowdCheerAudioMs = 0.0;
        }

        /// <summary>
        /// One file per event type, named from the enum value inside _ghostsDirectoryPath.
        /// </summary>
        private string GetGhostFilePath(RallyEventType eventType)
        {
            return Path.Combine(_ghostsDirectoryPath, string.Format("ghost_{0}.txt", eventType));
        }

        /// <summary>
        /// Must run at the start of each run. The -9999 sentinel makes the first RecordGhostFrame
        /// call always sample, and a missing vehicle leaves the model hash at 0, which later blocks
        /// SaveGhostRecording.
        /// </summary>
        private void ResetGhostRecording(Vehicle veh)
        {
            _currentRecording.Clear();
            _lastGhostSampleMs = -9999.0;
            _currentRecorderModelHash = veh != null && veh.Exists() ? veh.Model.Hash : 0;
        }

        private void RecordGhostFrame(Vehicle veh, double elapsedMs)
        {
            if (veh == null || !veh.Exists())
                return;

            // Samples closer together than GhostSampleIntervalMs are dropped, but the first sample
            // is always kept because of the count check.
            if ((elapsedMs - _lastGhostSampleMs) < GhostSampleIntervalMs && _currentRecording.Count > 0)
                return;

            _lastGhostSampleMs = elapsedMs;
            _currentRecording.Add(new GhostFrame
            {
                TimeMs = elapsedMs,
                Position = veh.Position,
                Rotation = veh.Rotation
            });
        }

        /// <summary>
        /// Writes the run only when there are at least two frames and a known model, the same
        /// minimum LoadGhostForEvent requires to accept a file.
        /// </summary>
        private void SaveGhostRecording(RallyEventType eventType, double finalMs)
        {
            if (_currentRecording.Count < 2 || _currentRecorderModelHash == 0)
                return;

            try
            {
                Directory.CreateDirectory(_ghostsDirectoryPath);
                string targetFile = GetGhostFilePath(eventType);
                var lines = new List<string>(_currentRecording.Count + 1);
                // Header line "# MODEL:<hash> | TIME_MS:<final ms>". The loader reads only the
                // model; the time is stored but not read back.
                lines.Add(string.Format("# MODEL:{0} | TIME_MS:{1}",
                    _currentRecorderModelHash,
                    finalMs.ToString("0.0", CultureInfo.InvariantCulture)));

                for (int i = 0; i < _currentRecording.Count; i++)
                {
                    GhostFrame frame = _currentRecording[i];
                    // One row per frame: time, then position X, Y, Z to 4 decimals, then rotation
                    // X, Y, Z to 2 decimals, separated by pipes. Invariant culture keeps the
                    // decimal point a dot whatever the system locale.
                    lines.Add(string.Format(CultureInfo.InvariantCulture,
                        "{0:0.0} | {1:0.0000} | {2:0.0000} | {3:0.0000} | {4:0.00} | {5:0.00} | {6:0.00}",
                        frame.TimeMs,
                        frame.Position.X, frame.Position.Y, frame.Position.Z,
                        frame.Rotation.X, frame.Rotation.Y, frame.Rotation.Z));
                }

                // Overwrites any earlier ghost for this event. I/O errors are swallowed, so a
                // failed save leaves no error and the previous file, if any, may remain.
                File.WriteAllLines(targetFile, lines);
            }
            catch { }
        }

        /// <summary>
        /// Loads the event's ghost into _activeGhostFrames and _activeGhostModelHash, resetting
        /// playback to index 0. Ghost state is cleared first, so every false return leaves it empty
        /// or unusable.
        /// </summary>
        private bool LoadGhostForEvent(RallyEventType eventType)
        {
            _activeGhostFrames.Clear();
            _activeGhostModelHash = 0;
            _ghostPlaybackIndex = 0;

            string file = GetGhostFilePath(eventType);
            if (!File.Exists(file))
                return false;

            try
            {
                string[] loadedLines = File.ReadAllLines(file);
                foreach (string rawLine in loadedLines)
                {
                    if (string.IsNullOrWhiteSpace(rawLine))
                        continue;

                    string trimmed = rawLine.Trim();
                    // Comment lines are checked for a MODEL: tag. Example: "# MODEL:123 |
                    // TIME_MS:4500.0" yields "123", taken up to the first pipe. A failed parse
                    // sets the hash to 0, which makes the load fail.
                    if (trimmed.StartsWith("#"))
                    {
                        int modelPos = trimmed.IndexOf("MODEL:", StringComparison.OrdinalIgnoreCase);
                        if (modelPos >= 0)
                        {
                            string modelTail = trimmed.Substring(modelPos + "MODEL:".Length).Trim();
                            int pipePos = modelTail.IndexOf('|');
                            string rawModel = pipePos >= 0 ? modelTail.Substring(0, pipePos).Trim() : modelTail.Trim();
                            int.TryParse(rawModel, NumberStyles.Integer, CultureInfo.InvariantCulture, out _activeGhostModelHash);
                        }
                        continue;
                    }

                    // Frame rows need at least seven pipe-separated fields; short rows and rows
                    // with any unparseable number are skipped one by one, not treated as fatal.
                    string[] parts = trimmed.Split('|');
                    if (parts.Length < 7)
                        continue;

                    double timeMs;
                    float pX, pY, pZ, rX, rY, rZ;

                    if (!double.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out timeMs))
                        continue;
                    if (!float.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out pX))
                        continue;
                    if (!float.TryParse(parts[2].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out pY))
                        continue;
                    if (!float.TryParse(parts[3].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out pZ))
                        continue;
                    if (!float.TryParse(parts[4].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out rX))
                        continue;
                    if (!float.TryParse(parts[5].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out rY))
                        continue;
                    if (!float.TryParse(parts[6].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out rZ))
                        continue;

                    // Frames are kept in file order with no sorting, so playback relies on the
                    // file being written in time order, as SaveGhostRecording does.
                    _activeGhostFrames.Add(new GhostFrame
                    {
                        TimeMs = timeMs,
                        Position = new Vector3(pX, pY, pZ),
                        Rotation = new Vector3(rX, rY, rZ)
                    });
                }

                // The same minimum as saving: two frames and a nonzero model hash.
                return _activeGhostFrames.Count >= 2 && _activeGhostModelHash != 0;
            }
            catch
            {
                _activeGhostFrames.Clear();
                _activeGhostModelHash = 0;
                return false;
            }
        }

        /// <summary>
        /// Creates the ghost blip on first use, or whenever the old one no longer exists; after
        /// that it only moves it.
        /// </summary>
        private void CreateOrUpdateGhostBlip(Vector3 pos)
        {
            if (_ghostBlip == null || !_ghostBlip.Exists())
            {
                _ghostBlip = CreateBlip(pos, "Ghost Car", BlipColor.Blue, BlipSprite.Standard, false);
                if (_ghostBlip != null && _ghostBlip.Exists())
                {
                    _ghostBlip.Scale = 0.75f;
                }
            }
            else
            {
                _ghostBlip.Position = pos;
            }
        }

        private void RemoveGhostBlip()
        {
            if (_ghostBlip != null && _ghostBlip.Exists())
            {
                // The route is switched off before deletion, and the field is nulled so
                // CreateOrUpdateGhostBlip will make a new one next time.
                _ghostBlip.ShowRoute = false;
                _ghostBlip.Delete();
                _ghostBlip = null;
            }
        }

        /// <summary>
        /// Replaces any existing ghost vehicle with a new one at the first loaded frame. It does
        /// nothing unless LoadGhostForEvent has provided frames and a model hash.
        /// </summary>
        private void SpawnGhostVehicle()
        {
            DestroyGhostVehicle();
            if (_activeGhostFrames.Count == 0 || _activeGhostModelHash == 0)
                return;

            Model model = new Model(_activeGhostModelHash);
            if (!model.IsInCdImage || !model.IsValid)
                return;

            model.Request(1000);
            if (!model.IsLoaded)
            {
                model.MarkAsNoLongerNeeded();
                return;
            }

            GhostFrame start = _activeGhostFrames[0];
            // The vehicle is created using the yaw as its heading, then given the full recorded
            // rotation so its pitch and roll match the first frame too.
            Vehicle newGhost = World.CreateVehicle(model, start.Position, start.Rotation.Z);
            if (newGhost != null && newGhost.Exists())
            {
                newGhost.Rotation = start.Rotation;
                // Frozen and with collision off, the ghost never reacts to physics and cannot
                // block the player.
                newGhost.IsPositionFrozen = true;
                newGhost.IsCollisionEnabled = false;
                newGhost.IsInvincible = true;
                newGhost.IsEngineRunning = true;
                newGhost.CanBeVisiblyDamaged = false;
                // An alpha of 125 out of 255 makes the car semi-transparent.
                Function.Call(Hash.SET_ENTITY_ALPHA, newGhost.Handle, 125, false);
                _ghostVehicle = newGhost;
                // Playback restarts from the first frame whenever a new ghost is spawned.
                _ghostPlaybackIndex = 0;
                CreateOrUpdateGhostBlip(start.Position);
            }
            // The model is released whether or not creation succeeded.
            model.MarkAsNoLongerNeeded();
        }
    }
}
