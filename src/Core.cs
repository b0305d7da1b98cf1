/*
 * Declares the enumerations for relic weapons: special enchantment effects, rarity grades and a
 * melee/ranged filter.
 */
using RimWorld;
using Verse;

namespace RelicWeapons
{
    /// <summary>
    /// None is the zero value, so a default EnchantmentEffect is None.
    /// </summary>
    public enum EnchantmentEffect
    {
        None,
        Sharpened,
        DurableTemper,
        SwiftNock,
        TrueSight,
        Weighted,
        EmberBite,
        ChillingTouch,
        VenomCoat,
        Penetrator,
        Conserving,
        WoundingEdge,
        ShockCoil,
        ShieldBreaker,
        Suppressing,
        HypothermicRound,
        ScatterShot,
        Bloodlust,
        WarTrance,
        SerratedEdge,
        BurstFire,
        DisorientingRound,
        FragmentingRound,
        Ragnarok,
        FesteringWound,
        AbyssalEdge,
        EMPCascade,
        ConcussiveShell,
        Soulbreaker,
        DeadReckoning,
        TheReckoning
    }

    /// <summary>
    /// Members are declared in ascending order, so Common is 0, Mythical is 5 and comparisons such
    /// as Epic &gt; Rare hold.
    /// </summary>
    public enum EnchantmentRarity
    {
        Common,
        Uncommon,
        Rare,
        Epic,
        Legendary,
        Mythical
    }

    public enum WeaponTypeFilter
    {
        /// <summary>
        /// Any is the zero value, so it is the default filter.
        /// </summary>
        Any,
        Melee,
        Ranged
    }
}
