/*
 * Holds the perk rules as static tables and turns them into text and rolls. Each perk's rarity,
 * step cap, unlock tier and per-step strength come from switch tables and constants, and Effect,
 * Title and List build the shown lines from a step count. Odds pass through three stages: OddsFor
 * blends the starting and late odds for a wave, Weights can shift them up one rarity, and RollTier
 * draws a rarity among those still present in a pool. TryParse and TryParseOdds read typed input
 * back into a perk or an odds set. Step arrays given to List are indexed by the perk's enum value,
 * the same layout PerkSheet keeps.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Random = System.Random;

namespace ValhallaGauntlet.Run;

/// <summary>
///     What a perk gives you for each step you have taken of it, how rare it is, and how the tier of an
///     offered perk is rolled.
/// </summary>
internal static class GauntletPerks
{
    /// <summary>
    /// Number of perks offered per roll; PerkSheet.Roll stops sooner when fewer perks can still be
    /// taken.
    /// </summary>
    public const int OfferSize = 3;

    /// <summary>The world tier from which Eitr Well can be offered.</summary>
    public const int MistlandsTier = 5;

    /// <summary>
    /// One slot per PerkTier value, commons to legendaries; every odds and weights array is read at
    /// indexes 0 to TierCount - 1, with the PerkTier cast to int as the index.
    /// </summary>
    public const int TierCount = 4;

    /// <summary>The wave from which the late odds apply in full.</summary>
    public const int LateOddsWave = 20;

    /// <summary>
    /// Relative weights that need not add up to 100; RollTier draws against their sum, so doubling
    /// every entry changes nothing.
    /// </summary>
    public static readonly float[] DefaultOdds = { 35, 30, 25, 10 };
    /// <summary>
    /// The weights reached at LateOddsWave; OddsFor moves each entry in a straight line from
    /// DefaultOdds toward these.
    /// </summary>
    public static readonly float[] DefaultLateOdds = { 20, 30, 30, 20 };
    /// <summary>
    /// Every enum value in order; Count, List and PerkSheet's step arrays rely on (int)perk running
    /// from 0 to Count - 1.
    /// </summary>
    public static readonly Perk[] All = (Perk[])Enum.GetValues(typeof(Perk));

    /// <summary>
    /// Per-step strengths: Effect multiplies each by the steps taken, so three steps of Berserker
    /// read as 0.10 × 3 = +30% damage.
    /// </summary>
    public const float BerserkerDamage = 0.10f;
    public const float ThickSkinBlock = 0.08f;
    public const float HeartyHealth = 15f;
    public const float DeepLungsStamina = 15f;
    public const float SecondWindRegen = 0.20f;
    public const float FeatherweightSaving = 0.10f;
    public const float FleetFootedSpeed = 0.05f;
    public const float BloodthirstShare = 0.04f;
    public const float MendingPerSecond = 1f;
    public const float EitrWellEitr = 25f;

    public static int Count => All.Length;

    public static string Name(Perk perk)
    {
        // Shown names for offers and messages; a value with no case falls back to its enum name,
        // which TryParse also accepts.
        return perk switch
        {
            Perk.Berserker => "Berserker",
            Perk.ThickSkin => "Thick Skin",
            Perk.Hearty => "Hearty",
            Perk.DeepLungs => "Deep Lungs",
            Perk.SecondWind => "Second Wind",
            Perk.Featherweight => "Featherweight",
            Perk.FleetFooted => "Fleet-footed",
            Perk.Bloodthirst => "Bloodthirst",
            Perk.Mending => "Mending",
            Perk.EitrWell => "Eitr Well",
            Perk.Frostbite => "Frostbite",
            Perk.Venom => "Venom",
            Perk.Firebrand => "Firebrand",
            Perk.Thorns => "Thorns",
            Perk.Executioner => "Executioner",
            Perk.ShieldSlam => "Shield Slam",
            Perk.BattleCry => "Battle Cry",
            Perk.ChainLightning => "Chain Lightning",
            Perk.Yeeter => "Yeeter",
            Perk.ValkyrieWings => "Valkyrie Wings",
            Perk.CorpseBlast => "Corpse Blast",
            Perk.SplittingShot => "Splitting Shot",
            Perk.JotunnsBlood => "Jotunn's Blood",
            Perk.WolfPack => "Wolf Pack",
            Perk.LokisTrick => "Loki's Trick",
            Perk.Undying => "Undying",
            _ => perk.ToString()
        };
    }

    /// <summary>How rare a perk is in the offers.</summary>
    public static PerkTier Tier(Perk perk)
    {
        // Anything not listed here is Common, so a new perk lands among the commons unless it is
        // added to a case.
        return perk switch
        {
            Perk.Frostbite or Perk.Venom or Perk.Firebrand or Perk.Thorns or Perk.Executioner or Perk.ShieldSlam
                or Perk.BattleCry => PerkTier.Rare,
            Perk.ChainLightning or Perk.Yeeter or Perk.ValkyrieWings or Perk.CorpseBlast or Perk.SplittingShot
                or Perk.JotunnsBlood or Perk.WolfPack => PerkTier.Epic,
            Perk.LokisTrick or Perk.Undying => PerkTier.Legendary,
            _ => PerkTier.Common
        };
    }

    public static string TierName(PerkTier tier)
    {
        // The enum's own name is what players read, so renaming a PerkTier value changes the shown
        // text.
        return tier.ToString();
    }

    /// <summary>How many steps of a perk can be taken.</summary>
    public static int Cap(Perk perk)
    {
        // Perks not listed may be taken three times; PerkSheet's Give and Take refuse a step once
        // this is reached.
        return perk switch
        {
            Perk.Berserker => 5,
            Perk.ThickSkin => 4,
            Perk.Hearty => 5,
            Perk.DeepLungs => 5,
            Perk.SecondWind => 5,
            Perk.Featherweight => 4,
            Perk.FleetFooted => 4,
            Perk.Bloodthirst => 4,
            Perk.Mending => 3,
            Perk.EitrWell => 4,
            Perk.ValkyrieWings => 2,
            Perk.SplittingShot => 2,
            Perk.JotunnsBlood => 1,
            Perk.WolfPack => 2,
            Perk.Undying => 2,
            _ => 3
        };
    }

    /// <summary>The Mistlands tier Eitr Well is on; every other perk is there from the start.</summary>
    public static int FirstTier(Perk perk)
    {
        // Compared against a world tier, not a PerkTier rarity; PerkSheet.CanTake keeps Eitr Well
        // out of the pool below tier 5.
        return perk == Perk.EitrWell ? MistlandsTier : 0;
    }

    /// <summary>How far Shield Slam reaches at the given level.</summary>
    public static float SlamRadius(int steps)
    {
        // Grows linearly with level: one step reaches 3 + 1.5 = 4.5 m, two steps 6 m.
        return ShieldSlamRadius + ShieldSlamRadiusStep * steps;
    }

    /// <summary>
    /// Shares, ranges and durations for the proc perks; those Effect does not multiply by steps,
    /// such as ExecutionerBelow, ChainShare, the ranges and the durations, stay the same at every
    /// level.
    /// </summary>
    public const float FrostbiteShare = 0.15f;
    public const float VenomShare = 0.25f;
    public const float FirebrandShare = 0.20f;
    public const float ThornsShare = 0.20f;
    public const float ExecutionerBelow = 0.30f;
    public const float ExecutionerDamage = 0.30f;
    public const float ShieldSlamRadius = 3f;
    public const float ShieldSlamRadiusStep = 1.5f;
    public const float ShieldSlamShare = 0.40f;
    public const float BattleCryRange = 15f;
    public const float BattleCryStamina = 20f;
    public const float BattleCryDamage = 0.10f;
    public const float BattleCrySeconds = 6f;
    public const float ChainRange = 8f;
    public const float ChainShare = 0.30f;
    public const float YeeterChance = 0.20f;
    public const float CorpseBlastShare = 0.25f;
    public const float CorpseBlastRadius = 4f;
    /// <summary>
    /// Extra arrows per step: with two steps one shot becomes 1 + 2 × 2 = 5.
    /// </summary>
    public const int SplitArrows = 2;
    public const float GiantScale = 0.30f;
    public const float GiantHealth = 50f;
    public const float GiantReach = 0.25f;
    public const float GiantSlow = 0.08f;
    public const float LokiChance = 0.05f;
    public const float LokiSeconds = 10f;
    public const float UndyingSeconds = 2f;

    public static string Effect(Perk perk, int steps)
    {
        // Builds the text from the step count alone, rounding percentages to whole numbers through
        // Percent; Mending at 3 steps reads "heal 3 health a second", and a perk with no case
        // gives an empty string.
        return perk switch
        {
            Perk.Berserker => "+" + Percent(BerserkerDamage * steps) + " damage to the arena's monsters",
            Perk.ThickSkin => Percent(ThickSkinBlock * steps) + " less damage from the arena's monsters",
            Perk.Hearty => $"+{HeartyHealth * steps:0} health",
            Perk.DeepLungs => $"+{DeepLungsStamina * steps:0} stamina",
            Perk.SecondWind => "stamina comes back " + Percent(SecondWindRegen * steps) + " faster",
            Perk.Featherweight => "everything costs " + Percent(FeatherweightSaving * steps) + " less stamina",
            Perk.FleetFooted => "+" + Percent(FleetFootedSpeed * steps) + " jog and run speed",
            Perk.Bloodthirst => "heal " + Percent(BloodthirstShare * steps) + " of the damage you deal to the arena's monsters",
            Perk.Mending => $"heal {MendingPerSecond * steps:0.#} health a second",
            Perk.EitrWell => $"+{EitrWellEitr * steps:0} eitr",
            Perk.Frostbite => "your hits deal " + Percent(FrostbiteShare * steps) + " more as frost, which slows monsters down",
            Perk.Venom => "your hits deal " + Percent(VenomShare * steps) + " more as poison, which hurts over time",
            Perk.Firebrand => "your hits deal " + Percent(FirebrandShare * steps) + " more as fire, which sets monsters burning",
            Perk.Thorns => "monsters that hit you take " + Percent(ThornsShare * steps) + " of the hit back",
            Perk.Executioner => "+" + Percent(ExecutionerDamage * steps) + " damage to monsters under " + Percent(ExecutionerBelow) + " health",
            Perk.ShieldSlam => $"a perfect parry knocks down every monster within {SlamRadius(steps):0.#} m and deals " + Percent(ShieldSlamShare * steps) + " of the parried hit",
            Perk.BattleCry => $"your kills give you and fighters within {BattleCryRange:0} m {BattleCryStamina * steps:0} stamina " + $"and +{Percent(BattleCryDamage * steps)} damage for {BattleCrySeconds:0} s",
            Perk.ChainLightning => $"your hits arc to {steps + 1} more monsters nearby, each struck for " + Percent(ChainShare) + " of the hit as lightning",
            Perk.Yeeter => Percent(YeeterChance * steps) + " of your hits launch their target into the air (not bosses)",
            Perk.ValkyrieWings => steps == 1 ? "jump once more in the air" : $"jump {steps} more times in the air",
            Perk.CorpseBlast => "monsters you kill explode, dealing " + Percent(CorpseBlastShare * steps) + $" of their health to monsters within {CorpseBlastRadius:0} m",
            Perk.SplittingShot => $"your arrows and bolts split into {1 + SplitArrows * steps}",
            Perk.JotunnsBlood => $"grow {Percent(GiantScale * steps)} bigger: +{GiantHealth * steps:0} health and "
                                 + Percent(GiantReach * steps) + " more reach, but " + Percent(GiantSlow * steps) + " slower",
            Perk.WolfPack => steps == 1 ? "a tame wolf fights beside you every wave" : $"{steps} tame wolves fight beside you every wave",
            Perk.LokisTrick => $"{Percent(LokiChance * steps)} of your hits turn a monster to your side for {LokiSeconds:0} s (not bosses)",
            Perk.Undying => (steps == 1 ? "once a wave" : $"{steps} times a wave") + $", a killing blow leaves you at 1 health and untouchable for {UndyingSeconds:0} s",
            _ => ""
        };
    }

    public static string Picks(int count)
    {
        // Only exactly one is singular; zero takes the plural, as in "0 perk picks".
        return count == 1 ? "1 perk pick" : $"{count} perk picks";
    }

    public static string Title(Perk perk, int steps)
    {
        // Zero or negative steps give the bare name, so an untaken perk is titled without a
        // numeral.
        return steps <= 0 ? Name(perk) : Name(perk) + " " + Roman(steps);
    }

    public static string Roman(int n)
    {
        // Only 1 to 6 get numerals; higher levels print as digits, such as "Berserker 7".
        return n switch
        {
            1 => "I",
            2 => "II",
            3 => "III",
            4 => "IV",
            5 => "V",
            6 => "VI",
            _ => n.ToString()
        };
    }

    /// <summary>
    ///     Matches what is typed against the perk's shown name or its internal name, ignoring spaces,
    ///     punctuation and capitals.
    /// </summary>
    public static bool TryParse(string? text, out Perk perk)
    {
        // Both sides are squashed, so "thick-skin", "THICKSKIN" and "Thick Skin" all match Thick
        // Skin.
        var wanted = Squash(text);
        // Perks are tried in enum order and the first match wins.
        foreach (var candidate in All)
            if (Squash(Name(candidate)) == wanted || Squash(candidate.ToString()) == wanted)
            {
                perk = candidate;
                return true;
            }

        // The out value has to be assigned even on failure; the false result, not this value,
        // tells that no perk was found.
        perk = Perk.Berserker;
        return false;
    }

    /// <summary>What a set of taken steps adds up to, one line; "none" when nothing is taken.</summary>
    public static string List(IList<int> steps)
    {
        var parts = new List<string>();
        foreach (var perk in All)
        {
            // Perks past the end of a shorter list count as untaken, so a list sized for fewer
            // perks still works.
            var taken = (int)perk < steps.Count ? steps[(int)perk] : 0;
            if (taken > 0)
                parts.Add(Title(perk, taken));
        }

        // Taken perks come out in enum order, joined with a middle dot, for example "Berserker III
        // · Hearty I".
        return parts.Count == 0 ? "none" : string.Join(" · ", parts.ToArray());
    }

    /// <summary>
    ///     The tier odds for a wave: the starting odds on the first wave, the late ones from
    ///     <see cref="LateOddsWave" /> on, and blended in between.
    /// </summary>
    public static float[] OddsFor(int wave, float[]? first, float[]? late)
    {
        // Missing starting odds fall back to the defaults, and missing late odds to the starting
        // ones, which keeps the odds flat across all waves.
        first ??= DefaultOdds;
        late ??= first;
        // Fraction of the way from wave 1 to LateOddsWave, clamped to 0..1: wave 1 or lower gives
        // 0, wave 20 or later gives 1, and wave 10 gives 9 / 19 ≈ 0.47, so with the defaults
        // commons fall from 35 to about 27.9 and legendaries rise from 10 to about 14.7.
        var blend = Math.Max(0f, Math.Min(1f, (wave - 1) / (float)(LateOddsWave - 1)));
        var odds = new float[TierCount];
        for (var tier = 0; tier < TierCount; tier++)
        {
            // A short array counts its missing tiers as 0, and the blended value is clamped so no
            // weight drops below zero.
            var start = tier < first.Length ? first[tier] : 0f;
            var end = tier < late.Length ? late[tier] : 0f;
            odds[tier] = Math.Max(0f, start + (end - start) * blend);
        }

        return odds;
    }

    /// <summary>
    ///     Four non-negative numbers, commons to legendaries, separated by commas, semicolons, slashes or spaces.
    ///     A set that adds up to nothing is refused rather than clamped.
    /// </summary>
    public static bool TryParseOdds(string? text, out float[]? odds)
    {
        odds = null;
        if (string.IsNullOrWhiteSpace(text))
            return false;
        // Separators may be mixed and repeated, since empty entries are dropped: "35, 30 / 25;10"
        // gives four parts.
        var parts = text.Split(new[] { ',', ';', '/', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        // Exactly four numbers, one per tier; three or five are refused rather than padded or cut.
        if (parts.Length != TierCount)
            return false;
        var parsed = new float[TierCount];
        // Each part may end in %, and is read with the invariant culture so a dot is the decimal
        // mark on any machine; one negative, NaN or infinite value refuses the whole set.
        for (var i = 0; i < TierCount; i++)
            if (!float.TryParse(parts[i].TrimEnd('%'), NumberStyles.Float, CultureInfo.InvariantCulture, out parsed[i]) || parsed[i] < 0f || float.IsNaN(parsed[i]) || float.IsInfinity(parsed[i]))
                return false;
        // The odds need not add up to 100, only to more than zero: "1 1 1 1" is accepted and reads
        // as 25% each.
        if (parsed.Sum() <= 0f)
            return false;
        odds = parsed;
        return true;
    }

    /// <summary>"Common 35% · Rare 30% · Epic 25% · Legendary 10%".</summary>
    public static string OddsText(float[] odds)
    {
        // Entries are shown as shares of their sum, so "2 2 2 2" prints 25% for each tier; an
        // all-zero set prints "none".
        var sum = odds.Take(TierCount).Sum();
        if (sum <= 0f)
            return "none";
        // Each share is rounded on its own, so three equal tiers print 33% each and the total can
        // miss 100.
        return string.Join(" · ", Enumerable.Range(0, TierCount)
            .Select(i => $"{TierName((PerkTier)i)} {Math.Round(odds[i] / sum * 100f):0}%")
            .ToArray());
    }

    /// <summary>
    ///     The weights a roll uses: the odds themselves, or for a boosted pick every tier's share moved up one
    ///     tier, so that no common is rolled.
    /// </summary>
    public static float[] Weights(float[]? odds, bool boosted)
    {
        // Null or short odds give the missing tiers zero weight, and negative entries are clamped
        // to zero.
        var weights = new float[TierCount];
        for (var tier = 0; tier < TierCount; tier++)
            weights[tier] = odds != null && tier < odds.Length ? Math.Max(0f, odds[tier]) : 0f;
        if (!boosted)
            return weights;
        // Common's weight goes to rare, rare's to epic, and epic and legendary both go to
        // legendary: the defaults 35, 30, 25, 10 become 0, 35, 30, 35.
        return new float[] { 0f, weights[0], weights[1], weights[2] + weights[3] };
    }

    /// <summary>
    ///     A tier for one offered slot off the odds, skipping any tier that has nothing left in the pool.
    /// </summary>
    public static PerkTier RollTier(float[] odds, bool boosted, ICollection<Perk> pool, Random rng)
    {
        // Marks which rarities still have a perk in the pool, so a slot is never rolled into an
        // empty tier.
        var has = new bool[TierCount];
        foreach (var perk in pool)
            has[(int)Tier(perk)] = true;
        var weights = Weights(odds, boosted);
        // Only present tiers add to the total, so an emptied tier's weight is shared out among the
        // rest in proportion.
        var total = 0f;
        for (var tier = 0; tier < TierCount; tier++)
            if (has[tier])
                total += weights[tier];
        // With no usable weight a present tier is picked evenly; a boosted roll still avoids
        // commons when it can, and an empty pool gives Common, which PerkSheet.Roll never asks for
        // since it stops when its pool is empty.
        if (total <= 0f)
        {
            var fallback = Enumerable.Range(0, TierCount)
                .Where(i => has[i] && (!boosted || i > 0))
                .ToList();
            if (fallback.Count == 0)
                fallback = Enumerable.Range(0, TierCount).Where(i => has[i]).ToList();
            return fallback.Count == 0 ? PerkTier.Common : (PerkTier)fallback[rng.Next(fallback.Count)];
        }

        // A point in [0, total) is walked through the weights in tier order: with the defaults
        // unboosted and every tier present, 62 passes commons (62 − 35 = 27) and lands in rare (27
        // − 30 < 0).
        var pick = rng.NextDouble() * total;
        var lastWeighted = 0;
        for (var tier = 0; tier < TierCount; tier++)
        {
            // Absent and zero-weight tiers are skipped, so only tiers that count toward the total
            // can be returned.
            if (!has[tier] || weights[tier] <= 0f)
                continue;
            lastWeighted = tier;
            pick -= weights[tier];
            if (pick < 0)
                return (PerkTier)tier;
        }

        // Reached only when rounding keeps pick from dropping below zero; it returns the last tier
        // that had weight.
        return (PerkTier)lastWeighted;
    }

    private static string Percent(float share)
    {
        // Math.Round's default rounding sends halves to the even number, so a share of 0.125
        // prints as 12%.
        return $"{Math.Round(share * 100f):0}%";
    }

    private static string Squash(string? text)
    {
        // Keeps only letters and digits, lowercased, so "Jotunn's Blood" and "JotunnsBlood" both
        // become "jotunnsblood".
        return new string((text ?? "").Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
    }
}
