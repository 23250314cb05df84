/*
 * Declares the three difficulties, in the order the rune stone lists them.
 */
using BepInEx.Configuration;

namespace ValhallaGauntlet
{
    /// <summary>How hard the gauntlet is.</summary>
    public enum Difficulty
    {
        Easy,
        Normal,
        Hard
    }
}
