/*
 * Holds the shared map-marker helper, the abort teardown and the data shapes used for spectators,
 * wildlife, the ghost car and stage props. CreateBlip builds a styled marker, and OnAborted
 * removes every spawned entity before clearing markers through RemoveAllBlips. The nested types
 * split into blueprints, which are plans made before spawning, and live records that track spawned
 * spectators and animals. All timings are kept in milliseconds as doubles.
 */
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using System;
using System.Drawing;
using System.Windows.Forms;


namespace Rally
{
    public partial class RallyRaceScript : Script
    {
        // ---------------------------
        // Blips
        // ---------------------------
        private Blip CreateBlip(Vector3 pos, string name, BlipColor color, BlipSprite sprite, bool showRoute = false)
        {
            var blip = World.CreateBlip(pos);
            // Styling is applied only when the marker really exists; otherwise the raw result,
            // possibly null, is returned unchanged, so callers must check it themselves.
            if (blip != null && blip.Exists())
            {
                blip.Sprite = sprite;
                blip.Name = name;
                blip.Color = color;
                blip.Scale = 1.0f;
                // ShowRoute defaults to false, so only callers that ask for it get a route drawn
                // to the marker.
                blip.ShowRoute = showRoute;
            }
            return blip;
        }

        /// <summary>
        /// Clears the registration, race and ghost markers together.
        /// </summary>
        private void RemoveAllBlips()
        {
            RemoveRegistrationBlips();
            RemoveRaceBlip();
            RemoveGhostBlip();
        }

        /// <summary>
        /// Removes the ghost car, helicopter, helmets, co-driver, wildlife, props and crowd first,
        /// and leaves the marker cleanup until last.
        /// </summary>
        private void OnAborted(object sender, EventArgs e)
        {
            DestroyGhostVehicle();
            DestroyTvHeli();
            RemoveRallyHelmets();
            DestroyCoDriver();
            ClearWildlifeSpawns();
            ClearStageProps();
            ClearCrowdPeds();
            RemoveAllBlips();
        }

        // ---------------------------
        // Ambient crowd and wildlife
        // ---------------------------
        private static readonly System.Random _rng = new System.Random();

        /// <summary>
        /// Animal ped models available for forest wildlife.
        /// </summary>
        private static readonly string[] ForestWildlifeModels = { "a_c_deer", "a_c_boar", "a_c_mtlion", "a_c_coyote" };

        /// <summary>
        /// Pairs an animation dictionary and clip with a scenario name to use in its place.
        /// </summary>
        private struct CrowdAnimPreset
        {
            public string Dict;
            public string Anim;
            public string FallbackScenario;
        }

        /// <summary>
        /// Ten presets: nine cheering idle clips from the male and female sets, plus one
        /// beer-partying loop. Any index into this array must stay within 0–9.
        /// </summary>
        private static readonly CrowdAnimPreset[] CrowdAnimPresets =
        {
            new CrowdAnimPreset { Dict = "amb@world_human_cheering@male_a@idle_a", Anim = "idle_a", FallbackScenario = "WORLD_HUMAN_CHEERING" },
            new CrowdAnimPreset { Dict = "amb@world_human_cheering@male_a@idle_a", Anim = "idle_b", FallbackScenario = "WORLD_HUMAN_CHEERING" },
            new CrowdAnimPreset { Dict = "amb@world_human_cheering@male_a@idle_a", Anim = "idle_c", FallbackScenario = "WORLD_HUMAN_CHEERING" },
            new CrowdAnimPreset { Dict = "amb@world_human_cheering@male_b@idle_a", Anim = "idle_a", FallbackScenario = "WORLD_HUMAN_CHEERING" },
            new CrowdAnimPreset { Dict = "amb@world_human_cheering@male_b@idle_a", Anim = "idle_b", FallbackScenario = "WORLD_HUMAN_CHEERING" },
            new CrowdAnimPreset { Dict = "amb@world_human_cheering@female_a@idle_a", Anim = "idle_a", FallbackScenario = "WORLD_HUMAN_CHEERING" },
            new CrowdAnimPreset { Dict = "amb@world_human_cheering@female_a@idle_a", Anim = "idle_b", FallbackScenario = "WORLD_HUMAN_CHEERING" },
            new CrowdAnimPreset { Dict = "amb@world_human_cheering@female_a@idle_a", Anim = "idle_c", FallbackScenario = "WORLD_HUMAN_CHEERING" },
            new CrowdAnimPreset { Dict = "amb@world_human_cheering@female_b@idle_a", Anim = "idle_a", FallbackScenario = "WORLD_HUMAN_CHEERING" },
            new CrowdAnimPreset { Dict = "amb@world_human_partying@female@partying_beer@base", Anim = "base", FallbackScenario = "WORLD_HUMAN_PARTYING" },
        };

        /// <summary>
        /// Live state for one spawned spectator: where it stands and faces, which preset it plays
        /// and at what speed, and millisecond deadlines for switching animation, cheer and panic
        /// sounds, ending panic, and recovering after a knockdown.
        /// </summary>
        private class ActiveCrowdMember
        {
            public Ped Ped;
            public Vector3 HomePosition;
            public float DefaultFacingHeading;
            public int AnimPresetIndex;
            public float AnimSpeed;
            public double NextAnimSwitchMs;
            public bool UsingScenarioFallback;
            public double NextCheerAudioMs;
            public double NextPanicAudioMs;
            public bool IsPanicking;
            public double PanicUntilMs;
            public bool WasKnockedDown;
            public double RecoverAfterMs;
        }

        /// <summary>
        /// One planned animal spawn; Spawned, Ped and FleeTaskIssued record whether the animal has
        /// been created and ordered to flee.
        /// </summary>
        private class ScheduledWildlifeSpawn
        {
            public string ModelName;
            public Vector3 SpawnPosition;
            public float Heading;
            public bool Spawned;
            public Ped Ped;
            public bool FleeTaskIssued;
        }

        /// <summary>
        /// Plan for one spectator before it is spawned: its model, spot and facing.
        /// </summary>
        private struct CrowdMemberBlueprint
        {
            public string ModelName;
            public Vector3 Position;
            public float Heading;
        }

        /// <summary>
        /// One recorded ghost-car sample, made up of elapsed time in milliseconds plus position and
        /// rotation.
        /// </summary>
        private struct GhostFrame
        {
            public double TimeMs;
            public Vector3 Position;
            public Vector3 Rotation;
        }

        private struct WildlifeSpotBlueprint
        {
            public Vector3 Position;
            public float Heading;
        }

        /// <summary>
        /// Plan for one stage prop; IsFrozen marks props that are meant to stay fixed in place.
        /// </summary>
        private struct StagePropBlueprint
        {
            public string ModelName;
            public Vector3 Position;
            public Vector3 Rotation;
            public bool IsFrozen;
        }
    }
}
