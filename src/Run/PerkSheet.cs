/*
 * Keeps one player's perk steps, owed picks and current offer, changed only through its methods.
 * Grant adds picks and rolls an offer when none is waiting; Take spends one pick on a slot of the
 * offer named by OfferId and rolls the next while picks remain. Roll draws up to three different
 * perks from those still takeable at the dice's world tier, and Clear resets everything.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValhallaGauntlet.Run;

/// <summary>
///     One player's perks in a run: the steps taken of each, the picks still owed, and the offer they are
///     chosen from.
/// </summary>
internal sealed class PerkSheet
{
    private readonly int[] steps = new int[GauntletPerks.Count];
    private readonly List<Perk> offer = new List<Perk>();

    public int Picks { get; private set; }

    public int BoostedPicks { get; private set; }

    public int OfferId { get; private set; }

    public bool OfferBoosted { get; private set; }

    public IReadOnlyList<Perk> Offer => offer;

    /// <summary>
    /// Returns a copy, so callers can change it without touching the sheet.
    /// </summary>
    public int[] AllSteps => (int[])steps.Clone();

    public int Taken => steps.Sum();

    public int Steps(Perk perk)
    {
        return steps[(int)perk];
    }

    public bool CanTake(Perk perk, int tier)
    {
        return steps[(int)perk] < GauntletPerks.Cap(perk) && tier >= GauntletPerks.FirstTier(perk);
    }

    /// <summary>Adds picks, boosted ones among them, and rolls an offer if none is waiting.</summary>
    public void Grant(int picks, int boosted, PerkDice dice)
    {
        picks = Math.Max(0, picks);
        boosted = Math.Max(0, boosted);
        if (picks + boosted <= 0)
            return;
        Picks += picks + boosted;
        BoostedPicks += boosted;
        if (offer.Count == 0)
            Roll(dice);
    }

    /// <summary>One step of a perk outside any offer, as long as it is not at its cap.</summary>
    public bool Give(Perk perk)
    {
        if (steps[(int)perk] >= GauntletPerks.Cap(perk))
            return false;
        steps[(int)perk]++;
        return true;
    }

    /// <summary>Takes one slot of the current offer, then rolls the next offer while picks are left.</summary>
    public bool Take(int offerId, int slot, PerkDice dice, out Perk taken)
    {
        taken = Perk.Berserker;
        // An id of 0 means no offer is open, and a choice made against an earlier offer carries
        // its old id and is refused.
        if (Picks <= 0 || offerId == 0 || offerId != OfferId || slot < 0 || slot >= offer.Count)
            return false;
        var perk = offer[slot];
        // Give may have raised this perk to its cap since the offer was rolled, so the cap is
        // checked again.
        if (steps[(int)perk] >= GauntletPerks.Cap(perk))
            return false;
        steps[(int)perk]++;
        Picks--;
        if (OfferBoosted && BoostedPicks > 0)
            BoostedPicks--;
        // Keeps boosted picks from ever outnumbering the picks left.
        BoostedPicks = Math.Min(BoostedPicks, Picks);
        taken = perk;
        offer.Clear();
        OfferId = 0;
        OfferBoosted = false;
        if (Picks > 0)
            Roll(dice);
        return true;
    }

    public void Roll(PerkDice dice)
    {
        offer.Clear();
        OfferBoosted = BoostedPicks > 0;
        // Only perks under their cap and unlocked at the dice's world tier take part; each chosen
        // perk leaves the pool, so one offer never repeats a perk.
        var pool = GauntletPerks.All.Where(p => CanTake(p, dice.Tier)).ToList();
        while (offer.Count < GauntletPerks.OfferSize && pool.Count > 0)
        {
            var tier = GauntletPerks.RollTier(dice.Odds, OfferBoosted, pool, dice.Rng);
            var inTier = pool.Where(p => GauntletPerks.Tier(p) == tier).ToList();
            var perk = inTier[dice.Rng.Next(inTier.Count)];
            offer.Add(perk);
            pool.Remove(perk);
        }

        // An empty pool leaves an empty offer with id 0, which Take refuses even while picks are
        // owed.
        OfferId = offer.Count > 0 ? dice.NextId() : 0;
        if (offer.Count == 0)
            OfferBoosted = false;
    }

    public void Clear()
    {
        Array.Clear(steps, 0, steps.Length);
        offer.Clear();
        Picks = 0;
        BoostedPicks = 0;
        OfferId = 0;
        OfferBoosted = false;
    }
}
