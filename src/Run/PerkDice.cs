/*
 * Bundles a perk roll's tier, odds, random source and id generator; NextId returns 1 by default.
 */
using System;
using ValhallaGauntlet.Waves;

namespace ValhallaGauntlet.Run
{
    internal sealed class PerkDice
    {
        public int Tier;
        public float[] Odds = GauntletPerks.DefaultOdds;
        public Random Rng = new Random();
        public Func<int> NextId = () => 1;
    }
}
