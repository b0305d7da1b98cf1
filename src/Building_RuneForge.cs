/*
 * Collects the weapons held or carried by the map's free colonists and offers them in a float
 * menu. Choosing an entry opens Dialog_SelectEnchantment for that weapon, passing the forge along.
 * GetAccessibleWeapons pairs each weapon with the pawn who has it equipped, or with null when it
 * only sits in a pawn's inventory. OpenWeaponMenu labels each entry with the weapon's visible
 * enchantment.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Verse;
using Verse.AI;

namespace RelicWeapons
{
    public class Building_RuneForge : Building
    {
        private void OpenWeaponMenu()
        {
            List<(ThingWithComps weapon, Pawn pawn)> weapons = GetAccessibleWeapons();
            // With no weapons found, the player gets a rejection message and no menu opens.
            if (!weapons.Any())
            {
                Messages.Message("No weapons found in colony equipment or inventory.", RimWorld.MessageTypeDefOf.RejectInput, false);
                return;
            }

            List<FloatMenuOption> options = new List<FloatMenuOption>();
            foreach (var w in weapons)
            {
                ThingWithComps weapon = w.weapon;
                Pawn wielderPawn = w.pawn;
                CompRelicWeapon comp = weapon.GetComp<CompRelicWeapon>();
                // Enchantment hides a dormant Reckoning, so such a weapon shows no bracketed
                // label, and weapons without the comp show a bare name.
                string enchantLabel = comp?.Enchantment != null ? $" [{comp.Enchantment.LabelCap}]" : "";
                // weapon and wielderPawn are declared inside the loop, so each delegate opens the
                // dialog for its own entry.
                options.Add(new FloatMenuOption(
                    weapon.LabelShortCap + enchantLabel,
                    delegate { Find.WindowStack.Add(new Dialog_SelectEnchantment(weapon, wielderPawn, this)); }
                ));
            }
            Find.WindowStack.Add(new FloatMenu(options));
        }


        private List<(ThingWithComps weapon, Pawn pawn)> GetAccessibleWeapons()
        {
            List<(ThingWithComps weapon, Pawn pawn)> weapons = new List<(ThingWithComps, Pawn)>();
            // Only free colonists are searched, and entries are not deduplicated.
            foreach (Pawn pawn in Map.mapPawns.FreeColonists)
            {
                ThingWithComps equipped = pawn.equipment?.Primary;
                if (equipped != null && equipped.def.IsWeapon)
                    weapons.Add((equipped, pawn));
                // Inventory weapons are paired with a null pawn, so the dialog gets no wielder for
                // them.
                foreach (Thing thing in pawn.inventory.innerContainer)
                {
                    if (thing is ThingWithComps tc && tc.def.IsWeapon)
                        weapons.Add((tc, null));
                }
            }
            return weapons;
        }


        public override IEnumerable<Gizmo> GetGizmos()
        {
            foreach (Gizmo gizmo in base.GetGizmos())
                yield return gizmo;
            yield return new Command_Action { defaultLabel = "Inscribe runes", defaultDesc = "Choose a colony weapon to inscribe with a rune.", action = OpenWeaponMenu };
        }
    }
}
