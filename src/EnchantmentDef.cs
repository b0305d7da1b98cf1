/*
 * Describes one rune that can be inscribed: its rarity and price, which weapon type may carry it,
 * the hediff it gives the wielder, an optional special effect, a weight for random rolls, a curse
 * flag and a conflict group.
 */
using Verse;

namespace RelicWeapons;

public class EnchantmentDef : Def
{
    public EnchantmentRarity   rarity;
    public WeaponTypeFilter    weaponType;
    public HediffDef           wielderHediff;
    public EnchantmentEffect   specialEffect;
    public float               specialEffectMagnitude;
    public float               commonality = 1f;
    public bool                isCursed;
    public string              conflictGroup;

    /// <summary>
    /// The price is fixed per rarity, from 30 for Common to 1500 for Mythical, and any other value
    /// costs 0.
    /// </summary>
    public int SilverCost => rarity switch
    {
        EnchantmentRarity.Common    => 30,
        EnchantmentRarity.Uncommon  => 80,
        EnchantmentRarity.Rare      => 200,
        EnchantmentRarity.Epic      => 400,
        EnchantmentRarity.Legendary => 750,
        EnchantmentRarity.Mythical  => 1500,
        _ => 0
    };
}
