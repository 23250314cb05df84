/*
 * Plans one wave of the challenge. KindFor picks the wave kind, and TierFor caps which creatures
 * may appear. BudgetFor and StarChanceFor then size the wave. Plan fixes the kind first, demoting
 * a boss wave that has no boss, and only then prices it. It reserves boss or champion orders,
 * fills normal orders by weighted draws until the budget or spawn cap runs out, and turns leftover
 * budget into stars. Last it shuffles, places the boss orders mid-list and rolls traits, drawing
 * every random choice from the caller's rng.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValhallaGauntlet.Waves
{
    /// <summary>
    /// Designs waves out of the live creature catalog. Every creature has a tier, every
    /// wave has a tier, and the roster is every creature at or below that tier. Waves run
    /// tougher as they go: bigger budget and more stars, with boss, Ragnarök, champion
    /// and elite waves at their set intervals.
    /// </summary>
    public static class WavePlanner
    {
        /// <summary>
        /// Checks run in priority order, so a wave matching several intervals takes the first: with
        /// BossWaves on, WavesPerTier 5 and ChampionWaveEvery 5, wave 10 is Boss, not Champion.
        /// Ragnarök needs a tier above 0, so it never lands in the first tier's waves.
        /// </summary>
        public static WaveKind KindFor(int wave, WaveSettings s)
        {
            if (s.BossWaves && s.WavesPerTier > 0 && wave % s.WavesPerTier == 0)
                return WaveKind.Boss;
            if (s.RagnarokEvery > 0 && wave > 0 && wave % s.RagnarokEvery == 0 && TierFor(wave, s) > 0)
                return WaveKind.Ragnarok;
            if (s.ChampionWaveEvery > 0 && wave % s.ChampionWaveEvery == 0)
                return WaveKind.Champion;
            if (s.EliteWaveEvery > 0 && wave % s.EliteWaveEvery == 0)
                return WaveKind.Elite;
            return WaveKind.Normal;
        }

        /// <summary>
        /// The wave's tier: one tier up every WavesPerTier waves, clamped to the catalog's top tier.
        /// </summary>
        public static int TierFor(int wave, WaveSettings s)
        {
            // Clamping span to 1 keeps a zero or negative WavesPerTier from dividing by zero. With
            // WavesPerTier 5, waves 1–5 are tier 0 and 6–10 are tier 1, so each boss wave (5, 10)
            // is the last wave of its tier.
            int span = Math.Max(1, s.WavesPerTier);
            return Clamp((Math.Max(1, wave) - 1) / span, 0, CreatureCatalog.MaxTier);
        }

        /// <summary>
        /// The spawn budget for a wave: base, growing per wave, scaled by players, boosted on
        /// elite-paced waves and shrunk (or grown) by SizeMultiplier.
        /// </summary>
        public static float BudgetFor(int wave, int players, WaveKind kind, WaveSettings s)
        {
            // Growth compounds from wave 1: BaseBudget 20 and BudgetGrowth 1.1 give 24.2 at wave
            // 3. With PerExtraPlayer 0.5 and three players, that doubles to 48.4.
            float budget = s.BaseBudget * (float)Math.Pow(s.BudgetGrowth, Math.Max(0, wave - 1));
            budget *= 1f + s.PerExtraPlayer * Math.Max(0, players - 1);
            if (IsEliteKind(kind))
                budget *= s.EliteBudgetMultiplier;
            return budget * Math.Max(0.1f, s.SizeMultiplier);
        }

        /// <summary>Max normal creatures for a wave, after SizeMultiplier.</summary>
        public static int SpawnCap(WaveSettings s) =>
            Math.Max(1, (int)Math.Round(Math.Max(1, s.MaxSpawnsPerWave) * Math.Max(0.1f, s.SizeMultiplier)));

        /// <summary>Star upgrade chance: per-wave chance, capped, with elite waves paying a bonus.</summary>
        public static float StarChanceFor(int wave, WaveKind kind, WaveSettings s)
        {
            // With StarChancePerWave 0.05, wave 5 gives 0.25 before the MaxStarChance cap. The
            // elite bonus is capped at 0.95 instead, so it can pass MaxStarChance. Ragnarök waves
            // get no bonus.
            float c = Math.Min(s.MaxStarChance, s.StarChancePerWave * wave);
            if (kind == WaveKind.Elite || kind == WaveKind.Champion || kind == WaveKind.Boss)
                c = Math.Min(0.95f, c + s.EliteStarBonus);
            return Math.Max(0f, c);
        }

        /// <summary>Price of fielding a creature at a star level.</summary>
        public static float CostOf(WaveCreature creature, int level, WaveSettings s) =>
            creature.Cost * (1f + s.LevelCostFactor * Math.Max(0, level - 1));

        /// <summary>
        /// Build the wave plan from the live roster. The draw is capped at the wave's tier,
        /// Boss waves field a boss (falling back to a champion or elite wave if none fits),
        /// Ragnarök waves narrow the pool to their own set, elite-paced waves triple the pool
        /// weight of elite creatures, and Champion waves field a boosted top-tier creature.
        /// </summary>
        public static WavePlan Plan(int wave, int players, IList<WaveCreature> roster, IList<WaveBoss> bosses, WaveSettings s, System.Random rng)
        {
            // Wave and player counts are floored at 1, so the budget and tier math never sees zero
            // or negative input.
            wave = Math.Max(1, wave);
            players = Math.Max(1, players);
            int maxLevel = Math.Max(1, s.MaxLevel);
            var plan = new WavePlan { Wave = wave, Players = players, Kind = KindFor(wave, s) };
            plan.Tier = TierFor(wave, s);

            WaveBoss boss = null;
            if (plan.Kind == WaveKind.Boss)
            {
                boss = PickBoss(bosses, plan.Tier, s, rng);
                // The demotion happens before BudgetFor, so the fallback kind sets the budget.
                // Champion and Elite both still get the elite multiplier.
                if (boss == null) plan.Kind = s.ChampionWaveEvery > 0 ? WaveKind.Champion : WaveKind.Elite; // nothing boss-able at this tier
            }

            plan.Budget = BudgetFor(wave, players, plan.Kind, s);
            plan.StarChance = StarChanceFor(wave, plan.Kind, s);

            // the roster the wave may draw from: every creature at or below the wave's tier
            var candidates = roster.Where(c => c.Tier >= 0 && c.Tier <= plan.Tier).ToList();
            // A wave with no candidates and no boss returns with no orders. A Champion wave always
            // exits here when the list is empty, so the First() call further down never sees an
            // empty list.
            if (candidates.Count == 0 && boss == null) { if (plan.Kind == WaveKind.Ragnarok) plan.Kind = WaveKind.Normal; return plan; }

            float remaining = plan.Budget;
            if (plan.Kind == WaveKind.Ragnarok)
            {
                // Begin may spend from remaining through the ref. A null result demotes the wave
                // to Normal and keeps the tier-filtered pool.
                var ragnarokPool = RagnarokWave.Begin(plan, candidates, s, rng, ref remaining);
                if (ragnarokPool == null) plan.Kind = WaveKind.Normal;
                else candidates = ragnarokPool;
            }

            var bossOrders = new List<SpawnOrder>();
            if (boss != null)
            {
                // Twin bosses need a spawn cap of at least 2, and a chance of 1 or more skips the
                // roll. The health fraction is split between them: BossHealth 0.6 and two bosses
                // give 0.3 each.
                int count = SpawnCap(s) >= 2 && s.TwinBossChance > 0 && (s.TwinBossChance >= 1 || rng.NextDouble() < s.TwinBossChance) ? 2 : 1;
                float health = BossHealthFor(boss.Tier, s) / count;
                for (int i = 0; i < count; i++)
                {
                    bossOrders.Add(new SpawnOrder
                    {
                        Creature = boss.Creature, Level = 1, Boss = true, BossIndex = i, BossCount = count,
                        BossHealthFraction = health,
                    });
                }
                // The boss share is taken from the full budget, not from what is left after Begin.
                remaining -= plan.Budget * Math.Max(0f, Math.Min(1f, s.BossBudgetShare));
            }
            else if (plan.Kind == WaveKind.Champion)
            {
                // The champion is a random elite from the highest tier present, or else the
                // costliest candidate.
                var elites = candidates.Where(c => c.Elite).ToList();
                WaveCreature champ;
                if (elites.Count > 0)
                {
                    int topTier = elites.Max(c => c.Tier);
                    var top = elites.Where(c => c.Tier == topTier).ToList();
                    champ = top[rng.Next(top.Count)];
                }
                else
                    champ = candidates.OrderByDescending(c => c.Cost).First();
                // The level can pass MaxLevel by ChampionBonusLevels, yet only the creature's base
                // Cost is charged below.
                bossOrders.Add(new SpawnOrder { Creature = champ, Level = maxLevel + Math.Max(0, s.ChampionBonusLevels), Champion = true });
                remaining -= champ.Cost;
            }

            // With no candidates, cheapest is infinite, so the fill loop never runs and the wave
            // is boss-only.
            float cheapest = candidates.Count > 0 ? candidates.Min(c => c.Cost) : float.PositiveInfinity;
            // Boss and champion orders count against the cap: twin bosses with a cap of 2 leave
            // room for no normal spawns.
            int capacity = SpawnCap(s) - bossOrders.Count;

            while (remaining >= cheapest && plan.Orders.Count < capacity)
            {
                WaveCreature pick = plan.Kind == WaveKind.Ragnarok
                    ? RagnarokWave.Pick(candidates, plan, remaining, s, rng)
                    : PickWeighted(candidates, plan, remaining, s, rng);
                if (pick == null) break;

                // The rolled level steps down until it fits the budget. PickWeighted only returns
                // creatures whose base cost fits, so level 1 always fits for its picks.
                int level = RollLevel(plan.StarChance, maxLevel, rng);
                while (level > 1 && CostOf(pick, level, s) > remaining) level--;

                plan.Orders.Add(new SpawnOrder { Creature = pick, Level = level });
                remaining -= CostOf(pick, level, s);
            }

            // leftover budget converts to more stars
            if (plan.Orders.Count >= capacity && remaining > 0)
            {
                bool climbed = true;
                while (climbed)
                {
                    climbed = false;
                    foreach (var order in plan.Orders.OrderBy(_ => rng.Next()))
                    {
                        if (order.Level >= maxLevel) continue;
                        float up = order.Creature.Cost * s.LevelCostFactor;
                        if (up > remaining) continue;
                        order.Level++;
                        remaining -= up;
                        climbed = true;
                    }
                }
            }

            // Six normal orders put the boss or champion orders at index 3, after the shuffle.
            Shuffle(plan.Orders, rng);
            if (bossOrders.Count > 0)
                plan.Orders.InsertRange(plan.Orders.Count / 2, bossOrders);
            // Spent includes the boss share and champion cost, so it can exceed Budget when
            // remaining went negative.
            plan.Spent = plan.Budget - remaining;
            foreach (var order in plan.Orders)
                order.Traits = MonsterTraits.Roll(wave, order.Boss, s, rng);
            return plan;
        }

        /// <summary>
        /// A boss at the wave's tier if one is registered, else a pick among lower-tier bosses
        /// weighted by tier falloff; null if there is none.
        /// </summary>
        public static WaveBoss PickBoss(IList<WaveBoss> bosses, int tier, WaveSettings s, System.Random rng)
        {
            if (bosses == null) return null;
            // A boss at the exact tier wins outright, chosen uniformly.
            var atTier = bosses.Where(b => b != null && b.Tier == tier).ToList();
            if (atTier.Count > 0) return atTier[rng.Next(atTier.Count)];

            // lower tiers only, nearer tiers weighted higher
            var eligible = bosses.Where(b => b != null && b.Tier <= tier).ToList();
            if (eligible.Count == 0) return null;
            // With TierFalloff 0.5 at tier 3, bosses at tiers 2 and 0 weigh 0.5 and 0.125, so they
            // are picked 80% and 20% of the time.
            var weights = eligible.Select(b => Math.Pow(s.TierFalloff, tier - b.Tier)).ToList();
            double total = weights.Sum();
            double roll = rng.NextDouble() * total;
            for (int i = 0; i < eligible.Count; i++)
            {
                roll -= weights[i];
                if (roll <= 0) return eligible[i];
            }
            // Reached only when floating-point rounding leaves the roll just above zero.
            return eligible.Last();
        }

        /// <summary>Weighted pick among affordable creatures; tier falloff pushes the wave to its own tier.</summary>
        private static WaveCreature PickWeighted(List<WaveCreature> candidates, WavePlan plan, float remaining, WaveSettings s, System.Random rng)
        {
            float total = 0f;
            var weights = new float[candidates.Count];
            for (int i = 0; i < candidates.Count; i++)
            {
                var c = candidates[i];
                // Unaffordable creatures keep weight 0 and can never be drawn.
                if (c.Cost > remaining) continue;
                float w = c.Weight * (float)Math.Pow(s.TierFalloff, plan.Tier - c.Tier);
                // Boss and Champion kinds also count as elite here, so their fill creatures favour
                // elites too.
                if (IsEliteKind(plan.Kind) && c.Elite) w *= 3f;
                weights[i] = w;
                total += w;
            }
            if (total <= 0f) return null;

            double roll = rng.NextDouble() * total;
            for (int i = 0; i < candidates.Count; i++)
            {
                roll -= weights[i];
                // The weight check stops a zero-weight creature from being returned when
                // NextDouble yields exactly 0.
                if (roll <= 0 && weights[i] > 0) return candidates[i];
            }
            // rounding dust: hand back something affordable
            for (int i = candidates.Count - 1; i >= 0; i--)
                if (weights[i] > 0) return candidates[i];
            return null;
        }

        /// <summary>1-based wave level: each roll upgrades one more star with chance pow(chance, n).</summary>
        public static int RollLevel(float chance, int maxLevel, System.Random rng)
        {
            // With chance 0.25 and maxLevel 3, levels 1, 2 and 3 come up 75%, 18.75% and 6.25% of
            // the time.
            int level = 1;
            while (level < maxLevel && rng.NextDouble() < chance) level++;
            return level;
        }

        /// <summary>One-line summary for logs, e.g. "Wave 5 [Elite] tier 0 (...) | budget 44 spent 43 | star chance 25% | 3 spawns: 3x Boar".</summary>
        public static string Describe(WavePlan plan)
        {
            // Orders with identical labels (creature, stars, role, health share and trait names)
            // merge into one "Nx" entry, listed largest group first.
            var summary = plan.Orders
                .GroupBy(o => o.Creature.Prefab + (o.Stars > 0 ? " " + new string('*', o.Stars) : "") +
                              (o.Champion ? " (champion)" : "") +
                              (o.Boss ? $" (boss, {o.BossHealthFraction * 100f:0.#}% health)" : "") +
                              (o.Traits == MonsterTrait.None ? "" : " [" + MonsterTraits.Names(o.Traits) + "]"))
                .OrderByDescending(g => g.Count()).Select(g => $"{g.Count()}x {g.Key}").ToArray();

            // Ragnarök waves list the tiers actually fielded; other kinds show the name of the
            // wave's own tier.
            return string.Format("Wave {0} [{1}] tier {2} ({3}) | budget {4:0} spent {5:0} | star chance {6:P0} | {7} spawns: {8}",
                plan.Wave, KindName(plan.Kind), plan.Tier,
                plan.Kind == WaveKind.Ragnarok ? Biomes(plan) : CreatureCatalog.TierNames[plan.Tier],
                plan.Budget, plan.Spent, plan.StarChance, plan.Orders.Count, string.Join(", ", summary));
        }

        /// <summary>
        /// Fisher–Yates shuffle in place; each order is equally likely.
        /// </summary>
        private static void Shuffle<T>(IList<T> list, System.Random rng)
        {
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = rng.Next(i + 1);
                var tmp = list[i];
                list[i] = list[j];
                list[j] = tmp;
            }
        }

        private static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;

        /// <summary>
        /// Boss and Champion waves count as elite for the budget multiplier and for elite pool
        /// weighting.
        /// </summary>
        private static bool IsEliteKind(WaveKind kind) =>
            kind == WaveKind.Elite || kind == WaveKind.Champion || kind == WaveKind.Boss;

        public static float BossHealthFor(int tier, WaveSettings settings)
        {
            // Bosses of tier 2 and up use LateBossHealth. Either setting is clamped to 5%–100% of
            // health before twin bosses split it.
            float fraction = tier >= 2
                ? settings.LateBossHealth
                : settings.BossHealth;
            return Math.Max(0.05f, Math.Min(1f, fraction));
        }

        /// <summary>
        /// Only Ragnarök gets a spelling apart from the enum name, for log output.
        /// </summary>
        public static string KindName(WaveKind kind) => kind == WaveKind.Ragnarok ? "Ragnarök" : kind.ToString();

        /// <summary>The tier names fielded in a plan, highest first, joined with " + ".</summary>
        public static string Biomes(WavePlan plan) =>
            string.Join(" + ", plan.Orders.Select(o => o.Creature.Tier).Distinct()
                .OrderByDescending(t => t).Select(t => CreatureCatalog.TierNames[t]).ToArray());
    }
}
