/*
 * Adds the race-side extras for one rally event: wildlife, a co-driver, racing helmets, a circling
 * camera helicopter, and parsing of roadside crowd data. Wildlife is planned once per event from
 * coordinate lines into _scheduledWildlife. UpdateWildlifeSpawns then creates each animal when the
 * car comes within 68 units and makes it flee once the car is within 36. The co-driver and
 * helicopter each live in a single field, and their Spawn methods call the matching Destroy first,
 * so at most one of each exists. The helicopter is frozen and moved by hand: SpawnTvHeli seeds the
 * orbit angle and smoothed position, then UpdateTvHeli advances the orbit, eases toward it and
 * draws the spotlight each time it is called.
 */
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace Rally
{
    public partial class RallyRaceScript : Script
    {
        private string[] GetWildlifeLinesForEvent(RallyEventType eventType)
        {
            // Mountain rallies 1 and 2 share one wildlife list. Events with no wildlife get an
            // empty array rather than null, so callers can loop without a null check.
            if (eventType == RallyEventType.MountainRally1 ||
                eventType == RallyEventType.MountainRally2)
                return _rally1And2WildlifeLines;

            if (eventType == RallyEventType.MountainRally3)
                return _rally3WildlifeLines;

            return System.Array.Empty<string>();
        }

        /// <summary>
        /// Parses one wildlife line into a position and heading. Returns false for blank lines,
        /// lines starting with '#' or '//', and lines whose first three comma-separated values are
        /// not floats.
        /// </summary>
        private bool TryParseWildlifeLine(string line, out WildlifeSpotBlueprint bp)
        {
            bp = default(WildlifeSpotBlueprint);
            if (string.IsNullOrWhiteSpace(line))
                return false;

            string trimmed = line.Trim();
            if (trimmed.StartsWith("#") || trimmed.StartsWith("//"))
                return false;

            // Strips the C#-style wrapper "new Vector3(...)" and the 'f' float suffixes, and turns
            // "Heading:" into a '|' separator. For example, "new Vector3(10.5f, -20f, 30f)
            // Heading: 90f" becomes "10.5, -20, 30 | 90". The table lines already have a '|'
            // before the label and become "x, y, z | | h", so the heading is read from the last part.
            string cleaned = trimmed.Replace("new Vector3(", "").Replace(")", "").Replace("Heading:", "|").Replace("f", "");
            string[] parts = cleaned.Split('|');
            if (parts.Length < 1)
                return false;

            string[] coords = parts[0].Split(',');
            if (coords.Length < 3)
                return false;

            if (!float.TryParse(coords[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float x) ||
                !float.TryParse(coords[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float y) ||
                !float.TryParse(coords[2].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
            {
                return false;
            }

            // The heading starts out random, so a line without a heading part still gets a
            // direction. If a heading part exists but fails to parse, TryParse writes 0 over this
            // value.
            float heading = (float)(_rng.NextDouble() * 360.0);
            if (parts.Length >= 2)
            {
                float.TryParse(parts[parts.Length - 1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out heading);
            }

            bp = new WildlifeSpotBlueprint
            {
                Position = new Vector3(x, y, z),
                Heading = heading
            };
            return true;
        }

        private Vector3 ApplySpatialJitterAndGroundSnap(Vector3 basePos)
        {
            // Moves the point 1.5 to 4.5 units in a random direction. For example, distance 3 at
            // angle π/2 gives an offset of (0, 3). The result is then snapped to the ground,
            // because the new X/Y may sit on different terrain height.
            double distance = 1.5 + (_rng.NextDouble() * 3.0);
            double angle = _rng.NextDouble() * Math.PI * 2.0;
            float offsetX = (float)(Math.Cos(angle) * distance);
            float offsetY = (float)(Math.Sin(angle) * distance);
            Vector3 rawPos = new Vector3(basePos.X + offsetX, basePos.Y + offsetY, basePos.Z);
            return SnapPositionToGround(rawPos);
        }

        private void PlanRandomWildlifeForEvent(RallyEventType eventType)
        {
            // Clearing first deletes any animals from an earlier plan, so replanning never leaves
            // old peds behind.
            ClearWildlifeSpawns();

            string[] eventLines = GetWildlifeLinesForEvent(eventType);
            if (eventLines == null || eventLines.Length == 0)
                return;

            List<WildlifeSpotBlueprint> blueprints = new List<WildlifeSpotBlueprint>();
            for (int li = 0; li < eventLines.Length; li++)
            {
                if (TryParseWildlifeLine(eventLines[li], out WildlifeSpotBlueprint parsedBp))
                {
                    blueprints.Add(parsedBp);
                }
            }

            if (blueprints.Count == 0)
                return;

            // Picks how many animals to place. Dice of 0.80 or more allows up to two (20% chance),
            // 0.35 to 0.80 allows one (45%), and below 0.35 allows none (35%), which ends
            // planning.
            double dice = _rng.NextDouble();
            int chosenSpawnCount = 0;
            if (dice >= 0.80)
                chosenSpawnCount = Math.Min(2, blueprints.Count);
            else if (dice >= 0.35)
                chosenSpawnCount = 1;

            if (chosenSpawnCount <= 0)
                return;

            // Fisher–Yates shuffle: each slot from the end is swapped with a random slot at or
            // below it, so every order of spots is equally likely.
            for (int shuffleIdx = blueprints.Count - 1; shuffleIdx > 0; shuffleIdx--)
            {
                int swapIdx = _rng.Next(shuffleIdx + 1);
                WildlifeSpotBlueprint temp = blueprints[shuffleIdx];
                blueprints[shuffleIdx] = blueprints[swapIdx];
                blueprints[swapIdx] = temp;
            }

            List<Vector3> chosenPositions = new List<Vector3>();
            int progression = 0;
            // Walks the shuffled spots until enough are scheduled or the list runs out. Each step
            // advances progression, so the loop always ends.
            while (progression < blueprints.Count && _scheduledWildlife.Count < chosenSpawnCount)
            {
                WildlifeSpotBlueprint candidateBp = blueprints[progression];
                bool hasClump = false;
                for (int plIdx = 0; plIdx < chosenPositions.Count; plIdx++)
                {
                    // Rejects spots within 320 units of an already chosen one, so two animals
                    // never appear close together on the route.
                    if (candidateBp.Position.DistanceTo(chosenPositions[plIdx]) < 320f)
                    {
                        hasClump = true;
                        break;
                    }
                }
                if (hasClump)
                {
                    progression++;
                    continue;
                }

                // For the first pick only, skips the candidate with a 35% chance (random above
                // 0.65), as long as it is not the last one. This makes the earliest shuffled spot
                // less likely to win, and the final candidate is never skipped this way.
                if (_rng.NextDouble() > 0.65 && _scheduledWildlife.Count == 0 && progression < blueprints.Count - 1)
                {
                    progression++;
                    continue;
                }

                chosenPositions.Add(candidateBp.Position);

                string wildModel = ForestWildlifeModels[_rng.Next(ForestWildlifeModels.Length)];
                Vector3 jitteredTarget = ApplySpatialJitterAndGroundSnap(candidateBp.Position);
                // Adds a random turn of ±25 degrees. The +360 before the modulo keeps the result
                // in 0..360 for headings in that range. For example, heading 10 with offset -20
                // gives (-10 + 360) % 360 = 350.
                float randomizedHeading = (candidateBp.Heading + (float)(_rng.NextDouble() * 50.0 - 25.0) + 360f) % 360f;

                // The entry starts unspawned with no ped. UpdateWildlifeSpawns fills it in once
                // the car gets close.
                _scheduledWildlife.Add(new ScheduledWildlifeSpawn
                {
                    ModelName = wildModel,
                    SpawnPosition = jitteredTarget,
                    Heading = randomizedHeading,
                    Spawned = false,
                    Ped = null,
                    FleeTaskIssued = false
                });

                progression++;
            }
        }

        /// <summary>
        /// Creates the ped for one scheduled entry. Any exception is swallowed, so a bad model
        /// never stops the update loop.
        /// </summary>
        private void SpawnSingleWildlifeEntry(ScheduledWildlifeSpawn entry)
        {
            if (entry == null || entry.Spawned)
                return;

            // Marked spawned before any work is tried, so a failed model or create call is never
            // retried on later frames.
            entry.Spawned = true;
            try
            {
                Model wildlifeModel = new Model(entry.ModelName);
                if (!wildlifeModel.IsInCdImage || !wildlifeModel.IsPed || !wildlifeModel.IsValid)
                    return;

                // Asks the game to load the model, waiting up to 1000 ms. If it is still not
                // loaded, the model is released and the spot stays empty.
                wildlifeModel.Request(1000);
                if (!wildlifeModel.IsLoaded)
                {
                    wildlifeModel.MarkAsNoLongerNeeded();
                    return;
                }

                // Snaps again at spawn time. The planned Z was taken when the area may not have
                // been streamed in, and the snap helper keeps the old Z when it cannot find
                // ground.
                Vector3 safeSpawnPos = SnapPositionToGround(entry.SpawnPosition);

                Ped wildlifePed = World.CreatePed(wildlifeModel, safeSpawnPos, entry.Heading);
                if (wildlifePed != null && wildlifePed.Exists())
                {
                    // Persistent so the game does not clean it up. Blocked events keep it calm and
                    // still until UpdateWildlifeSpawns lifts the block to start the flee.
                    wildlifePed.IsPersistent = true;
                    wildlifePed.BlockPermanentEvents = true;
                    wildlifePed.CanBeTargetted = false;

                    Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, wildlifePed.Handle, true);
                    PlacePedFirmlyOnGround(wildlifePed, safeSpawnPos, entry.Heading);

                    entry.Ped = wildlifePed;
                }

                // The model is released on both the success and the failed-create paths once it
                // has loaded.
                wildlifeModel.MarkAsNoLongerNeeded();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs the two distance triggers for every scheduled animal against the car's current
        /// position. An unspawned entry spawns within 68 units. A live spawned animal is told once
        /// to flee when the car comes within 36.
        /// </summary>
        private void UpdateWildlifeSpawns(Vehicle playerVeh)
        {
            if (playerVeh == null || !playerVeh.Exists() || _scheduledWildlife.Count == 0)
                return;

            Vector3 carPos = playerVeh.Position;
            for (int i = 0; i < _scheduledWildlife.Count; i++)
            {
                ScheduledWildlifeSpawn entry = _scheduledWildlife[i];
                if (entry == null)
                    continue;

                if (!entry.Spawned)
                {
                    float distToSpawn = carPos.DistanceTo(entry.SpawnPosition);
                    // 68 units is roughly where the animal appears ahead of the car, well before
                    // the 36-unit flee range, so it is seen standing before it runs.
                    if (distToSpawn <= 68f)
                    {
                        SpawnSingleWildlifeEntry(entry);
                    }
                }
                else if (entry.Ped != null && entry.Ped.Exists() && !entry.Ped.IsDead)
                {
                    float gap = entry.Ped.Position.DistanceTo(carPos);
                    if (!entry.FleeTaskIssued && gap <= 36f)
                    {
                        // The flag is set before the native calls, so the flee is issued at most
                        // once per animal even if the car stays in range.
                        entry.FleeTaskIssued = true;
                        // Event blocking is turned off first, so the animal reacts instead of
                        // staying locked in its calm state.
                        Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, entry.Ped.Handle, false);

                        // Flees from the vehicle's driver when there is one, otherwise from the
                        // player character.
                        Ped threatTarget = (playerVeh.Driver != null && playerVeh.Driver.Exists())
                            ? playerVeh.Driver : Game.Player.Character;

                        // Smart flee from the threat ped, using the values 80 and -1 as shown,
                        // with both trailing flags false.
                        Function.Call(Hash.TASK_SMART_FLEE_PED,
                            entry.Ped.Handle,
                            threatTarget.Handle,
                            80f,
                            -1,
                            false,
                            false);
                    }
                }
            }
        }

        /// <summary>
        /// Linear scan of the scheduled list. Returns true only when the ped is the one stored in
        /// an entry, and false for null or deleted peds.
        /// </summary>
        private bool IsWildlifePed(Ped ped)
        {
            if (ped == null || !ped.Exists())
                return false;

            for (int i = 0; i < _scheduledWildlife.Count; i++)
            {
                if (_scheduledWildlife[i].Ped == ped)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Deletes every existing wildlife ped and then empties the schedule. Delete errors are
        /// ignored, so the list is always cleared.
        /// </summary>
        private void ClearWildlifeSpawns()
        {
            for (int i = 0; i < _scheduledWildlife.Count; i++)
            {
                Ped p = _scheduledWildlife[i].Ped;
                if (p != null && p.Exists())
                {
                    try { p.Delete(); } catch { }
                }
            }
            _scheduledWildlife.Clear();
        }

        /// <summary>
        /// True only when the front passenger seat (index 0) reports free and the passenger-count
        /// query returns at least one. Any native failure counts as no seat.
        /// </summary>
        private bool HasFreeFrontPassengerSeat(Vehicle veh)
        {
            if (veh == null || !veh.Exists()) return false;
            try
            {
                bool seatFree = Function.Call<bool>(Hash.IS_VEHICLE_SEAT_FREE, veh.Handle, 0, false);
                if (!seatFree) return false;

                int maxPassengers = Function.Call<int>(Hash.GET_VEHICLE_MAX_NUMBER_OF_PASSENGERS, veh.Handle);
                return maxPassengers > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Replaces any current co-driver with a new ped in the front passenger seat. On any
        /// failure the co-driver field ends up null.
        /// </summary>
        private void SpawnCoDriver(Vehicle veh)
        {
            DestroyCoDriver();
            if (!HasFreeFrontPassengerSeat(veh))
            {
                return;
            }

            try
            {
                Model coDriverModel = new Model("a_m_y_motox_01");
                if (!coDriverModel.IsInCdImage || !coDriverModel.IsPed || !coDriverModel.IsValid)
                    return;

                coDriverModel.Request(1000);
                // Yields to the game up to 50 times while the model streams in, so this method can
                // take several frames to return.
                int waitTicks = 0;
                while (!coDriverModel.IsLoaded && waitTicks < 50)
                {
                    Script.Yield();
                    waitTicks++;
                }

                // The vehicle is checked again because it may have been removed during the yields
                // above.
                if (!coDriverModel.IsLoaded || veh == null || !veh.Exists())
                {
                    coDriverModel.MarkAsNoLongerNeeded();
                    return;
                }

                // Creates the ped directly in seat 0 of the vehicle. The 26 and the trailing flags
                // are passed as given.
                Ped spawned = Function.Call<Ped>(Hash.CREATE_PED_INSIDE_VEHICLE, veh.Handle, 26, coDriverModel.Hash, 0, true, false);
                if (spawned != null && spawned.Exists())
                {
                    spawned.IsPersistent = true;
                    spawned.BlockPermanentEvents = true;
                    spawned.CanBeTargetted = false;

                    Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, spawned.Handle, true);
                    Function.Call(Hash.SET_PED_CONFIG_FLAG, spawned.Handle, 294, true);
                    Function.Call(Hash.SET_PED_PROP_INDEX, spawned.Handle, 0, 0, 0, true);

                    // If the create call did not seat the ped, it is moved into seat 0 once. If it
                    // is still not inside after that, the ped is deleted so no stray co-driver is
                    // left standing.
                    bool seatedInPass = Function.Call<bool>(Hash.IS_PED_IN_VEHICLE, spawned.Handle, veh.Handle, false);
                    if (!seatedInPass)
                    {
                        Function.Call(Hash.SET_PED_INTO_VEHICLE, spawned.Handle, veh.Handle, 0);
                    }

                    bool finalCheck = Function.Call<bool>(Hash.IS_PED_IN_VEHICLE, spawned.Handle, veh.Handle, false);
                    if (!finalCheck)
                    {
                        spawned.Delete();
                        spawned = null;
                    }

                    // Stores either the seated ped or null, so _coDriverPed refers only to a ped
                    // that was confirmed to be in the car.
                    _coDriverPed = spawned;
                }

                coDriverModel.MarkAsNoLongerNeeded();
            }
            catch
            {
                DestroyCoDriver();
            }
        }

        /// <summary>
        /// Call while the race runs. A co-driver or car that no longer exists clears the co-driver.
        /// A co-driver who has left the car is put back only when seat 0 is free, so another
        /// occupant is never displaced.
        /// </summary>
        private void MaintainCoDriver(Vehicle veh)
        {
            if (_coDriverPed == null) return;
            try
            {
                if (!_coDriverPed.Exists() || veh == null || !veh.Exists())
                {
                    DestroyCoDriver();
                    return;
                }

                bool stillInVeh = Function.Call<bool>(Hash.IS_PED_IN_VEHICLE, _coDriverPed.Handle, veh.Handle, false);
                if (!stillInVeh)
                {
                    bool passengerSeatFree = Function.Call<bool>(Hash.IS_VEHICLE_SEAT_FREE, veh.Handle, 0, false);
                    if (passengerSeatFree)
                    {
                        Function.Call(Hash.SET_PED_INTO_VEHICLE, _coDriverPed.Handle, veh.Handle, 0);
                    }
                }
            }
            catch
            {
                DestroyCoDriver();
            }
        }

        /// <summary>
        /// Deletes the co-driver if it still exists and always nulls the field, even when Delete
        /// throws.
        /// </summary>
        private void DestroyCoDriver()
        {
            if (_coDriverPed != null)
            {
                try
                {
                    if (_coDriverPed.Exists())
                    {
                        _coDriverPed.Delete();
                    }
                }
                catch { }
                _coDriverPed = null;
            }
        }

        /// <summary>
        /// Sets the same two config flags on the player and the co-driver and gives the player a
        /// helmet. The co-driver gets head prop 0 instead. All errors are ignored.
        /// </summary>
        private void EquipRallyHelmets()
        {
            try
            {
                Ped player = Game.Player.Character;
                if (player != null && player.Exists())
                {
                    Function.Call(Hash.SET_PED_CONFIG_FLAG, player.Handle, 34, true);
                    Function.Call(Hash.SET_PED_CONFIG_FLAG, player.Handle, 35, true);
                    Function.Call(Hash.GIVE_PED_HELMET, player.Handle, true, 4096, 0);
                }

                if (_coDriverPed != null && _coDriverPed.Exists())
                {
                    Function.Call(Hash.SET_PED_CONFIG_FLAG, _coDriverPed.Handle, 34, true);
                    Function.Call(Hash.SET_PED_CONFIG_FLAG, _coDriverPed.Handle, 35, true);
                    Function.Call(Hash.SET_PED_PROP_INDEX, _coDriverPed.Handle, 0, 0, 0, true);
                }
            }
            catch { }
        }

        /// <summary>
        /// Reverses EquipRallyHelmets: clears both flags, removes the helmet and clears head prop
        /// slot 0 for the player and the co-driver.
        /// </summary>
        private void RemoveRallyHelmets()
        {
            try
            {
                Ped player = Game.Player.Character;
                if (player != null && player.Exists())
                {
                    Function.Call(Hash.SET_PED_CONFIG_FLAG, player.Handle, 34, false);
                    Function.Call(Hash.SET_PED_CONFIG_FLAG, player.Handle, 35, false);
                    Function.Call(Hash.REMOVE_PED_HELMET, player.Handle, true);
                    Function.Call(Hash.CLEAR_PED_PROP, player.Handle, 0);
                }

                if (_coDriverPed != null && _coDriverPed.Exists())
                {
                    Function.Call(Hash.SET_PED_CONFIG_FLAG, _coDriverPed.Handle, 34, false);
                    Function.Call(Hash.SET_PED_CONFIG_FLAG, _coDriverPed.Handle, 35, false);
                    Function.Call(Hash.REMOVE_PED_HELMET, _coDriverPed.Handle, true);
                    Function.Call(Hash.CLEAR_PED_PROP, _coDriverPed.Handle, 0);
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns the point the helicopter should aim for on an orbit above the car, or
        /// Vector3.Zero when there is no car. The orbit angle is advanced here, so every call with
        /// a non-zero dtSec moves the helicopter around.
        /// </summary>
        private Vector3 ComputeTvHeliTargetPos(Vehicle targetVeh, double nowSec, double dtSec)
        {
            if (targetVeh == null || !targetVeh.Exists()) return Vector3.Zero;

            // Circular orbit around and above the player's car
            _tvHeliOrbitAngleRad += dtSec * 0.48;
            // Angle grows 0.48 rad per second, so one lap takes about 2π / 0.48 ≈ 13.1 s. It is
            // wrapped once per call, which is enough because dtSec is capped at 0.25 by the
            // caller.
            if (_tvHeliOrbitAngleRad > Math.PI * 2.0) _tvHeliOrbitAngleRad -= Math.PI * 2.0;

            // Radius swings between 14 and 21 units around the car.
            float horizontalRadius = 17.5f + (float)(Math.Sin(nowSec * 0.65) * 3.5);
            float offsetX = (float)(Math.Cos(_tvHeliOrbitAngleRad) * horizontalRadius);
            float offsetY = (float)(Math.Sin(_tvHeliOrbitAngleRad) * horizontalRadius);
            // Height above the car varies roughly between 9.5 and 19.5 units, because two waves of
            // 3.5 and 1.5 are added to 14.5.
            float altitudeOffset = 14.5f + (float)(Math.Sin(nowSec * 0.9) * 3.5 + Math.Cos(nowSec * 0.4) * 1.5);

            Vector3 targetPos = targetVeh.Position + new Vector3(offsetX, offsetY, altitudeOffset);

            // Keep a minimum height above the ground
            float groundZ = World.GetGroundHeight(new Vector2(targetPos.X, targetPos.Y));
            // Lifts the point to at least 8 units above the ground under it. For example, ground
            // at 120 and target Z at 125 gives 128. A ground height of about 0 is treated as
            // unknown and skips the clamp.
            if (groundZ > 0.01f && targetPos.Z < (groundZ + 8.0f))
            {
                targetPos.Z = groundZ + 8.0f;
            }
            return targetPos;
        }

        /// <summary>
        /// Draws one frame of a spotlight from just under and ahead of the helicopter toward a
        /// point 1.5 units in front of the car. It must be called every frame to stay visible.
        /// </summary>
        private void DrawTvHeliSpotlight(Vehicle heli, Vehicle targetVeh)
        {
            if (heli == null || !heli.Exists() || targetVeh == null || !targetVeh.Exists()) return;

            // Starting point slightly below and in front of the helicopter body
            Vector3 beamStart = heli.Position - new Vector3(0f, 0f, 1.3f) + (heli.ForwardVector * 2.2f);

            // Beam focus point just ahead of the car
            Vector3 beamEnd = targetVeh.Position + (targetVeh.ForwardVector * 1.5f) + new Vector3(0f, 0f, 0.5f);
            Vector3 beamDelta = beamEnd - beamStart;
            float beamLen = beamDelta.Length();
            // Skips drawing when the ends almost coincide, since the direction cannot be
            // normalised from a near-zero vector.
            if (beamLen < 0.01f) return;
            beamDelta.Normalize();

            // Brighter beam at night
            int hourOfDay = Function.Call<int>(Hash.GET_CLOCK_HOURS);
            // Night covers hours 19 through 6 inclusive, and the beam is about three times
            // brighter then.
            bool isNight = (hourOfDay >= 19 || hourOfDay <= 6);

            float lightIntensity = isNight ? 9.5f : 3.2f;
            // Reach is the beam length plus 18 units, but never below 35. For example, a 20-unit
            // beam reaches 38 and a 10-unit beam reaches 35.
            float falloffDistance = Math.Max(beamLen + 18.0f, 35.0f);

            Function.Call(Hash.DRAW_SPOT_LIGHT,
                beamStart.X, beamStart.Y, beamStart.Z,
                beamDelta.X, beamDelta.Y, beamDelta.Z,
                245, /* R */
                250, /* G */
                255, /* B */
                falloffDistance,
                lightIntensity,
                0.8f,
                14.0f,
                2.5f
            );
        }

        /// <summary>
        /// Creates the camera helicopter with a pilot at a point on its orbit. It replaces any
        /// existing one and seeds the state UpdateTvHeli reads.
        /// </summary>
        private void SpawnTvHeli(Vehicle targetVeh)
        {
            DestroyTvHeli();
            if (targetVeh == null || !targetVeh.Exists()) return;

            Model heliModel = new Model(TvHeliModelName);
            if (!heliModel.IsInCdImage || !heliModel.IsVehicle || !heliModel.IsValid)
                return;

            heliModel.Request(1000);
            if (!heliModel.IsLoaded)
            {
                heliModel.MarkAsNoLongerNeeded();
                return;
            }

            double nowSec = _sessionTimer.Elapsed.TotalSeconds;
            _tvHeliLastUpdateSec = nowSec;
            // Starts the orbit 135 degrees past the car's heading, converted to radians. The dt of
            // 0 below leaves this angle unchanged for the first placement.
            _tvHeliOrbitAngleRad = (targetVeh.Heading + 135.0f) * Math.PI / 180.0;

            Vector3 startPos = ComputeTvHeliTargetPos(targetVeh, nowSec, 0);
            float startHeading = ComputeHeadingToward(startPos, targetVeh.Position, targetVeh.Heading);

            Vehicle heli = World.CreateVehicle(heliModel, startPos, startHeading);
            if (heli != null && heli.Exists())
            {
                heli.IsPersistent = true;
                // Collision off and position frozen, so physics never moves it. UpdateTvHeli sets
                // its position and rotation directly each frame.
                heli.IsCollisionEnabled = false;
                heli.IsPositionFrozen = true;
                heli.IsInvincible = true;
                heli.CanBeVisiblyDamaged = false;
                heli.IsEngineRunning = true;

                // Spin the rotor blades at full speed
                Function.Call(Hash.SET_HELI_BLADES_FULL_SPEED, heli.Handle);
                Function.Call(Hash.SET_HELI_BLADES_SPEED, heli.Handle, 1.0f);

                Model pilotModel = new Model("s_m_m_pilot_01");
                pilotModel.Request(1000);
                if (pilotModel.IsLoaded)
                {
                    // The pilot goes in seat -1, the driver seat. If the pilot model fails to
                    // load, the helicopter is still kept without one.
                    Ped pilot = Function.Call<Ped>(Hash.CREATE_PED_INSIDE_VEHICLE, heli.Handle, 26, pilotModel.Hash, -1, true, false);
                    if (pilot != null && pilot.Exists())
                    {
                        pilot.IsPersistent = true;
                        pilot.BlockPermanentEvents = true;
                        pilot.CanBeTargetted = false;
                        Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, pilot.Handle, true);
                        _tvHeliPilot = pilot;
                    }
                }
                pilotModel.MarkAsNoLongerNeeded();

                _tvHeli = heli;
                // Seeds smoothing with the spawn point, so the first update eases from where the
                // helicopter actually is.
                _tvHeliSmoothedPos = startPos;
                _tvHeliPosInitialized = true;

                KeepSafeCollision(targetVeh, _tvHeli);
            }

            heliModel.MarkAsNoLongerNeeded();
        }

        /// <summary>
        /// Moves the helicopter one step along its orbit and draws the spotlight. Returns early
        /// when either vehicle is missing.
        /// </summary>
        private void UpdateTvHeli(Vehicle targetVeh)
        {
            if (_tvHeli == null || !_tvHeli.Exists() || targetVeh == null || !targetVeh.Exists()) return;

            KeepSafeCollision(targetVeh, _tvHeli);

            double nowSec = _sessionTimer.Elapsed.TotalSeconds;
            // Frame time is clamped to 0..0.25 s, so a long pause cannot jump the orbit forward.
            // Before the first position is set it is 0.
            double dtSec = _tvHeliPosInitialized ? Math.Max(0, Math.Min(0.25, nowSec - _tvHeliLastUpdateSec)) : 0;
            _tvHeliLastUpdateSec = nowSec;

            Vector3 targetPos = ComputeTvHeliTargetPos(targetVeh, nowSec, dtSec);
            if (!_tvHeliPosInitialized)
            {
                _tvHeliSmoothedPos = targetPos;
                _tvHeliPosInitialized = true;
            }
            else
            {
                // Smooth tracking transitions
                _tvHeliSmoothedPos = Vector3.Lerp(_tvHeliSmoothedPos, targetPos, 0.07f);
            }

            // Subtle hover vibration
            float bobOscillation = (float)(Math.Sin(nowSec * 2.1) * 0.45);
            Vector3 finalDisplayPos = _tvHeliSmoothedPos + new Vector3(0f, 0f, bobOscillation);

            // Faces the car from the displayed position, falling back to the current heading as
            // given to ComputeHeadingToward.
            float trackingHeading = ComputeHeadingToward(finalDisplayPos, targetVeh.Position, _tvHeli.Heading);
            // Small pitch (±2.5) and roll (±3.5) waves on different periods, applied with the
            // tracking heading as yaw.
            float pitch = (float)(Math.Sin(nowSec * 1.5) * 2.5);
            float roll = (float)(Math.Cos(nowSec * 1.2) * 3.5);

            _tvHeli.Position = finalDisplayPos;
            _tvHeli.Rotation = new Vector3(pitch, roll, trackingHeading);
            _tvHeli.IsEngineRunning = true;
            // Rotor speed is set again each frame along with the engine, so the blades keep
            // turning.
            Function.Call(Hash.SET_HELI_BLADES_SPEED, _tvHeli.Handle, 1.0f);

            // Draw spotlight every frame while helicopter is live
            DrawTvHeliSpotlight(_tvHeli, targetVeh);
        }

        /// <summary>
        /// Deletes the pilot and helicopter when they exist. It always resets the timing and
        /// initialised flags, so the next update or spawn starts fresh.
        /// </summary>
        private void DestroyTvHeli()
        {
            if (_tvHeliPilot != null && _tvHeliPilot.Exists())
            {
                _tvHeliPilot.Delete();
                _tvHeliPilot = null;
            }
            if (_tvHeli != null && _tvHeli.Exists())
            {
                _tvHeli.Delete();
                _tvHeli = null;
            }
            _tvHeliPosInitialized = false;
            _tvHeliLastUpdateSec = 0;
        }

        /// <summary>
        /// Only the three mountain rallies, the two Vinewood events and Rockford Hills have a
        /// crowd. Every other event type returns false.
        /// </summary>
        private bool ShouldSpawnCrowdForEvent(RallyEventType eventType)
        {
            switch (eventType)
            {
                case RallyEventType.MountainRally1:
                case RallyEventType.MountainRally2:
                case RallyEventType.MountainRally3:
                case RallyEventType.Vinewood1:
                case RallyEventType.Vinewood2:
                case RallyEventType.RockfordHills:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Maps each crowd event to its line array. Vinewood 1 and 2 share one list, and unknown
        /// events get an empty array.
        /// </summary>
        private string[] GetCrowdLinesForEvent(RallyEventType eventType)
        {
            if (eventType == RallyEventType.MountainRally1 || eventType == RallyEventType.MountainRally2)
                return _rally1And2CrowdLines;

            if (eventType == RallyEventType.MountainRally3)
                return _rally3CrowdLines;

            if (eventType == RallyEventType.Vinewood1 || eventType == RallyEventType.Vinewood2)
                return _vinewoodCrowdLines;

            if (eventType == RallyEventType.RockfordHills)
                return _rockfordHillsCrowdLines;

            return System.Array.Empty<string>();
        }

        /// <summary>
        /// Parses a "model|x|y|z" line with an optional fifth "|heading" part. The heading defaults
        /// to 0 when absent, and a heading that fails to parse also leaves 0.
        /// </summary>
        private bool TryParseCrowdLine(string line, out CrowdMemberBlueprint bp)
        {
            bp = default(CrowdMemberBlueprint);
            if (string.IsNullOrWhiteSpace(line))
                return false;

            string trimmed = line.Trim();
            if (trimmed.StartsWith("#") || trimmed.StartsWith("//"))
                return false;

            // At least four parts are needed, and the model name must not be empty after trimming.
            string[] parts = trimmed.Split('|');
            if (parts.Length < 4)
                return false;

            string modelStr = parts[0].Trim();
            if (string.IsNullOrEmpty(modelStr))
                return false;

            if (!float.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float x) ||
                !float.TryParse(parts[2].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float y) ||
                !float.TryParse(parts[3].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
            {
                return false;
            }

            float heading = 0f;
            if (parts.Length >= 5)
            {
                float.TryParse(parts[4].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out heading);
            }

            bp = new CrowdMemberBlueprint
            {
                ModelName = modelStr,
                Position = new Vector3(x, y, z),
                Heading = heading
            };
            return true;
        }

        /// <summary>
        /// Finds ground below a point. It first probes from 5 units above, then falls back to
        /// World.GetGroundHeight, and otherwise returns the point unchanged.
        /// </summary>
        private static Vector3 SnapPositionToGround(Vector3 rawPos)
        {
            OutputArgument heightResult = new OutputArgument();
            bool success = Function.Call<bool>(Hash.GET_GROUND_Z_FOR_3D_COORD,
                rawPos.X, rawPos.Y, rawPos.Z + 5.0f, heightResult, false);

            if (success)
            {
                float resultZ = heightResult.GetResult<float>();
                // Accepts a ground height only if it is above about 0 and within 25 units of the
                // input Z. For example, input Z 50 with ground 80 is rejected, so the point is not
                // moved onto a hill or roof far from the intended height.
                if (resultZ > 0.01f && Math.Abs(resultZ - rawPos.Z) < 25f)
                {
                    return new Vector3(rawPos.X, rawPos.Y, resultZ);
                }
            }

            // Fallback uses the same height checks, so both sources must agree with the original Z
            // to within 25 units before it moves.
            float gh = World.GetGroundHeight(new Vector2(rawPos.X, rawPos.Y));
            if (gh > 0.01f && Math.Abs(gh - rawPos.Z) < 25f)
            {
                return new Vector3(rawPos.X, rawPos.Y, gh);
            }

            return rawPos;
        }
    }
}
