/*
 * Folds a set of curses into one MonsterTrait flag value: each horde curse ORs in its trait, other
 * curses add nothing, and an empty set gives None.
 */
using System.Collections.Generic;
using ValhallaGauntlet.Waves;

namespace ValhallaGauntlet.Run
{
    internal static class CurseTraits
    {
        // What the rolled curses do to monsters
        internal static MonsterTrait From(IEnumerable<Curse> curses)
        {
            MonsterTrait traits = MonsterTrait.None;
            foreach (Curse c in curses)
            {
                // Repeats OR the same flag again, so order and duplicates make no difference.
                switch (c)
                {
                    case Curse.FastHorde:
                        traits |= MonsterTrait.Fast;
                        break;
                    case Curse.ArmoredHorde:
                        traits |= MonsterTrait.Armored;
                        break;
                    case Curse.ExplosiveHorde:
                        traits |= MonsterTrait.Explosive;
                        break;
                    case Curse.VampiricHorde:
                        traits |= MonsterTrait.Vampiric;
                        break;
                }
            }
            return traits;
        }
    }
}
