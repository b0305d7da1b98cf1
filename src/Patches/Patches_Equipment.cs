/*
 * Keeps relic weapon state in step with its wielder through two Harmony hooks. Before equipment is
 * dropped, the enchantment is stripped from the pawn, and the bonded owner loses the equipped-bond
 * thought and gains a loss thought. After a pawn is killed, its primary weapon may get an epitaph
 * and have The Reckoning made dormant, and then its wielder is cleared.
 */
using HarmonyLib;
using RimWorld;
using Verse;

namespace RelicWeapons.Patches
{
    [HarmonyPatch(typeof(Pawn_EquipmentTracker), nameof(Pawn_EquipmentTracker.TryDropEquipment))]
    public static class Patch_DropEquipment
    {
        /// <summary>
        /// This runs as a prefix, so the enchantment comes off while the pawn still holds the
        /// weapon; a void prefix never skips the original drop.
        /// </summary>
        [HarmonyPrefix]
        public static void Prefix(Pawn_EquipmentTracker __instance, ThingWithComps eq)
        {
            if (!RelicWeaponsSettings.enabled) return;
            CompRelicWeapon comp = eq?.GetComp<CompRelicWeapon>();
            if (comp == null) return;
            Pawn pawn = __instance.pawn;
            EnchantmentUtility.RemoveEnchantment(pawn, comp.Enchantment);
            // Mood changes only when the bonded owner drops the weapon; a pawn dropping another
            // pawn's bonded relic keeps its thoughts.
            if (comp.IsBonded && comp.BondedPawnThingID == pawn.ThingID)
            {
                pawn.needs?.mood?.thoughts?.memories?.TryGainMemory(ThoughtDef.Named("RelicWeaponLost"));
                pawn.needs?.mood?.thoughts?.memories?.RemoveMemoriesOfDef(ThoughtDef.Named("RelicWeaponBondedEquipped"));
            }
        }
    }

    [HarmonyPatch(typeof(Pawn), nameof(Pawn.Kill))]
    public static class Patch_WielderDeath
    {
        [HarmonyPostfix]
        public static void Postfix(Pawn __instance, DamageInfo? dinfo)
        {
            if (!RelicWeaponsSettings.enabled) return;
            var weapon = __instance.equipment?.Primary;
            if (weapon == null) return;
            CompRelicWeapon comp = weapon.GetComp<CompRelicWeapon>();
            if (comp == null) return;
            if (comp.Tier >= RelicWeaponsSettings.epitaphMinTier)
            {
                string epitaph = GenerateEpitaph(__instance, dinfo);
                comp.AddEpitaph(epitaph);
            }
            if (comp.Enchantment?.specialEffect == EnchantmentEffect.TheReckoning &&
                comp.IsBonded && comp.BondedPawnThingID == __instance.ThingID)
            {
                comp.SetReckoningDormant();
            }
            // The wielder is cleared last, after the epitaph and dormancy checks have read the
            // bond.
            comp.UpdateWielder(null);
        }

        private static string GenerateEpitaph(Pawn pawn, DamageInfo? dinfo)
        {
            // A killing pawn outranks the damage type. A pawn kill gives "fell in battle against"
            // plus the killer's short label, and with no damage info the text is "met their end".
            if (dinfo.HasValue && dinfo.Value.Instigator is Pawn killer)
                return "fell in battle against " + killer.LabelShortCap;
            if (dinfo.HasValue && dinfo.Value.Def != null)
                return "killed by " + dinfo.Value.Def.label;
            return "met their end";
        }
    }
}
