/*
 * Declares the perks, the kinds of visual effect they use, and their tiers.
 */
namespace ValhallaGauntlet.Run
{
    internal enum Perk
    {
        Berserker,
        ThickSkin,
        Hearty,
        DeepLungs,
        SecondWind,
        Featherweight,
        FleetFooted,
        Bloodthirst,
        Mending,
        EitrWell,
        Frostbite,
        Venom,
        Firebrand,
        Thorns,
        Executioner,
        ShieldSlam,
        BattleCry,
        ChainLightning,
        Yeeter,
        ValkyrieWings,
        CorpseBlast,
        SplittingShot,
        JotunnsBlood,
        WolfPack,
        LokisTrick,
        Undying,
    }

    /// <summary>
    /// Effect kinds, kept separate from the perks, so several perks can share one kind.
    /// </summary>
    internal enum PerkFxKind
    {
        Arc,
        Blast,
        Slam,
        Charm,
        Undying,
        BattleCry,
    }

    /// <summary>
    /// The tiers, from Common to Legendary.
    /// </summary>
    internal enum PerkTier
    {
        Common,
        Rare,
        Epic,
        Legendary,
    }
}
