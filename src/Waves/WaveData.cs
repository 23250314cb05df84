/*
 * Holds the data a wave director spends its budget on. Each creature has a home tier, a budget
 * cost, a relative spawn weight and an elite flag. Each tier has one boss tied to a defeat key,
 * and the tiers have unlock keys and display names. MonsterTraits holds the per-wave trait rules:
 * rolling a wave's traits from WaveSettings and a caller-supplied System.Random, the numbers
 * behind burst damage and leech, and text for a trait set or a list of SpawnOrders.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValhallaGauntlet.Waves
{
    /// <summary>A spawnable creature. Cost is its strength; its tier is its home biome.</summary>
    public sealed class WaveCreature
    {
        public readonly string Prefab;
        public readonly int Tier;
        public readonly float Cost;
        public readonly float Weight;
        public readonly bool Elite;

        public WaveCreature(string prefab, int tier, float cost, float weight = 1f, bool elite = false)
        {
            Prefab = prefab;
            Tier = tier;
            // A cost of zero or below becomes 1, so every spawn draws down the budget it is
            // charged against.
            Cost = cost > 0f ? cost : 1f;
            // A weight of zero or below becomes 0.01. The creature keeps a tiny share of Weighted
            // picks and never makes the weight total shrink or go negative.
            Weight = weight > 0f ? weight : 0.01f;
            Elite = elite;
        }

        public override string ToString() => Prefab;
    }

    /// <summary>A boss wave entry: its creature plus the defeat key that unlocks it.</summary>
    public sealed class WaveBoss
    {
        public readonly WaveCreature Creature;
        public readonly string DefeatKey;

        public WaveBoss(string prefab, int tier, string defeatKey)
        {
            // Bosses get a fixed cost of 1 and are always elite, whatever their tier.
            Creature = new WaveCreature(prefab, tier, 1f, 1f, elite: true);
            DefeatKey = defeatKey;
        }

        public string Prefab => Creature.Prefab;
        public int Tier => Creature.Tier;

        public override string ToString() => Prefab;
    }

    /// <summary>
    /// What the director may spend: every creature with its tier, cost and spawn weight,
    /// plus the bosses and the keys that unlock each tier.
    /// </summary>
    public static class CreatureCatalog
    {
        /// <summary>Boss defeat keys that unlock each tier.</summary>
        public static readonly string[] TierUnlockKeys = new[]
        {
            null, // Meadows: always open
            "defeated_eikthyr",
            "defeated_gdking",
            "defeated_bonemass",
            "defeated_dragon",
            "defeated_goblinking",
            "defeated_queen",
            "defeated_fader",
        };

        /// <summary>Highest tier index.</summary>
        public static int MaxTier => TierUnlockKeys.Length - 1;

        /// <summary>
        /// Indexed by tier in the same order as TierUnlockKeys, so its eight names cover tiers 0
        /// through MaxTier (7).
        /// </summary>
        public static readonly string[] TierNames =
            { "Meadows", "Black Forest", "Swamp", "Mountains", "Plains", "Mistlands", "Ashlands", "Deep North" };

        /// <summary>
        /// Grouped by tier 0 to 7. Cost is what a spawn charges the budget, and Weight is its
        /// relative odds against other creatures picked from the same group.
        /// </summary>
        public static readonly IReadOnlyList<WaveCreature> Default = new List<WaveCreature>
        {
            // TIER 0 - MEADOWS
            new WaveCreature("Greyling", 0, 1f, 1.2f),
            new WaveCreature("Neck", 0, 1.5f, 0.8f),
            new WaveCreature("Greydwarf", 0, 2f, 1f),
            // TIER 1 - BLACK FOREST
            new WaveCreature("Greydwarf_Shaman", 1, 3f, 0.6f),
            new WaveCreature("Skeleton", 1, 3f, 1f),
            new WaveCreature("Greydwarf_Elite", 1, 5f, 0.8f, elite: true),
            new WaveCreature("Skeleton_Poison", 1, 6f, 0.4f, elite: true),
            new WaveCreature("Troll", 1, 18f, 0.25f, elite: true),
            // TIER 2 - SWAMP
            new WaveCreature("Blob", 2, 3f, 0.7f),
            new WaveCreature("Draugr", 2, 4f, 1f),
            new WaveCreature("Draugr_Ranged", 2, 5f, 0.7f),
            new WaveCreature("BlobElite", 2, 7f, 0.4f),
            new WaveCreature("Draugr_Elite", 2, 9f, 0.6f, elite: true),
            new WaveCreature("Wraith", 2, 10f, 0.3f, elite: true),
            new WaveCreature("Abomination", 2, 25f, 0.2f, elite: true),
            // TIER 3 - MOUNTAINS
            new WaveCreature("Bat", 3, 1.5f, 0.5f),
            new WaveCreature("Wolf", 3, 5f, 1f),
            new WaveCreature("Hatchling", 3, 6f, 0.6f),
            new WaveCreature("Ulv", 3, 8f, 0.6f),
            new WaveCreature("Fenring", 3, 12f, 0.5f, elite: true),
            new WaveCreature("Fenring_Cultist", 3, 14f, 0.3f, elite: true),
            new WaveCreature("StoneGolem", 3, 30f, 0.15f, elite: true),
            // TIER 4 - PLAINS
            new WaveCreature("Deathsquito", 4, 5f, 0.6f),
            new WaveCreature("Goblin", 4, 6f, 1f),
            new WaveCreature("BlobTar", 4, 6f, 0.5f),
            new WaveCreature("GoblinArcher", 4, 7f, 0.7f),
            new WaveCreature("GoblinShaman", 4, 9f, 0.4f),
            new WaveCreature("GoblinBrute", 4, 16f, 0.4f, elite: true),
            // TIER 5 - MISTLANDS
            new WaveCreature("SeekerBrood", 5, 2f, 0.5f),
            new WaveCreature("Tick", 5, 3f, 0.6f),
            new WaveCreature("Seeker", 5, 10f, 1f),
            new WaveCreature("SeekerBrute", 5, 26f, 0.35f, elite: true),
            new WaveCreature("Gjall", 5, 32f, 0.15f, elite: true),
            // TIER 6 - ASHLANDS
            new WaveCreature("BlobLava", 6, 8f, 0.5f),
            new WaveCreature("Charred_Twitcher", 6, 8f, 0.5f),
            new WaveCreature("Volture", 6, 9f, 0.5f),
            new WaveCreature("Asksvin", 6, 10f, 0.7f),
            new WaveCreature("Charred_Melee", 6, 12f, 1f),
            new WaveCreature("Charred_Archer", 6, 12f, 0.8f),
            new WaveCreature("Charred_Mage", 6, 18f, 0.5f, elite: true),
            new WaveCreature("FallenValkyrie", 6, 38f, 0.15f, elite: true),
            new WaveCreature("Morgen", 6, 42f, 0.15f, elite: true),
            // TIER 7 - DEEP NORTH
            new WaveCreature("BlobMorkMini", 7, 3f, 0.4f),
            new WaveCreature("Greydwarf_Frozen", 7, 6f, 0.8f),
            new WaveCreature("Skeleton_DeepNorth", 7, 6f, 0.8f),
            new WaveCreature("Greydwarf_Shaman_Frozen", 7, 8f, 0.4f),
            new WaveCreature("BlobMork", 7, 9f, 0.4f),
            new WaveCreature("Elaking", 7, 12f, 1f),
            new WaveCreature("ElakingLantern", 7, 13f, 0.4f),
            new WaveCreature("JotunWitch", 7, 24f, 0.5f, elite: true),
            new WaveCreature("JotunWarrior", 7, 34f, 0.6f, elite: true),
            new WaveCreature("JotunWarriorDualWield", 7, 36f, 0.4f, elite: true),
            new WaveCreature("ElakingMole", 7, 36f, 0.25f, elite: true),
            new WaveCreature("Barka", 7, 55f, 0.15f, elite: true),
            new WaveCreature("TrollFrost", 7, 70f, 0.12f, elite: true),
        };

        /// <summary>
        /// One boss per tier. A tier-t boss's DefeatKey equals TierUnlockKeys[t + 1], so beating it
        /// opens the next tier; the tier-7 key matches no entry there.
        /// </summary>
        public static readonly IReadOnlyList<WaveBoss> Bosses = new List<WaveBoss>
        {
            new WaveBoss("Eikthyr", 0, "defeated_eikthyr"),
            new WaveBoss("gd_king", 1, "defeated_gdking"),
            new WaveBoss("Bonemass", 2, "defeated_bonemass"),
            new WaveBoss("Dragon", 3, "defeated_dragon"),
            new WaveBoss("GoblinKing", 4, "defeated_goblinking"),
            new WaveBoss("SeekerQueen", 5, "defeated_queen"),
            new WaveBoss("Fader", 6, "defeated_fader"),
            new WaveBoss("FrozenKing_p3", 7, "defeated_frozenking_p3"),
        };
    }

    /// <summary>
    /// Per-wave monster traits. Bosses never get traits.
    /// </summary>
    public static class MonsterTraits
    {
        /// <summary>
        /// The union of all four traits. Roll treats a forced set equal to All as leaving nothing
        /// to add.
        /// </summary>
        public const MonsterTrait All =
            MonsterTrait.Fast | MonsterTrait.Armored | MonsterTrait.Explosive | MonsterTrait.Vampiric;

        public const float SpeedMultiplier = 1.3f;

        public const float ArmoredDamage = 0.7f;

        /// <summary>
        /// The tier is clamped to 0..MaxTier before scaling. Tier 0 gives 20, tier 7 gives 90, and
        /// tier 10 also gives 90 while tier -1 gives 20.
        /// </summary>
        public static float BurstDamage(int tier) => 20f + 10f * System.Math.Max(0, System.Math.Min(CreatureCatalog.MaxTier, tier));

        /// <summary>Heals a share of the health lost. Never negative.</summary>
        public static float Leech(float before, float after)
        {
            // A negative after-value is treated as 0, and a rise in health gives zero loss. For
            // example, before 100 and after 60 loses 40 and returns 40 × 0.25 = 10.
            var loss = System.Math.Max(0f, before - System.Math.Max(0f, after));
            return loss * LeechShare;
        }

        public const float LeechShare = 0.25f;

        public const float BurstRadius = 4f;
        public const float BurstDelay = 1.25f;

        /// <summary>Rolls the traits of one wave. Forced traits always apply; one more random trait
        /// is added at the configured trait chance from the first trait wave on.</summary>
        public static MonsterTrait Roll(int wave, bool boss, WaveSettings settings, System.Random rng)
        {
            // Bosses return None even when ForcedTraits is set.
            if (boss) return MonsterTrait.None;
            // Masked to the four known bits, so stray flags in the settings never reach a spawn.
            var forced = settings.ForcedTraits & All;
            // Before FirstTraitWave, at a zero chance, or when everything is already forced, only
            // the forced traits apply.
            if (wave < settings.FirstTraitWave || settings.TraitChance <= 0f || forced == All)
                return forced;
            // A chance of 1 or more skips the roll. Otherwise, with the default 0.2, a draw of
            // 0.15 adds a trait and 0.35 does not.
            if (settings.TraitChance < 1f && rng.NextDouble() >= settings.TraitChance) return forced;

            // This set is never empty, because forced is not All here. One unforced trait is
            // picked with equal odds.
            var rest = Kinds.Where(t => (forced & t) == 0).ToArray();
            return forced | rest[rng.Next(rest.Length)];
        }

        /// <summary>
        /// The order here sets the order of the text from Names and Summary and the order in which
        /// Roll picks from.
        /// </summary>
        public static readonly MonsterTrait[] Kinds =
        {
            MonsterTrait.Fast,
            MonsterTrait.Armored,
            MonsterTrait.Explosive,
            MonsterTrait.Vampiric,
        };

        /// <summary>
        /// Comma-joined in Kinds order; a value of None gives an empty string.
        /// </summary>
        public static string Names(MonsterTrait traits)
            => string.Join(", ", Kinds.Where(t => (traits & t) != 0).Select(t => t.ToString()).ToArray());

        /// <summary>One line counting the spawns that carry each trait.</summary>
        public static string Summary(System.Collections.Generic.IEnumerable<SpawnOrder> orders)
            => string.Join(", ", Kinds
                .Select(t => (Kind: t, Count: orders.Count(o => (o.Traits & t) != 0)))
                .Where(x => x.Count > 0)
                .Select(x => $"{x.Count} {x.Kind}").ToArray());
    }
}
