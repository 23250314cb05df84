/*
 * Declares the run's phases and the curses a run can vote on. The ready bell offers its wave
 * prompt only in Intermission, and the rune stone shows curse names during a vote.
 */
using HarmonyLib;
using UnityEngine;

namespace ValhallaGauntlet.Run
{
    public enum RunPhase
    {
        Idle,
        Intermission,
        Spawning,
        Fighting
    }

    /// <summary>
    /// The curses a run can vote on.
    /// </summary>
    public enum Curse
    {
        Blizzard,
        Rain,
        Hiccups,
        Drunk,
        Butterfingers,
        IceRink,
        MoonGravity,
        Yeet,
        Delicious,
        MusicalChairs,
        Gale,
        GlassCannon,
        Blackout,
        Mirror,
        Vampire,
        FloorIsLava,
        FastHorde,
        ArmoredHorde,
        ExplosiveHorde,
        VampiricHorde,
    }
}
