/*
 * Holds the one-shot state that links the rumour incident to the pawn-generation postfix, and
 * builds the hunter pawn. The incident sets ShouldInject; the postfix calls TryClaimInjection,
 * then CreateHunter, then Reset. CreateHunter makes a humanlike pawn of the raiding faction, gives
 * it the Brawler trait and makes sure it carries a melee weapon, returning null whenever a step
 * cannot be completed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using RimWorld;
using Verse;

namespace RelicWeapons
{
    // Static state and pawn creation logic. Patch_RelicHunterInjection lives in Patches/Patch_RelicHunter.cs.
    public static class RelicHunterInjector
    {
        public static bool ShouldInject = false;
        /// <summary>
        /// This makes a second claim fail until Reset is called, even while ShouldInject is still
        /// true.
        /// </summary>
        private static bool _injected = false;

        public static bool TryClaimInjection()
        {
            // Returns true at most once for each time ShouldInject is set, until Reset is called.
            if (!ShouldInject || _injected) return false;
            _injected = true;
            return true;
        }

        public static void Reset()
        {
            ShouldInject = false;
            _injected = false;
        }

        public static Pawn CreateHunter(PawnGroupMakerParms parms)
        {
            if (parms?.faction == null) return null;

            // Takes the first humanlike kind from the faction's group makers. If pawnGroupMakers
            // is null, the whole chain yields null.
            var kindDef = parms.faction.def.pawnGroupMakers
                ?.SelectMany(gm => gm.options.Select(o => o.kind))
                .FirstOrDefault(k => k.race?.race?.Humanlike ?? false);

            // Falls back first to a named def, then to any humanlike kind in the database.
            kindDef = kindDef ?? DefDatabase<PawnKindDef>.GetNamedSilentFail("Mercenary_Slasher")
                ?? DefDatabase<PawnKindDef>.AllDefs.FirstOrDefault(k => k.race?.race?.Humanlike ?? false);

            if (kindDef == null) return null;

            var request = new PawnGenerationRequest(
                kindDef: kindDef,
                faction: parms.faction,
                context: PawnGenerationContext.NonPlayer,
                tile: parms.tile,
                forceGenerateNewPawn: true
            );

            Pawn hunter;
            try
            {
                // Generation errors are logged and turned into null, so the raid goes ahead
                // without a hunter.
                hunter = PawnGenerator.GeneratePawn(request);
            }
            catch (Exception ex)
            {
                Log.Warning($"[RelicWeapons] Failed to generate relic hunter: {ex.Message}");
                return null;
            }

            // Brawler trait
            TraitDef brawlerDef = DefDatabase<TraitDef>.GetNamedSilentFail("Brawler");
            if (brawlerDef != null)
            {
                if (hunter.story?.traits != null)
                {
                    if (!hunter.story.traits.HasTrait(brawlerDef))
                    {
                        // Traits that conflict with Brawler, checked in both directions, are
                        // removed first so that the forced Brawler trait can be added.
                        hunter.story.traits.allTraits.RemoveAll(t =>
                            (brawlerDef.conflictingTraits?.Contains(t.def) ?? false) ||
                            (t.def.conflictingTraits?.Contains(brawlerDef) ?? false));
                        hunter.story.traits.allTraits.Add(new Trait(brawlerDef, 0, true));
                    }
                }
            }

            // Ensure melee weapon
            if (hunter.equipment != null)
            {
                // The weapon is replaced when the pawn has none or carries a non-melee weapon.
                if (hunter.equipment.Primary == null || !hunter.equipment.Primary.def.IsMeleeWeapon)
                {
                    ThingWithComps oldWeapon = hunter.equipment.Primary;
                    if (oldWeapon != null)
                        hunter.equipment.Remove(oldWeapon);

                    // The first of these weapon defs that exists is used. If none exist, the pawn
                    // is left unarmed.
                    ThingDef weaponDef = DefDatabase<ThingDef>.GetNamedSilentFail("MeleeWeapon_LongSword")
                        ?? DefDatabase<ThingDef>.GetNamedSilentFail("MeleeWeapon_Gladius")
                        ?? DefDatabase<ThingDef>.GetNamedSilentFail("MeleeWeapon_Knife");

                    if (weaponDef != null)
                    {
                        var equippedWeapon = (ThingWithComps)ThingMaker.MakeThing(
                            weaponDef,
                            GenStuff.DefaultStuffFor(weaponDef));
                        hunter.equipment.AddEquipment(equippedWeapon);
                    }
                }
            }

            return hunter;
        }
    }
}
