/*
 * Defines the rally event identifiers and race phases; the mountain events are numbered 0–2 and
 * the city events 3–5.
 */
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;

namespace Rally
{
    public enum RallyEventType
    {
        MountainRally1 = 0,
        Vinewood1 = 3,

        MountainRally2 = 1,
        Vinewood2 = 4,

        MountainRally3 = 2,
        RockfordHills = 5,
    }

    public enum RallyPhase
    {
        Idle = 0,
        Countdown = 1,
        Racing = 2
    }
}
