/*
 * Holds the shared rune logic used by the dialog and debug tools: random weighted rune rolls,
 * adding and removing a rune's hediffs on a pawn, on-kill special effects, spending silver from
 * map stacks, and raising a hediff's severity up to a cap. The callers pair ApplyEnchantment and
 * RemoveEnchantment with their changes to the weapon component, and TriggerOnKillEffects reads the
 * rune from that component.
 */
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;

namespace RelicWeapons;

public static class EnchantmentUtility
{
    /// <summary>
    /// Base weights read by each rune's rarity integer as an index, so the table's six entries must
    /// line up with the rarity values.
    /// </summary>
    private static readonly float[] RarityWeights = { 50f, 25f, 10f, 4f, 2f, 0.5f };

    public static EnchantmentDef GetRandomEnchantment(EnchantmentRarity minRarity = EnchantmentRarity.Common, bool? isMelee = null)
    {
        // A null isMelee accepts every weapon type; melee excludes Ranged-only runes, and ranged
        // excludes Melee-only runes, so Any runes pass either way.
        var pool = DefDatabase<EnchantmentDef>.AllDefs
            .Where(e => e.rarity >= minRarity)
            .Where(e => isMelee == null || ((isMelee.Value && e.weaponType != WeaponTypeFilter.Ranged)
                                         || (!isMelee.Value && e.weaponType != WeaponTypeFilter.Melee)))
            .Select(e => (e, e.commonality * RarityWeights[(int)e.rarity]))
            .ToList();

        // Returns null when no rune passes the filters.
        return pool.Count == 0 ? null : pool.RandomElementByWeight(e => e.Item2).e;
    }

    public static void ApplyEnchantment(Pawn pawn, EnchantmentDef enchantment)
    {
        if (pawn == null || enchantment?.wielderHediff == null) return;
        // A pawn that already has the hediff gets no second copy, so applying the same rune twice
        // does not stack.
        if (pawn.health.hediffSet.HasHediff(enchantment.wielderHediff)) return;

        Hediff hediff = pawn.health.AddHediff(enchantment.wielderHediff);
        // The hediff is fixed at severity 1 when added.
        hediff.Severity = 1f;
    }

    public static void RemoveEnchantment(Pawn pawn, EnchantmentDef enchantment)
    {
        if (pawn == null || enchantment == null) return;

        if (enchantment.wielderHediff != null)
        {
            Hediff existing = pawn.health.hediffSet.GetFirstHediffOfDef(enchantment.wielderHediff);
            if (existing != null)
                pawn.health.RemoveHediff(existing);
        }

        // These two effects also clear a hediff of their own fixed def name, besides the rune's
        // wielder hediff.
        if (enchantment.specialEffect == EnchantmentEffect.WarTrance)
            RemoveDynamic(pawn, "RE_WarTrance_Active");
        if (enchantment.specialEffect == EnchantmentEffect.Bloodlust)
            RemoveDynamic(pawn, "RE_Bloodlust_Epic_Stack");
    }

    private static void RemoveDynamic(Pawn pawn, string hediffName)
    {
        HediffDef def = HediffDef.Named(hediffName);
        if (def == null) return;
        Hediff h = pawn.health.hediffSet.GetFirstHediffOfDef(def);
        if (h != null) pawn.health.RemoveHediff(h);
    }

    public static void TriggerOnKillEffects(Pawn killer, CompRelicWeapon comp)
    {
        EnchantmentDef ench = comp?.Enchantment;
        // Returns when the killer is null or dead.
        if (ench == null || killer?.Dead != false) return;

        switch (ench.specialEffect)
        {
            case EnchantmentEffect.Ragnarok:
                TriggerRagnarok(killer, comp.parent);
                break;
            case EnchantmentEffect.Soulbreaker:
                TriggerSoulbreaker(killer);
                break;
        }
    }

    private static void TriggerRagnarok(Pawn killer, ThingWithComps weapon)
    {
        if (killer?.Map == null) return;
        // A radius-3 blunt explosion of 25 damage centred on the killer, caused by the weapon,
        // with the killer excluded from it.
        GenExplosion.DoExplosion(
            killer.Position, killer.Map,
            3f, DamageDefOf.Blunt, weapon,
            damAmount: 25, armorPenetration: -1f, ignoredThings: [killer]);
    }

    private static void TriggerSoulbreaker(Pawn killer)
    {
        // The effect goes ahead only when Rand.Value is at most 0.30, about a 30% chance per kill.
        if (killer?.Map == null || Rand.Value > 0.30f) return;

        var targets = killer.Map.mapPawns.AllPawnsSpawned
            .Where(p => !p.Dead && p.HostileTo(killer.Faction) && p.RaceProps.Humanlike
                        && !p.InMentalState && p.Position.DistanceTo(killer.Position) <= 10f)
            .ToList();

        foreach (Pawn target in targets)
        {
            float roll = Rand.Value;
            // Each target rolls its own break: below 0.33 it panics and flees, below 0.66 it goes
            // berserk, and otherwise it gets a catatonic breakdown, or Wander_Sad when that def is
            // absent.
            if (roll < 0.33f)
                target.mindState?.mentalStateHandler?.TryStartMentalState(MentalStateDefOf.PanicFlee);
            else if (roll < 0.66f)
                target.mindState?.mentalStateHandler?.TryStartMentalState(MentalStateDefOf.Berserk);
            else
                target.mindState?.mentalStateHandler?.TryStartMentalState(
                    DefDatabase<MentalStateDef>.GetNamedSilentFail("CatatonicBreakdown")
                    ?? MentalStateDefOf.Wander_Sad);
        }
        // The psyfocus gain applies whenever the 30% roll succeeds, even with no targets in range.
        killer.psychicEntropy?.OffsetPsyfocusDirectly(0.05f);
    }

    public static void ConsumeSilver(Map map, int amount)
    {
        int remaining = amount;
        // The stack list is copied because destroying silver changes the lister while it is looped
        // over.
        foreach (Thing t in map.listerThings.ThingsOfDef(ThingDefOf.Silver).ToList())
        {
            if (remaining <= 0) break;
            // Takes as much of each stack as is still owed, so 200 silver against stacks of 150
            // and 100 takes 150, then 50, leaving 50 in the second.
            int take = Mathf.Min(t.stackCount, remaining);
            remaining -= take;
            Thing split = t.SplitOff(take);
            if (split.Spawned) split.DeSpawn();
            split.Destroy();
        }
    }

    public static void ApplyHediffSeverity(Pawn target, HediffDef def, float amount, float max = 1f)
    {
        if (def == null || target?.Dead != false) return;
        // The hediff is added when missing, and then its severity rises by amount but never above
        // max; for example 0.8 plus 0.3 with max 1 gives 1.
        Hediff h = target.health.hediffSet.GetFirstHediffOfDef(def)
                   ?? target.health.AddHediff(def);
        h.Severity = Mathf.Min(h.Severity + amount, max);
    }
}
