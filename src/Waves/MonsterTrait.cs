/*
 * Defines monster traits as bit flags so several combine in one value; for example, Fast | Armored
 * is 3.
 */
using System;

namespace ValhallaGauntlet.Waves
{
    /// <summary>
    /// Gameplay-relevant overlays that can be combined on a monster.
    /// </summary>
    [Flags]
    public enum MonsterTrait
    {
        None = 0,
        Fast = 1 << 0,
        Armored = 1 << 1,
        Explosive = 1 << 2,
        Vampiric = 1 << 3
    }
}
