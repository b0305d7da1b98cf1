/*
 * Holds two Harmony postfixes. The first appends one hunter to a generated pawn group after the
 * rumour incident arms the injector. The second may give a newly made weapon that has the relic
 * component a random common enchantment.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using RimWorld;
using Verse;

namespace RelicWeapons.Patches
{
    // Injects relic hunters when the incident worker sets ShouldInject.
    [HarmonyPatch(typeof(PawnGroupMaker), nameof(PawnGroupMaker.GeneratePawns))]
    public static class Patch_RelicHunterInjection
    {
        [HarmonyPostfix]
        public static void Postfix(ref IEnumerable<Pawn> __result, PawnGroupMakerParms parms)
        {
            // The claim happens before the pawn is built, so only one group can receive a hunter
            // for each arming.
            if (!RelicHunterInjector.TryClaimInjection()) return;

            var hunter = RelicHunterInjector.CreateHunter(parms);
            // The injector is reset whether or not the hunter was created, so a failed attempt is
            // not retried.
            RelicHunterInjector.Reset();

            if (hunter == null) return;

            // ToList enumerates the original result here, so the hunter can be added to the group.
            var list = __result.ToList();
            list.Add(hunter);
            __result = list;
        }
    }

    // Occasionally gives a newly made weapon a random common enchantment.
    [HarmonyPatch(typeof(ThingMaker), nameof(ThingMaker.MakeThing))]
    public static class Patch_WeaponSpawn
    {
        [HarmonyPostfix]
        public static void Postfix(Thing __result)
        {
            if (!RelicWeaponsSettings.enabled) return;
            var thing = __result as ThingWithComps;
            // Only weapons that carry CompRelicWeapon are affected.
            if (thing == null || !thing.def.IsWeapon) return;

            CompRelicWeapon comp = thing.GetComp<CompRelicWeapon>();
            if (comp == null) return;

            // With the default chance of 0.15, about 15% of new relic-capable weapons get an
            // enchantment.
            if (Rand.Value < RelicWeaponsSettings.enchantSpawnChance)
            {
                bool isMelee = thing.def.IsMeleeWeapon;
                comp.SetEnchantment(EnchantmentUtility.GetRandomEnchantment(EnchantmentRarity.Common, isMelee));
            }
        }
    }
}
