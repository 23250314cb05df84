/*
 * Plain mutable records for wave planning: SpawnOrder is one spawn, WavePlan collects the orders
 * and budget figures of a wave, and WaveSettings holds the tuning values read by
 * MonsterTraits.Roll and RagnarokWave.
 */
namespace ValhallaGauntlet.Waves
{
    /// <summary>One planned spawn: a creature plus its rolled power level and champion flag.</summary>
    public sealed class SpawnOrder
    {
        public WaveCreature Creature;
        public int Level;        // 1..MaxLevel
        public bool Champion;
        public MonsterTrait Traits;
        public bool Boss;
        public int BossIndex;
        /// <summary>
        /// Derived from Level, so Level 1 has 0 stars and Level 3 has 2.
        /// </summary>
        public int Stars => Level - 1;
        /// <summary>
        /// Defaults mean full health and a single boss, so the fields only change for boss entries.
        /// </summary>
        public float BossHealthFraction = 1f;
        public int BossCount = 1;   // bosses in the whole wave
    }

    /// <summary>The plan for one wave.</summary>
    public sealed class WavePlan
    {
        public int Wave;
        public WaveKind Kind;
        public int Tier;
        public int Players;
        public float Budget;
        /// <summary>
        /// Spent sits next to Budget so the two can be compared after planning.
        /// </summary>
        public float Spent;
        public float StarChance;
        /// <summary>
        /// Starts empty and is filled in place; RagnarokWave.Begin appends its floor spawns here.
        /// </summary>
        public System.Collections.Generic.List<SpawnOrder> Orders = new System.Collections.Generic.List<SpawnOrder>();
    }

    /// <summary>Tuning for the roster generator.</summary>
    public sealed class WaveSettings
    {
        /// <summary>Budget of wave 1 for a solo player.</summary>
        public float BaseBudget = 20f;

        /// <summary>Multiplicative budget growth per wave.</summary>
        public float BudgetGrowth = 1.15f;

        /// <summary>Extra budget fraction per player beyond the first.</summary>
        public float PerExtraPlayer = 0.5f;

        /// <summary>Hard cap on spawns per wave.</summary>
        public int MaxSpawnsPerWave = 80;

        /// <summary>Size multiplier applied to every wave's budget.</summary>
        public float SizeMultiplier = 1f;

        public float StarChancePerWave = 0.04f;
        public float MaxStarChance = 0.75f;

        /// <summary>Highest star level a normal spawn can roll.</summary>
        public int MaxLevel = 3;

        public float LevelCostFactor = 0.75f;

        public float EliteBudgetMultiplier = 1.25f;

        public float EliteStarBonus = 0.15f;

        public int ChampionBonusLevels = 1;

        public bool BossWaves = true;

        public float BossBudgetShare = 0.4f;

        /// <summary>Odds a boss wave fields a second boss.</summary>
        public float TwinBossChance = 0.25f;

        /// <summary>Boss entries spawn at this fraction of full health.</summary>
        public float BossHealth = 0.5f;

        public float LateBossHealth = 0.25f;

        public int WavesPerTier = 3;

        public float TierFalloff = 0.45f;

        public int RagnarokEvery = 5;

        /// <summary>
        /// RagnarokWave.Begin clamps this to 2..8 and also to the spawn cap.
        /// </summary>
        public int RagnarokBiomes = 3;

        /// <summary>
        /// Together with FirstTraitWave: by default waves 1 to 3 roll no random trait, and from
        /// wave 4 each wave adds one with odds of 0.2.
        /// </summary>
        public float TraitChance = 0.2f;

        public int FirstTraitWave = 4;

        public int EliteWaveEvery;

        public int ChampionWaveEvery;

        /// <summary>
        /// Defaults to no traits. Roll masks it with All and keeps it on every non-boss wave, even
        /// one that fails the random roll.
        /// </summary>
        public MonsterTrait ForcedTraits;
    }
}
