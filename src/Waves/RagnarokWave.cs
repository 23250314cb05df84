/*
 * Builds mixed-biome waves. Begin groups the candidates by tier, always takes the highest tier and
 * adds random other tiers while their cheapest creature fits the budget. It seeds the plan with
 * one cheapest spawn per chosen tier, then raises levels using what is left. It returns the pooled
 * creatures of those tiers, and Pick then draws from whichever affordable tier has received the
 * least spending. The remaining budget is shared by ref and only ever reduced.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValhallaGauntlet.Waves
{
    /// <summary>
    /// A Ragnarok wave fields several biomes at once, up to a cap of 8 biome packs.
    /// </summary>
    internal static class RagnarokWave
    {
        internal static List<WaveCreature> Begin(WavePlan plan, List<WaveCreature> candidates,
                                                WaveSettings settings, Random rng, ref float remaining)
        {
            // With RagnarokBiomes 3 the cap is 3; a setting of 1 becomes 2 and 12 becomes 8, and
            // any SpawnCap below those lowers the cap further.
            int cap = Math.Min(WavePlanner.SpawnCap(settings), Math.Max(2, Math.Min(8, settings.RagnarokBiomes)));
            // Sorted highest tier first, so packs[0] is the top tier and is always chosen.
            var packs = candidates.GroupBy(c => c.Tier).OrderByDescending(g => g.Key)
                .Select(g => g.ToList()).ToList();
            // Returns null without touching the plan or remaining when there is only one tier, or
            // when the top tier's cheapest creature plus the cheapest in any other tier exceeds
            // the budget.
            if (cap < 2 || packs.Count < 2
                || packs[0].Min(c => c.Cost) + packs.Skip(1).Min(g => g.Min(c => c.Cost)) > remaining)
                return null;

            var chosen = new List<List<WaveCreature>> { packs[0] };
            // This reserves the cheapest cost of each chosen pack, so every pack is sure to afford
            // its floor spawn.
            var reserved = packs[0].Min(c => c.Cost);
            var budget = remaining;
            var alternatives = packs.Skip(1).ToList();
            while (chosen.Count < cap)
            {
                // For example, with a budget of 20 and 8 reserved, a tier whose cheapest creature
                // costs 1 fits (9) but one whose cheapest costs 14 does not (22).
                var affordable = alternatives.Where(g => reserved + g.Min(c => c.Cost) <= budget).ToList();
                if (affordable.Count == 0) break;
                var pack = affordable[rng.Next(affordable.Count)];
                chosen.Add(pack);
                reserved += pack.Min(c => c.Cost);
                // Removed so the same tier is never chosen twice.
                alternatives.Remove(pack);
            }

            // One of the cheapest creatures from every chosen pack.
            foreach (var pack in chosen)
            {
                var cheapest = pack.Min(c => c.Cost);
                // When several creatures tie at the cheapest cost, their weights decide which one
                // is used.
                var floor = Weighted(pack.Where(c => c.Cost == cheapest).ToList(), rng);
                plan.Orders.Add(new SpawnOrder { Creature = floor, Level = 1 });
                // The floor costs add up to reserved, which never exceeds the starting budget, so
                // remaining stays at or above zero.
                remaining -= floor.Cost;
            }

            // Levels are rolled for every order in the plan. A roll is stepped down until its
            // extra cost over the base cost fits what remains, and Level 1 adds nothing, so it
            // always fits.
            foreach (var order in plan.Orders)
            {
                // The Max(1, …) keeps the level range valid when MaxLevel is zero or negative.
                int level = WavePlanner.RollLevel(plan.StarChance, Math.Max(1, settings.MaxLevel), rng);
                while (level > 1 && WavePlanner.CostOf(order.Creature, level, settings) - order.Creature.Cost > remaining)
                    level--;
                order.Level = level;
                remaining -= WavePlanner.CostOf(order.Creature, level, settings) - order.Creature.Cost;
            }
            // Only the creatures of the chosen tiers are returned, as the pool for later picks.
            return chosen.SelectMany(g => g).ToList();
        }

        internal static WaveCreature Pick(List<WaveCreature> candidates, WavePlan plan, float remaining,
                                          WaveSettings settings, Random rng)
        {
            var affordable = candidates.Where(c => c.Cost <= remaining).GroupBy(c => c.Tier).ToList();
            if (affordable.Count == 0) return null;
            // This is the spend per tier across the whole plan, counting each order at its rolled
            // level.
            var spent = plan.Orders.GroupBy(o => o.Creature.Tier)
                .ToDictionary(g => g.Key, g => g.Sum(o => WavePlanner.CostOf(o.Creature, o.Level, settings)));
            var minimum = affordable.Min(g => spent.TryGetValue(g.Key, out var value) ? value : 0f);
            // A tier with no orders counts as 0 spent. For example, if tier 6 has 20, tier 0 has 3
            // and tier 3 has none, only tier 3 lags.
            var lagging = affordable.Where(g => (spent.TryGetValue(g.Key, out var value) ? value : 0f) == minimum).ToList();
            // Tied tiers are picked with equal odds, then a creature is chosen within the tier by
            // weight.
            return Weighted(lagging[rng.Next(lagging.Count)].ToList(), rng);
        }

        private static WaveCreature Weighted(List<WaveCreature> candidates, Random rng)
        {
            // The roll falls in [0, total weight). For weights 1.2, 0.8 and 1 (total 3), a roll of
            // 1.5 leaves 0.3 after the first and -0.5 after the second, so the second creature is
            // picked.
            var roll = rng.NextDouble() * candidates.Sum(c => (double)c.Weight);
            foreach (var candidate in candidates)
                if ((roll -= candidate.Weight) <= 0) return candidate;
            // Reached only when rounding keeps the roll above zero after the last subtraction.
            return candidates[candidates.Count - 1];
        }
    }
}
