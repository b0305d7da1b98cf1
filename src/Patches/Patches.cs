/*
 * Harmony patches fold relic bonuses and enchantment effects into game code. A startup pass adds
 * relic comp properties to every weapon def, and each patch then finds the CompRelicWeapon on the
 * relevant weapon and adds its tier bonuses or enchantment effect to damage, accuracy, cooldown,
 * hit effects, labels, descriptions or deterioration. Every patch except the startup injection
 * first returns when RelicWeaponsSettings.enabled is false. Most patches find the weapon through
 * the attacking pawn's current primary equipment, so a hit is credited to whatever the pawn holds
 * at that moment. Shock coil and bloodlust counters live in static dictionaries keyed by weapon
 * thing ID and are dropped when the weapon is destroyed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using RimWorld;
using Verse;
using UnityEngine;

namespace RelicWeapons.Patches
{
    /// <summary>
    /// Runs once after all defs are loaded, so every weapon def in the database, including those
    /// from other mods, receives CompProperties_RelicWeapon; defs that already list one are left
    /// alone, so no duplicate is added.
    /// </summary>
    [StaticConstructorOnStartup]
    public static class Patch_InjectComp
    {
        static Patch_InjectComp()
        {
            int count = 0;
            foreach (ThingDef def in DefDatabase<ThingDef>.AllDefs)
            {
                if (!def.IsWeapon) continue;
                // Some defs have no comps list at all, and creating one here keeps the Any and Add
                // below from failing on null.
                if (def.comps == null) def.comps = new List<CompProperties>();
                if (!def.comps.Any(c => c is CompProperties_RelicWeapon))
                {
                    def.comps.Add(new CompProperties_RelicWeapon());
                    count++;
                }
            }
            Log.Message($"[RelicWeapons] Injected CompRelicWeapon into {count} weapon defs.");
        }
    }

    // ---- Damage ----
    [HarmonyPatch(typeof(Projectile), "DamageAmount", MethodType.Getter)]
    public static class Patch_Damage
    {
        /// <summary>
        /// Scales projectile damage after the game computes it. The weapon is the launching pawn's
        /// current primary, so a pawn who switches weapons while a projectile is in flight gets the
        /// new weapon's bonus. Bonuses add before multiplying: DamageBonus 0.25 plus Penetrator 0.2
        /// gives 1.45, and base 10 becomes (int)14.5 = 14, truncated.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(Projectile __instance, ref int __result)
        {
            if (!RelicWeaponsSettings.enabled) return;
            // The launcher field is read by name through reflection; a launcher that is not a
            // pawn, such as a turret, gets no bonus.
            Thing launcher = Traverse.Create(__instance).Field("launcher").GetValue<Thing>();
            if (!(launcher is Pawn pawn)) return;
            ThingWithComps weapon = pawn.equipment?.Primary;
            if (weapon == null) return;
            CompRelicWeapon comp = weapon.GetComp<CompRelicWeapon>();
            if (comp == null) return;

            // Starts at 1. Tier 0 weapons skip DamageBonus, but an enchantment still applies.
            float bonus = 1f;
            if (comp.Tier > 0) bonus += comp.DamageBonus;

            EnchantmentDef ench = comp.Enchantment;
            // Melee-only enchantments are skipped for projectiles, and any other filter value
            // passes.
            if (ench != null && ench.weaponType != WeaponTypeFilter.Melee)
            {
                switch (ench.specialEffect)
                {
                    case EnchantmentEffect.Penetrator: bonus += 0.2f; break;
                }
            }

            if (bonus != 1f) __result = (int)(__result * bonus);
        }
    }

    // ---- Melee Damage (applies to DamageInfosToApply) ----
    [HarmonyPatch(typeof(Verb_MeleeAttackDamage), "DamageInfosToApply")]
    public static class Patch_MeleeDamage
    {
        /// <summary>
        /// Replaces the melee verb's damage list with copies scaled by one plus the summed
        /// multiplier. Example: DamageBonus 0.1 with SerratedEdge 0.3 gives scale 1.4, so a
        /// 10-damage hit becomes 14. Ranged-only enchantments are ignored here.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(Verb_MeleeAttackDamage __instance, ref IEnumerable<DamageInfo> __result)
        {
            if (!RelicWeaponsSettings.enabled) return;
            CompRelicWeapon comp = __instance.EquipmentSource?.GetComp<CompRelicWeapon>();
            if (comp == null) return;

            Pawn attacker = __instance.CasterPawn;
            float multiplier = 0f;

            if (comp.Tier > 0) multiplier += comp.DamageBonus;

            EnchantmentDef ench = comp.Enchantment;
            if (ench != null && ench.weaponType != WeaponTypeFilter.Ranged)
            {
                switch (ench.specialEffect)
                {
                    case EnchantmentEffect.Sharpened: multiplier += 0.08f; break;
                    case EnchantmentEffect.SerratedEdge: multiplier += 0.30f; break;
                    case EnchantmentEffect.AbyssalEdge:
                        // Adds the attacker's total pain directly, so a pawn at 0.35 pain hits 35
                        // percent harder.
                        multiplier += attacker != null ? attacker.health.hediffSet.PainTotal : 0f;
                        break;
                    case EnchantmentEffect.Bloodlust:
                        HediffDef bloodlustDef = HediffDef.Named("RE_Bloodlust_Epic_Stack");
                        if (bloodlustDef != null)
                            multiplier += attacker?.health.hediffSet.GetFirstHediffOfDef(bloodlustDef)?.Severity ?? 0f;
                        break;
                    case EnchantmentEffect.WarTrance:
                        HediffDef trance = HediffDef.Named("RE_WarTrance_Active");
                        if (trance != null && attacker != null && attacker.health.hediffSet.HasHediff(trance))
                            multiplier += 0.2f;
                        break;
                    case EnchantmentEffect.TheReckoning:
                        // The Reckoning unlocks only once the comp has recorded 25 kills. The same
                        // threshold gates its accuracy, wound and burst effects below.
                        if (comp.ReckoningKills >= 25) multiplier += 0.25f;
                        break;
                }
            }

            // With nothing to add, the original enumerable is returned untouched and is not
            // enumerated here.
            if (multiplier == 0f) return;

            float scale = 1f + multiplier;
            List<DamageInfo> modified = new List<DamageInfo>();
            // DamageInfo is a struct, so each entry is copied, changed and collected into a new
            // list.
            foreach (DamageInfo d in __result)
            {
                DamageInfo dm = d;
                dm.SetAmount(d.Amount * scale);
                modified.Add(dm);
            }
            __result = modified;
        }
    }

    // ---- Accuracy ----
    [HarmonyPatch(typeof(ShotReport), "HitReportFor")]
    public static class Patch_Accuracy
    {
        /// <summary>
        /// These ShotReport fields are looked up once by name, and the postfix writes them through
        /// reflection.
        /// </summary>
        private static readonly FieldInfo _equipField = AccessTools.Field(typeof(ShotReport), "factorFromEquipment");
        private static readonly FieldInfo _distField = AccessTools.Field(typeof(ShotReport), "factorFromShooterAndDist");

        /// <summary>
        /// Raises the equipment accuracy factor of a pawn's shot report. Example: a factor of 0.8
        /// with a 0.15 bonus becomes 0.8 × 1.15 = 0.92. Perfect aim sets the shooter-and-distance
        /// factor to 1, which removes whatever that factor had reduced.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(Thing caster, ref ShotReport __result)
        {
            if (!RelicWeaponsSettings.enabled) return;
            Pawn pawn = caster as Pawn;
            if (pawn == null) return;
            ThingWithComps weapon = pawn.equipment?.Primary;
            if (weapon == null) return;
            CompRelicWeapon comp = weapon.GetComp<CompRelicWeapon>();
            if (comp == null) return;

            float accBonus = 0f;
            bool perfect = false;
            if (comp.Tier > 0) accBonus += comp.AccuracyBonus;

            EnchantmentDef ench = comp.Enchantment;
            if (ench != null && ench.weaponType != WeaponTypeFilter.Melee)
            {
                switch (ench.specialEffect)
                {
                    case EnchantmentEffect.TrueSight: accBonus += 0.10f; break;
                    case EnchantmentEffect.DeadReckoning: perfect = true; accBonus += 0.15f; break;
                    case EnchantmentEffect.TheReckoning:
                        if (comp.ReckoningKills >= 25) perfect = true;
                        break;
                }
            }

            if (accBonus != 0f || perfect)
            {
                // ShotReport is a struct. Boxing it once lets SetValue change that single boxed
                // copy, which is then unboxed back into __result; calling SetValue on __result
                // directly would box a fresh temporary each time and lose the change.
                object boxed = __result;
                if (accBonus != 0f)
                {
                    float eq = (float)_equipField.GetValue(boxed);
                    _equipField.SetValue(boxed, eq * (1f + accBonus));
                }
                if (perfect)
                {
                    _distField.SetValue(boxed, 1f);
                }
                __result = (ShotReport)boxed;
            }
        }
    }

    // ---- Cooldown ----
    [HarmonyPatch(typeof(VerbProperties), "AdjustedCooldownTicks", new Type[] { typeof(Verb), typeof(Pawn) })]
    public static class Patch_Cooldown
    {
        // Shortens attack cooldown by a summed fraction. Unlike the damage and accuracy patches,
        // this one does not consult the enchantment's weapon type filter. Example: 100 ticks with
        // CooldownReduction 0.1 and SwiftNock 0.12 gives (int)(100 × 0.78) = 78.
        [HarmonyPostfix]
        public static void Postfix(VerbProperties __instance, ref int __result, Verb ownerVerb)
        {
            if (!RelicWeaponsSettings.enabled) return;
            ThingWithComps weapon = ownerVerb?.EquipmentSource;
            if (weapon == null) return;
            CompRelicWeapon comp = weapon.TryGetComp<CompRelicWeapon>();
            if (comp == null) return;

            float reduction = 0f;
            if (comp.Tier > 0) reduction += comp.CooldownReduction;

            EnchantmentDef ench = comp.Enchantment;
            if (ench != null)
            {
                switch (ench.specialEffect)
                {
                    case EnchantmentEffect.SwiftNock: reduction += 0.12f; break;
                    case EnchantmentEffect.Conserving: reduction += 0.15f; break;
                    case EnchantmentEffect.WarTrance:
                        HediffDef trance = HediffDef.Named("RE_WarTrance_Active");
                        Pawn p = ownerVerb?.CasterPawn;
                        if (trance != null && p != null && p.health.hediffSet.HasHediff(trance))
                            reduction += 0.5f;
                        break;
                }
            }

            if (reduction != 0f)
            {
                __result = (int)(__result * (1f - reduction));
                // Keeps at least one tick, which also covers total reductions of 1 or more that
                // would give zero or a negative cooldown.
                if (__result < 1) __result = 1;
            }
        }
    }

    // ---- Track kills ----
    [HarmonyPatch(typeof(Pawn), "Kill")]
    public static class Patch_TrackKills
    {
        /// <summary>
        /// Credits a kill to the killer's current primary weapon. Only deaths whose instigator is a
        /// pawn count. Extra hits below are built with the weapon as instigator, so kills from them
        /// give no credit.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(Pawn __instance, DamageInfo? dinfo)
        {
            if (!RelicWeaponsSettings.enabled) return;
            // A death with no damage info has no attacker to credit.
            if (!dinfo.HasValue) return;
            Pawn attacker = dinfo.Value.Instigator as Pawn;
            if (attacker == null) return;
            ThingWithComps weapon = attacker.equipment?.Primary;
            if (weapon == null) return;
            CompRelicWeapon comp = weapon.GetComp<CompRelicWeapon>();
            if (comp == null) return;
            comp.RegisterKill(attacker);
        }
    }

    // ---- Hit Effects ----
    [HarmonyPatch(typeof(Thing), "PostApplyDamage")]
    public static class Patch_HitEffects
    {
        /// <summary>
        /// Per-weapon state keyed by thingIDNumber and held only in this static class: the hit
        /// count for shock coil and the last target struck for bloodlust. ClearWeaponCounters
        /// removes both entries when a weapon is destroyed.
        /// </summary>
        private static readonly Dictionary<int, int> shockCoilCounter = new Dictionary<int, int>();
        private static readonly Dictionary<int, int> bloodlustLastTarget = new Dictionary<int, int>();

        /// <summary>
        /// Runs after any thing takes damage and, for a pawn struck by a pawn whose primary weapon
        /// carries an enchantment, applies that enchantment's on-hit effect. Hits that dealt no
        /// damage trigger nothing.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(Thing __instance, DamageInfo dinfo, float totalDamageDealt)
        {
            if (!RelicWeaponsSettings.enabled) return;
            if (totalDamageDealt <= 0) return;
            Pawn target = __instance as Pawn;
            if (target == null) return;

            Pawn attacker = dinfo.Instigator as Pawn;
            if (attacker == null) return;
            ThingWithComps weapon = attacker.equipment?.Primary;
            if (weapon == null) return;
            CompRelicWeapon comp = weapon.GetComp<CompRelicWeapon>();
            // Only enchanted relics have on-hit effects; tier bonuses come from the other patches.
            if (comp?.Enchantment == null) return;

            EnchantmentDef ench = comp.Enchantment;
            // Melee or ranged is judged from the weapon def, not from how this hit landed, so a
            // melee blow with a ranged weapon counts as ranged.
            bool isMelee = weapon.def.IsMeleeWeapon;

            // weapon type filter
            if (ench.weaponType == WeaponTypeFilter.Melee && !isMelee) return;
            if (ench.weaponType == WeaponTypeFilter.Ranged && isMelee) return;

            switch (ench.specialEffect)
            {
                case EnchantmentEffect.EmberBite:
                    // A 20 percent chance of an extra 5 flame damage. The weapon is the instigator
                    // of that hit, so it does not pass the pawn check above and trigger effects
                    // again.
                    if (Rand.Value < 0.2f)
                        target.TakeDamage(new DamageInfo(DamageDefOf.Flame, 5f, 0f, -1f, weapon));
                    break;

                case EnchantmentEffect.ChillingTouch:
                    EnchantmentUtility.ApplyHediffSeverity(target, HediffDef.Named("Hypothermia"), 0.04f, 0.85f);
                    break;

                case EnchantmentEffect.Weighted:
                    EnchantmentUtility.ApplyHediffSeverity(target, HediffDef.Named("RE_Weighted_Stagger"), 1f, 1f);
                    break;

                case EnchantmentEffect.WoundingEdge:
                    AugmentWound(target, dinfo, 1.3f);
                    break;

                case EnchantmentEffect.SerratedEdge:
                    AugmentWound(target, dinfo, 2.0f);
                    break;

                case EnchantmentEffect.ShockCoil:
                    HandleShockCoil(attacker, target, weapon);
                    break;

                case EnchantmentEffect.Bloodlust:
                    HandleBloodlust(attacker, target, weapon);
                    break;

                case EnchantmentEffect.FesteringWound:
                    EnchantmentUtility.ApplyHediffSeverity(target, HediffDef.Named("RE_FesteringWound_Effect"), 1f, 1f);
                    break;

                case EnchantmentEffect.TheReckoning:
                    // only melee side here; ranged side handled elsewhere
                    if (isMelee && comp.ReckoningKills >= 25)
                        AugmentWound(target, dinfo, 1.5f);
                    break;

                case EnchantmentEffect.VenomCoat:
                    EnchantmentUtility.ApplyHediffSeverity(target, HediffDef.Named("ToxicBuildup"), 0.04f, 0.8f);
                    break;

                case EnchantmentEffect.Suppressing:
                    EnchantmentUtility.ApplyHediffSeverity(target, HediffDef.Named("RE_Suppressed_Debuff"), 1f, 1f);
                    break;

                case EnchantmentEffect.HypothermicRound:
                    EnchantmentUtility.ApplyHediffSeverity(target, HediffDef.Named("Hypothermia"), 0.08f, 0.9f);
                    break;

                case EnchantmentEffect.ScatterShot:
                    DealAreaDamage(attacker, target, weapon, 2f, DamageDefOf.Blunt, 8f, true);
                    break;

                case EnchantmentEffect.DisorientingRound:
                    EnchantmentUtility.ApplyHediffSeverity(target, HediffDef.Named("RE_Suppressed_Debuff"), 1f, 1f);
                    target.TakeDamage(new DamageInfo(DamageDefOf.Stun, 5f, 0f, -1f, weapon));
                    break;

                case EnchantmentEffect.FragmentingRound:
                    DealAreaDamage(attacker, target, weapon, 2f, DamageDefOf.Blunt, 12f, true);
                    break;

                // EMP burst of radius 5 and concussive blast of radius 3, both centred on the
                // target with the weapon as instigator. Unlike DealAreaDamage, these explosions do
                // not filter pawns by faction.
                case EnchantmentEffect.EMPCascade:
                    GenExplosion.DoExplosion(target.Position, target.Map, 5f, DamageDefOf.EMP, weapon, 30);
                    break;

                case EnchantmentEffect.ConcussiveShell:
                    GenExplosion.DoExplosion(target.Position, target.Map, 3f, DamageDefOf.Blunt, weapon, 20);
                    break;
            }
        }

        /// <summary>
        /// Multiplies the severity of every injury on the part just hit, older ones included,
        /// capped at the injury def's maxSeverity. Example: a severity 4 cut with multiplier 1.3
        /// becomes 5.2. A hit with no recorded part changes nothing.
        /// </summary>
        private static void AugmentWound(Pawn target, DamageInfo dinfo, float multiplier)
        {
            if (dinfo.HitPart == null) return;
            var injuries = target.health.hediffSet.hediffs.OfType<Hediff_Injury>().Where(h => h.Part == dinfo.HitPart).ToList();
            foreach (Hediff_Injury h in injuries)
            {
                h.Severity = Mathf.Min(h.Severity * multiplier, h.def.maxSeverity);
            }
        }

        /// <summary>
        /// Counts hits per weapon. On every fifth hit (counts 5, 10, 15 and so on) it deals 50 EMP
        /// damage to every spawned pawn within 2.5 cells of the target, whatever its faction, the
        /// target included. A missing key reads as 0, so the first hit stores 1.
        /// </summary>
        private static void HandleShockCoil(Pawn attacker, Pawn target, ThingWithComps weapon)
        {
            int wid = weapon.thingIDNumber;
            int count;
            shockCoilCounter.TryGetValue(wid, out count);
            count++;
            shockCoilCounter[wid] = count;
            if (count % 5 != 0) return;

            if (target.Map != null)
            {
                // The list is built before damage is applied, because damage can despawn pawns and
                // change the spawned list while it is being read.
                List<Pawn> nearby = target.Map.mapPawns.AllPawnsSpawned
                    .Where(p => p.Position.DistanceTo(target.Position) <= 2.5f)
                    .ToList();
                foreach (Pawn p in nearby)
                {
                    p.TakeDamage(new DamageInfo(DamageDefOf.EMP, 50f, 0f, -1f, weapon));
                }
            }
        }

        /// <summary>
        /// Builds the attacker's bloodlust stack while the weapon keeps hitting the same target.
        /// Severity goes 0.08, 0.16, 0.24, 0.32, 0.4 and then stays at 0.4, and hitting a different
        /// target resets it to 0.08. The last target is recorded before the def lookup, so the
        /// streak is tracked even when the stack def is missing.
        /// </summary>
        private static void HandleBloodlust(Pawn attacker, Pawn target, ThingWithComps weapon)
        {
            int wid = weapon.thingIDNumber;
            int lastTarget;
            bool sameTarget = bloodlustLastTarget.TryGetValue(wid, out lastTarget) && lastTarget == target.thingIDNumber;
            bloodlustLastTarget[wid] = target.thingIDNumber;

            HediffDef stackDef = HediffDef.Named("RE_Bloodlust_Epic_Stack");
            if (stackDef == null) return;
            Hediff stack = attacker.health.hediffSet.GetFirstHediffOfDef(stackDef);
            if (stack == null)
                stack = attacker.health.AddHediff(stackDef);

            stack.Severity = sameTarget
                ? Mathf.Min(stack.Severity + 0.08f, 0.4f)
                : 0.08f;
        }

        /// <summary>
        /// Deals flat damage with 0.3 armor penetration to every spawned, living pawn hostile to
        /// the attacker's faction within radius of the origin, optionally skipping the origin
        /// itself. Targets are listed first so that pawns dying mid-loop do not change the set
        /// being read.
        /// </summary>
        private static void DealAreaDamage(Pawn attacker, Pawn origin, ThingWithComps weapon, float radius, DamageDef damageDef, float amount, bool excludeOriginal)
        {
            if (origin.Map == null) return;
            var targets = origin.Map.mapPawns.AllPawnsSpawned
                .Where(p => !p.Dead && p.HostileTo(attacker.Faction) &&
                            p.Position.DistanceTo(origin.Position) <= radius &&
                            (!excludeOriginal || p != origin))
                .ToList();
            foreach (Pawn p in targets)
                p.TakeDamage(new DamageInfo(damageDef, amount, 0.3f, -1f, weapon));
        }

        /// <summary>
        /// Drops both counters for one weapon ID; removing a key that is absent does nothing.
        /// </summary>
        public static void ClearWeaponCounters(int weaponThingId)
        {
            shockCoilCounter.Remove(weaponThingId);
            bloodlustLastTarget.Remove(weaponThingId);
        }
    }

    // ---- Description ----
    [HarmonyPatch(typeof(Thing), "DescriptionFlavor", MethodType.Getter)]
    public static class Patch_WeaponDescription
    {
        /// <summary>
        /// Appends the relic description on a new line for relics above tier 0. Tier 0 weapons keep
        /// the plain text, and a null description adds nothing.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(Thing __instance, ref string __result)
        {
            if (!RelicWeaponsSettings.enabled) return;
            ThingWithComps thing = __instance as ThingWithComps;
            if (thing == null) return;
            CompRelicWeapon comp = thing.GetComp<CompRelicWeapon>();
            if (comp == null || comp.Tier == 0) return;
            string extra = comp.GetRelicDescription();
            if (extra != null) __result += "\n" + extra;
        }
    }

    // ---- Destroy cleanup ----
    [HarmonyPatch(typeof(Thing), "Destroy")]
    public static class Patch_WeaponDestroyed
    {
        /// <summary>
        /// Runs before destruction, while the comp and thing ID can still be read. For a bonded
        /// relic it searches spawned pawns on every map for the pawn whose ThingID matches, adds
        /// the destroyed-relic memory and removes the bonded-equipped memory. The search stops at
        /// the first living match, and bonded pawns not spawned on a map are not found.
        /// </summary>
        [HarmonyPrefix]
        public static void Prefix(Thing __instance)
        {
            if (!RelicWeaponsSettings.enabled) return;
            ThingWithComps thing = __instance as ThingWithComps;
            if (thing == null) return;
            CompRelicWeapon comp = thing.GetComp<CompRelicWeapon>();
            if (comp == null) return;

            Patch_HitEffects.ClearWeaponCounters(thing.thingIDNumber);

            if (comp.IsBonded && comp.BondedPawnThingID != null)
            {
                foreach (Map map in Find.Maps)
                {
                    Pawn bonded = map.mapPawns.AllPawnsSpawned.FirstOrDefault(p => p.ThingID == comp.BondedPawnThingID);
                    if (bonded != null && !bonded.Dead)
                    {
                        bonded.needs?.mood?.thoughts?.memories?.TryGainMemory(ThoughtDef.Named("RelicWeaponDestroyed"));
                        bonded.needs?.mood?.thoughts?.memories?.RemoveMemoriesOfDef(ThoughtDef.Named("RelicWeaponBondedEquipped"));
                        break;
                    }
                }
            }
        }
    }

    [HarmonyPatch(typeof(Thing), "Label", MethodType.Getter)]
    public static class Patch_WeaponLabel
    {
        /// <summary>
        /// Rewrites the label of any thing whose relic comp has a name. Example: tier label Rare,
        /// name Dawnbreaker and base label longsword give "[Rare] Dawnbreaker (longsword)". Unnamed
        /// relics keep the base label.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(Thing __instance, ref string __result)
        {
            if (!RelicWeaponsSettings.enabled) return;
            ThingWithComps thing = __instance as ThingWithComps;
            if (thing == null) return;
            CompRelicWeapon comp = thing.GetComp<CompRelicWeapon>();
            if (comp == null || comp.RelicName == null) return;
            __result = "[" + comp.TierLabel + "] " + comp.RelicName + " (" + __result + ")";
        }
    }

    // ---- Durable Temper ----
    [HarmonyPatch(typeof(Thing), "TakeDamage")]
    public static class Patch_DurableTemper
    {
        /// <summary>
        /// Cuts deterioration damage to a DurableTemper relic by a quarter before it is applied;
        /// dinfo is taken by ref so the reduced amount reaches TakeDamage. Example: 2 deterioration
        /// becomes 1.5.
        /// </summary>
        [HarmonyPrefix]
        public static void Prefix(Thing __instance, ref DamageInfo dinfo)
        {
            if (!RelicWeaponsSettings.enabled) return;
            if (dinfo.Def != DamageDefOf.Deterioration) return;
            ThingWithComps thing = __instance as ThingWithComps;
            if (thing == null) return;
            CompRelicWeapon comp = thing.GetComp<CompRelicWeapon>();
            if (comp?.Enchantment?.specialEffect == EnchantmentEffect.DurableTemper)
            {
                dinfo.SetAmount(dinfo.Amount * 0.75f);
            }
        }
    }

    // ---- Shield Breaker ----
    public static class Patch_ShieldBreaker
    {
        /// <summary>
        /// Finds the shield belt's absorb check by name at runtime and returns null when the belt
        /// type cannot be found, so a caller must handle a missing method.
        /// </summary>
        public static MethodBase GetTargetMethod()
        {
            Type beltType = AccessTools.TypeByName("RimWorld.Apparel_ShieldBelt");
            if (beltType == null) return null;
            return AccessTools.Method(beltType, "CheckPreAbsorbDamage");
        }

        /// <summary>
        /// When the attacker's primary weapon has ShieldBreaker, it skips the original absorb check
        /// and reports false, so the belt does not absorb the damage. In every other case it
        /// returns true and the belt runs normally.
        /// </summary>
        [HarmonyPrefix]
        public static bool Prefix(ref bool __result, DamageInfo dinfo)
        {
            if (!RelicWeaponsSettings.enabled) return true;
            Pawn attacker = dinfo.Instigator as Pawn;
            if (attacker == null) return true;
            ThingWithComps weapon = attacker.equipment?.Primary;
            if (weapon == null) return true;
            CompRelicWeapon comp = weapon.GetComp<CompRelicWeapon>();
            if (comp?.Enchantment?.specialEffect != EnchantmentEffect.ShieldBreaker) return true;

            __result = false;
            return false;
        }
    }

    // ---- Burst Fire ----
    [HarmonyPatch(typeof(Thing), "PostApplyDamage")]
    public static class Patch_BurstFire
    {
        /// <summary>
        /// Set while the bonus hit is applied, so that hit's own PostApplyDamage call cannot add a
        /// further bonus. The finally block clears it even if TakeDamage throws; a flag left stuck
        /// would block burst fire from then on.
        /// </summary>
        private static bool _reentering = false;

        [HarmonyPostfix]
        public static void Postfix(Thing __instance, DamageInfo dinfo, float totalDamageDealt)
        {
            if (!RelicWeaponsSettings.enabled) return;
            if (_reentering) return;
            if (totalDamageDealt <= 0) return;
            Pawn target = __instance as Pawn;
            if (target == null) return;
            Pawn attacker = dinfo.Instigator as Pawn;
            if (attacker == null) return;
            ThingWithComps weapon = attacker.equipment?.Primary;
            if (weapon == null || weapon.def.IsMeleeWeapon) return;
            CompRelicWeapon comp = weapon.GetComp<CompRelicWeapon>();
            if (comp?.Enchantment == null) return;
            if (comp.Enchantment.specialEffect != EnchantmentEffect.BurstFire &&
                !(comp.Enchantment.specialEffect == EnchantmentEffect.TheReckoning && comp.ReckoningKills >= 25)) return;

            _reentering = true;
            try
            {
                target.TakeDamage(new DamageInfo(dinfo.Def ?? DamageDefOf.Blunt, totalDamageDealt * 0.5f, dinfo.ArmorPenetrationInt, -1f, weapon));
            }
            finally
            {
                _reentering = false;
            }
        }
    }

    // ---- Pickup & Wield ----
    [HarmonyPatch(typeof(Pawn_EquipmentTracker), "AddEquipment")]
    public static class Patch_AddEquipment
    {
        /// <summary>
        /// Runs after a pawn takes up equipment. It records the new wielder on the comp and applies
        /// the weapon's enchantment to the pawn, and it adds the bonded-equipped memory only when
        /// the wielder is the pawn the relic is bonded to.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(Pawn_EquipmentTracker __instance, ThingWithComps newEq)
        {
            if (!RelicWeaponsSettings.enabled) return;
            CompRelicWeapon comp = newEq?.GetComp<CompRelicWeapon>();
            if (comp == null) return;
            Pawn pawn = __instance.pawn;
            comp.UpdateWielder(pawn);
            EnchantmentUtility.ApplyEnchantment(pawn, comp.Enchantment);

            if (comp.IsBonded && comp.BondedPawnThingID == pawn.ThingID)
            {
                pawn.needs?.mood?.thoughts?.memories?.TryGainMemory(ThoughtDef.Named("RelicWeaponBondedEquipped"));
            }
        }
    }
}
