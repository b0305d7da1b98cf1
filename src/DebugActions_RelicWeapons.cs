/*
 * Registers three dev-mode menus under "Relic Weapons", each built as a list of DebugActionNode
 * entries whose callbacks act on the pawn the developer clicks on the map. Two menus change the
 * relic component of the pawn's primary weapon: one sets its tier and one sets or clears its
 * enchantment. The third builds a new weapon from any weapon def that carries the relic component
 * properties and equips it at a chosen tier. GetHeldComp is the shared lookup for the two menus
 * that change an existing weapon.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LudeonTK;
using RimWorld;
using Verse;

namespace RelicWeapons
{
	/// <summary>
	///     Dev-mode debug actions for relic weapons.
	/// </summary>
	public static class DebugActions_RelicWeapons
	{
		/// <summary>
		/// Returns null when the pawn, its equipment tracker or its primary weapon is missing, or
		/// when that weapon lacks the relic component, so callers only need one null check.
		/// </summary>
		private static CompRelicWeapon GetHeldComp(Pawn pawn)
		{
			return pawn?.equipment?.Primary?.GetComp<CompRelicWeapon>();
		}

		#region SetWeaponTier

		[DebugAction("Relic Weapons", "Set weapon tier...", actionType = DebugActionType.ToolMapForPawns)]
		private static List<DebugActionNode> SetWeaponTier()
		{
			List<DebugActionNode> nodes = new List<DebugActionNode>();
			string[] tierNames = { "Blooded (T1)", "Proven (T2)", "Veteran (T3)", "Legendary (T4)", "Mythic (T5)" };
			for (int t = 1; t <= 5; t++)
			{
				// Copies the loop variable because a C# for-loop variable is shared by every
				// closure, so without the copy all five nodes would see the value left after the
				// loop ends.
				int tier = t;
				nodes.Add(new DebugActionNode(tierNames[t - 1], DebugActionType.ToolMapForPawns, null, pawn =>
				{
					// A pawn with no relic weapon gets a rejection message and nothing changes.
					CompRelicWeapon comp = GetHeldComp(pawn);
					if (comp == null)
					{
						Messages.Message(pawn.LabelShortCap + " has no relic weapon equipped.", MessageTypeDefOf.RejectInput);
						return;
					}
					comp.Debug_SetTier(tier);
					Messages.Message($"{pawn.LabelShortCap}'s {comp.RelicName ?? pawn.equipment.Primary.LabelCap} set to tier {tier} ({comp.TierLabel}).", pawn, MessageTypeDefOf.PositiveEvent);
				}));
			}
			return nodes;
		}

		#endregion

		#region SetWeaponEnchantment

		[DebugAction("Relic Weapons", "Set weapon enchantment...", actionType = DebugActionType.ToolMapForPawns)]
		private static List<DebugActionNode> SetWeaponEnchantment()
		{
			List<DebugActionNode> nodes = new List<DebugActionNode>();
			// Sorted by rarity and then defName, so the submenu groups runes by rarity in a stable
			// order.
			List<EnchantmentDef> enchantments = DefDatabase<EnchantmentDef>.AllDefsListForReading
				.OrderBy(d => d.rarity).ThenBy(d => d.defName).ToList();
			nodes.Add(new DebugActionNode("(none)", DebugActionType.ToolMapForPawns, null, pawn =>
			{
				CompRelicWeapon comp = GetHeldComp(pawn);
				if (comp == null) { Messages.Message(pawn.LabelShortCap + " has no relic weapon.", MessageTypeDefOf.RejectInput); return; }
				// This branch only clears the component's enchantment and makes no call on the
				// pawn's hediffs.
				comp.SetEnchantment(null);
				Messages.Message($"Enchantment removed from {comp.RelicName ?? pawn.equipment.Primary.LabelCap}.", pawn, MessageTypeDefOf.NeutralEvent);
			}));
			foreach (EnchantmentDef enchant in enchantments)
			{
				string label = $"[{enchant.rarity}] {enchant.LabelCap}";
				nodes.Add(new DebugActionNode(label, DebugActionType.ToolMapForPawns, null, pawn =>
				{
					CompRelicWeapon comp = GetHeldComp(pawn);
					if (comp == null) { Messages.Message(pawn.LabelShortCap + " has no relic weapon.", MessageTypeDefOf.RejectInput); return; }
					comp.SetEnchantment(enchant);
					// The wielder's hediff is applied straight away, and ApplyEnchantment skips it
					// when the pawn already has it.
					EnchantmentUtility.ApplyEnchantment(pawn, enchant);
					Messages.Message($"{comp.RelicName ?? pawn.equipment.Primary.LabelCap} enchanted with {enchant.LabelCap}.", pawn, MessageTypeDefOf.PositiveEvent);
				}));
			}
			return nodes;
		}

		#endregion

		#region SpawnRelicWeapon

		[DebugAction("Relic Weapons", "Spawn relic weapon at tier...", actionType = DebugActionType.ToolMapForPawns)]
		private static List<DebugActionNode> SpawnRelicWeapon()
		{
			List<DebugActionNode> nodes = new List<DebugActionNode>();
			string[] tierNames = { "Blooded (T1)", "Proven (T2)", "Veteran (T3)", "Legendary (T4)", "Mythic (T5)" };
			// Any weapon def whose comps list holds a CompProperties_RelicWeapon counts, and the
			// list is sorted by label.
			List<ThingDef> relicDefs = DefDatabase<ThingDef>.AllDefsListForReading
				.Where(d => d.IsWeapon && d.comps != null && d.comps.Any(c => c is CompProperties_RelicWeapon))
				.OrderBy(d => d.label).ToList();

			if (relicDefs.Count == 0)
			{
				// A node with a null action stands in as a visible note when there is nothing to
				// spawn.
				nodes.Add(new DebugActionNode("(no relic weapons defined)", DebugActionType.ToolMapForPawns, null, null));
				return nodes;
			}

			for (int t = 1; t <= 5; t++)
			{
				int tier = t;
				string tierLabel = tierNames[t - 1];
				// Each tier node only holds children, so the menu goes tier first and then weapon
				// def.
				DebugActionNode tierNode = new DebugActionNode(tierLabel, DebugActionType.Action, null, null);
				foreach (ThingDef def in relicDefs)
				{
					tierNode.AddChild(new DebugActionNode(def.LabelCap, DebugActionType.ToolMapForPawns, null, pawn =>
					{
						if (pawn.equipment == null) { Messages.Message(pawn.LabelShortCap + " cannot hold a weapon.", MessageTypeDefOf.RejectInput); return; }
						// The weapon is made with its def's default stuff, so stuff-based weapons
						// are still built.
						ThingWithComps thing = (ThingWithComps)ThingMaker.MakeThing(def, GenStuff.DefaultStuffFor(def));
						CompRelicWeapon comp = thing.GetComp<CompRelicWeapon>();
						if (comp != null)
							comp.Debug_SetTier(tier);
						// The primary slot is cleared before the new weapon is added.
						pawn.equipment.MakeRoomFor(thing);
						pawn.equipment.AddEquipment(thing);
						// Falls back to the thing's label when the component or its RelicName is
						// null.
						Messages.Message($"Spawned {comp?.RelicName ?? thing.LabelCap} at {tierLabel} for {pawn.LabelShortCap}.", pawn, MessageTypeDefOf.PositiveEvent);
					}));
				}
				nodes.Add(tierNode);
			}
			return nodes;
		}

		#endregion
	}
}
