/*
 * Tracks a weapon's kills and turns them into relic status. Kill counts select one of five tiers
 * from the settings thresholds, and each tier's trait def supplies the bonus figures. The first
 * tier grants a generated name and a random common enchantment. RegisterKill handles each kill,
 * feeding on-kill effects, Reckoning counting and bonding, while UpdateWielder and AddEpitaph
 * close a wielder's tally into the history list. CompTick runs periodic enchantment effects for
 * the live wielder, which only UpdateWielder sets and which is not saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Verse;
using RimWorld;

namespace RelicWeapons
{
    public class CompProperties_RelicWeapon : CompProperties
    {
        /// <summary>
        /// A def that uses these properties gets a CompRelicWeapon attached.
        /// </summary>
        public CompProperties_RelicWeapon()
        {
            compClass = typeof(CompRelicWeapon);
        }
    }

    public class CompRelicWeapon : ThingComp
    {
        /// <summary>
        /// Lifetime kills across all wielders; Tier is derived from this alone.
        /// </summary>
        private int killCount;
        /// <summary>
        /// Closed-out tallies, one per wielder who scored kills; a wielder without kills leaves no
        /// record.
        /// </summary>
        private List<WielderRecord> wielderHistory = new List<WielderRecord>();
        private string relicName;

        // Current wielder tracking
        private string currentWielderName;
        /// <summary>
        /// Kills since the current wielder took over; bonding compares this, not killCount, to its
        /// threshold.
        /// </summary>
        private int currentWielderKills;

        // Bonding state
        private bool isBonded;
        /// <summary>
        /// The bonded pawn is kept as its ThingID string, so it saves as a plain value.
        /// </summary>
        private string bondedPawnThingID;

        // Enchantment state
        private string enchantmentDefName;

        // Reckoning state
        private int reckoningKills;
        /// <summary>
        /// Game tick at which dormancy ends; 0 means dormancy was never set.
        /// </summary>
        private int reckoningDormantUntilTick;

        /// <summary>
        /// PostExposeData does not write this field, so after loading it stays null until
        /// UpdateWielder runs, and CompTick does nothing until then.
        /// </summary>
        [NonSerialized]
        private Pawn _currentWielderPawn;

        public int KillCount => killCount;
        public string RelicName => relicName;
        public bool IsBonded => isBonded;
        public string BondedPawnThingID => bondedPawnThingID;
        public Pawn CurrentWielderPawn => _currentWielderPawn;

        public int ReckoningKills => reckoningKills;
        /// <summary>
        /// Dormant only while a positive deadline lies ahead; a deadline set at tick 1,000,000
        /// keeps it dormant until tick 2,800,000.
        /// </summary>
        public bool IsReckoningDormant => reckoningDormantUntilTick > 0 && Find.TickManager.TicksGame < reckoningDormantUntilTick;

        /// <summary>
        /// The def is looked up by name on each access, and an unknown name yields null without
        /// error. A dormant Reckoning also reads as null, which turns off its tick effects and kill
        /// counting.
        /// </summary>
        public EnchantmentDef Enchantment
        {
            get
            {
                if (enchantmentDefName == null) return null;
                EnchantmentDef def = DefDatabase<EnchantmentDef>.GetNamedSilentFail(enchantmentDefName);
                if (def?.specialEffect == EnchantmentEffect.TheReckoning && IsReckoningDormant)
                    return null;
                return def;
            }
        }

        /// <summary>
        /// Passing null clears the enchantment. The Reckoning kill count survives only when the new
        /// enchantment is Reckoning; any other value, null included, resets it to 0.
        /// </summary>
        public void SetEnchantment(EnchantmentDef def)
        {
            enchantmentDefName = def?.defName;
            if (def?.specialEffect != EnchantmentEffect.TheReckoning)
                reckoningKills = 0;
        }

        public void AddReckoningKill()
        {
            reckoningKills++;
            // Exact equality makes each announcement fire once as the count climbs, and again only
            // after a reset.
            if (reckoningKills == 25)
            {
                // Only the message text differs between melee and ranged; no effect is applied
                // here.
                string msg = parent?.def?.IsMeleeWeapon == true ? "+25% damage and enhanced wounds" : "full range accuracy and +1 burst count";
                Messages.Message($"The Reckoning awakens in {RelicName ?? parent.LabelCap}. ({msg})", parent, MessageTypeDefOf.PositiveEvent, true);
            }
            else if (reckoningKills == 100)
            {
                Messages.Message($"The Reckoning is unleashed. {RelicName ?? parent.LabelCap} now radiates dread.", parent, MessageTypeDefOf.PositiveEvent, true);
            }
        }

        public void SetReckoningDormant()
        {
            // Each call restarts the deadline at the current tick plus 1,800,000 instead of
            // extending it.
            reckoningDormantUntilTick = Find.TickManager.TicksGame + 1800000;
            Messages.Message("The Reckoning falls dormant — its bonded wielder is dead.", parent, MessageTypeDefOf.NeutralEvent, true);
        }

        public override void CompTick()
        {
            base.CompTick();
            // A missing wielder counts as dead, so all tick work is skipped.
            if (_currentWielderPawn?.Dead ?? true) return;

            int ticks = Find.TickManager.TicksGame;
            // War Trance is checked every 30 ticks. The Reckoning aura is checked every 200 ticks
            // and only from 100 Reckoning kills.
            if (ticks % 30 == 0)
            {
                if (Enchantment?.specialEffect == EnchantmentEffect.WarTrance)
                    HandleWarTrance(_currentWielderPawn);
            }
            if (ticks % 200 == 0)
            {
                if (Enchantment?.specialEffect == EnchantmentEffect.TheReckoning && reckoningKills >= 100)
                    HandleReckoningAura(_currentWielderPawn);
            }
        }

        /// <summary>
        /// Adds the trance at severity 1 when summary health is below 30% and removes it otherwise,
        /// with no margin: 0.29 adds it and 0.31 removes it. Checking hasHediff first keeps it from
        /// stacking.
        /// </summary>
        private void HandleWarTrance(Pawn pawn)
        {
            HediffDef warTrance = HediffDef.Named("RE_WarTrance_Active");
            if (warTrance == null) return;

            bool lowHealth = pawn.health.summaryHealth.SummaryHealthPercent < 0.3f;
            bool hasHediff = pawn.health.hediffSet.HasHediff(warTrance);

            if (lowHealth && !hasHediff)
            {
                Hediff hediff = pawn.health.AddHediff(warTrance);
                hediff.Severity = 1f;
            }
            else if (!lowHealth && hasHediff)
            {
                Hediff existing = pawn.health.hediffSet.GetFirstHediffOfDef(warTrance);
                if (existing != null) pawn.health.RemoveHediff(existing);
            }
        }

        /// <summary>
        /// Gives dread at severity 1 to each living pawn hostile to the wielder's faction within 5
        /// cells of the wielder. Pawns that already have it are skipped, so existing dread is not
        /// refreshed.
        /// </summary>
        private void HandleReckoningAura(Pawn pawn)
        {
            if (pawn.Map == null) return;

            HediffDef dreadDef = HediffDef.Named("RE_ReckoningDread_Effect");
            if (dreadDef == null) return;

            foreach (Pawn target in pawn.Map.mapPawns.AllPawnsSpawned)
            {
                if (target.Dead) continue;
                if (!target.HostileTo(pawn.Faction)) continue;
                if (target.Position.DistanceTo(pawn.Position) > 5f) continue;

                if (!target.health.hediffSet.HasHediff(dreadDef))
                {
                    Hediff hediff = target.health.AddHediff(dreadDef);
                    hediff.Severity = 1f;
                }
            }
        }

        /// <summary>
        /// Scans thresholds from highest to lowest and returns the first met index plus one. With
        /// thresholds 10, 25, 50, 100 and 250, 60 kills gives tier 3 and 9 kills gives 0.
        /// </summary>
        public int Tier
        {
            get
            {
                int[] t = GetThresholds();
                for (int i = t.Length - 1; i >= 0; i--)
                    if (killCount >= t[i]) return i + 1;
                return 0;
            }
        }

        /// <summary>
        /// Indexes TierLabels by Tier minus one, so that array and TierTraitNames must keep five
        /// entries to match the five thresholds.
        /// </summary>
        public string TierLabel => Tier > 0 ? TierLabels[Tier - 1] : null;

        /// <summary>
        /// Null at tier 0 or when the trait def for that tier isn't found; every bonus below then
        /// reads 0.
        /// </summary>
        private WeaponTraitDef GetTierDef()
        {
            int t = Tier;
            if (t == 0) return null;
            return DefDatabase<WeaponTraitDef>.GetNamedSilentFail(TierTraitNames[t - 1]);
        }

        /// <summary>
        /// The offset is used as is, and a missing stat gives 0.
        /// </summary>
        public float DamageBonus
        {
            get
            {
                WeaponTraitDef trait = GetTierDef();
                if (trait?.statOffsets == null) return 0f;
                StatModifier mod = trait.statOffsets.FirstOrDefault(m => m.stat?.defName == "RangedWeapon_DamageMultiplier");
                return mod?.value ?? 0f;
            }
        }

        /// <summary>
        /// Converts a factor to a bonus: 1.15 becomes 0.15, shown as +15%. A missing stat falls
        /// back to factor 1, so the bonus is 0.
        /// </summary>
        public float AccuracyBonus
        {
            get
            {
                WeaponTraitDef trait = GetTierDef();
                if (trait?.statFactors == null) return 0f;
                StatModifier mod = trait.statFactors.FirstOrDefault(m => m.stat?.defName == "AccuracyTouch");
                return (mod?.value ?? 1f) - 1f;
            }
        }

        /// <summary>
        /// A factor of 0.9 gives 0.1, shown as -10% cooldown.
        /// </summary>
        public float CooldownReduction
        {
            get
            {
                WeaponTraitDef trait = GetTierDef();
                if (trait?.statFactors == null) return 0f;
                StatModifier mod = trait.statFactors.FirstOrDefault(m => m.stat?.defName == "RangedWeapon_Cooldown");
                float factor = mod?.value ?? 1f;
                return 1f - factor;
            }
        }

        /// <summary>
        /// Built fresh from settings on each call, so changed thresholds retier existing weapons at
        /// once.
        /// </summary>
        private int[] GetThresholds()
        {
            return new int[]
            {
                RelicWeaponsSettings.tierThreshold1,
                RelicWeaponsSettings.tierThreshold2,
                RelicWeaponsSettings.tierThreshold3,
                RelicWeaponsSettings.tierThreshold4,
                RelicWeaponsSettings.tierThreshold5
            };
        }

        /// <summary>
        /// oldTier is taken before the increment, so the step from tier 0 is seen on exactly one
        /// kill. Name and enchantment are granted only on that kill and only if they are not set
        /// yet. When settings are disabled, nothing is counted.
        /// </summary>
        public void RegisterKill(Pawn killer)
        {
            if (!RelicWeaponsSettings.enabled) return;

            int oldTier = Tier;
            killCount++;
            currentWielderKills++;

            if (oldTier == 0 && Tier >= 1 && relicName == null)
            {
                GenerateRelicName();
            }

            // Roll enchantment when weapon reaches Blooded
            if (oldTier == 0 && Tier >= 1 && enchantmentDefName == null)
            {
                bool isMelee = parent?.def?.IsMeleeWeapon == true;
                EnchantmentDef def = EnchantmentUtility.GetRandomEnchantment(EnchantmentRarity.Common, isMelee);
                SetEnchantment(def);
                // Without a known killer, the enchantment is still stored but is neither applied
                // nor announced.
                if (def != null && killer != null)
                {
                    EnchantmentUtility.ApplyEnchantment(killer, def);
                    Messages.Message($"{RelicName ?? parent.LabelCap} awakens with the {def.LabelCap} enchantment!", parent, MessageTypeDefOf.PositiveEvent, true);
                }
            }

            if (Tier > oldTier)
            {
                Messages.Message($"{RelicName ?? parent.LabelCap} has reached {TierLabel} status! ({killCount} kills)", parent, MessageTypeDefOf.PositiveEvent, true);
            }

            // Trigger kill-based enchantment effects
            EnchantmentUtility.TriggerOnKillEffects(killer, this);

            // Reckoning kill tracking
            if (Enchantment?.specialEffect == EnchantmentEffect.TheReckoning)
                AddReckoningKill();

            // Bonding needs tier 1, the setting on, a known killer and enough kills by the current
            // wielder alone; this method never unsets it.
            if (!isBonded && RelicWeaponsSettings.bondingEnabled && Tier >= 1 && currentWielderKills >= RelicWeaponsSettings.bondingKillThreshold && killer != null)
            {
                isBonded = true;
                bondedPawnThingID = killer.ThingID;
                Messages.Message($"{killer.LabelShortCap} has bonded with {RelicName}.", killer, MessageTypeDefOf.PositiveEvent, true);
            }
        }

        /// <summary>
        /// Closes the previous wielder's tally into history with their highest skill, then resets
        /// the count for the new wielder. Passing null leaves no current wielder.
        /// </summary>
        public void UpdateWielder(Pawn newWielder)
        {
            if (currentWielderName != null && currentWielderKills > 0)
            {
                WielderRecord record = new WielderRecord(currentWielderName) { kills = currentWielderKills };

                if (_currentWielderPawn?.skills?.skills != null)
                {
                    SkillRecord topSkill = null;
                    foreach (SkillRecord s in _currentWielderPawn.skills.skills)
                    {
                        // Strict greater-than keeps the first skill found when levels tie.
                        if (topSkill == null || s.Level > topSkill.Level)
                            topSkill = s;
                    }
                    if (topSkill != null)
                    {
                        record.topSkillDefName = topSkill.def.defName;
                        record.topSkillLevel = topSkill.Level;
                    }
                }

                wielderHistory.Add(record);
            }

            _currentWielderPawn = newWielder;
            if (newWielder != null)
            {
                currentWielderName = newWielder.LabelShortCap;
                currentWielderKills = 0;

                // Records without skill data, such as those from AddEpitaph, are skipped. A record
                // added just above counts, so the new wielder echoes the one just replaced.
                WielderRecord lastWielder = wielderHistory.LastOrDefault(r => r.topSkillLevel > 0);
                if (lastWielder != null)
                    ApplyLegacyEcho(newWielder, lastWielder);
            }
            else
            {
                currentWielderName = null;
                currentWielderKills = 0;
            }
        }

        /// <summary>
        /// Removes any existing echo first so only one remains. Severity is level divided by 20,
        /// clamped to 0.01 to 1, so level 12 gives 0.6 and any level of 20 or more gives 1.
        /// </summary>
        private void ApplyLegacyEcho(Pawn pawn, WielderRecord lastWielder)
        {
            HediffDef legacyEcho = HediffDef.Named("RE_LegacyEcho");
            if (legacyEcho == null) return;

            Hediff existing = pawn.health.hediffSet.GetFirstHediffOfDef(legacyEcho);
            if (existing != null) pawn.health.RemoveHediff(existing);

            float severity = UnityEngine.Mathf.Clamp(lastWielder.topSkillLevel / 20f, 0.01f, 1.0f);
            Hediff hediff = pawn.health.AddHediff(legacyEcho);
            hediff.Severity = severity;

            Messages.Message($"{pawn.LabelShortCap} carries the echo of {lastWielder.pawnName}'s {lastWielder.topSkillDefName} mastery.", pawn, MessageTypeDefOf.PositiveEvent, true);
        }

        /// <summary>
        /// A current wielder with kills is closed into history with this epitaph. Otherwise the
        /// epitaph goes onto the last record only if it has none, so the first one stays. With
        /// empty history and no kills, nothing is stored.
        /// </summary>
        public void AddEpitaph(string epitaphText)
        {
            if (currentWielderName != null && currentWielderKills > 0)
            {
                wielderHistory.Add(new WielderRecord(currentWielderName)
                {
                    kills = currentWielderKills,
                    epitaph = epitaphText
                });
                // Clearing the name here stops a later UpdateWielder from recording the same
                // wielder twice; _currentWielderPawn itself stays set.
                currentWielderName = null;
                currentWielderKills = 0;
            }
            else if (wielderHistory.Count > 0)
            {
                WielderRecord last = wielderHistory.Last();
                if (last.epitaph == null) last.epitaph = epitaphText;
            }
        }

        public string GetRelicDescription()
        {
            // A dormant Reckoning at tier 0 also returns null, since Enchantment hides it.
            if (Tier == 0 && Enchantment == null) return null;

            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine();

            if (Tier > 0)
            {
                sb.AppendLine("--- Relic Weapon: " + TierLabel + " ---");
                sb.AppendLine($"Kills: {killCount}");
                sb.AppendLine($"Damage: +{DamageBonus*100:F0}% | Accuracy: +{AccuracyBonus*100:F0}% | Cooldown: -{CooldownReduction*100:F0}%");
            }

            // Reads the def by name rather than through Enchantment, so a dormant Reckoning is
            // still listed with a DORMANT mark.
            EnchantmentDef def = enchantmentDefName != null ? DefDatabase<EnchantmentDef>.GetNamedSilentFail(enchantmentDefName) : null;
            if (def != null)
            {
                if (def.specialEffect == EnchantmentEffect.TheReckoning && IsReckoningDormant)
                    sb.AppendLine($"Enchantment: [{def.rarity}] {def.LabelCap} (DORMANT)");
                else
                    sb.AppendLine($"Enchantment: [{def.rarity}] {def.LabelCap}");

                if (def.specialEffect == EnchantmentEffect.TheReckoning)
                    sb.AppendLine($"  Reckoning kills: {reckoningKills}/25/100");
            }

            // The current wielder appears after the history once they have kills, without a skill,
            // which is only recorded at closeout.
            if (wielderHistory.Count > 0 || (currentWielderName != null && currentWielderKills > 0))
            {
                sb.AppendLine();
                sb.AppendLine("Wielded by:");
                foreach (WielderRecord r in wielderHistory)
                {
                    string entry = $"  - {r.pawnName} ({r.kills} kills)";
                    if (r.topSkillLevel > 0)
                        entry += $" [{r.topSkillDefName} {r.topSkillLevel}]";
                    if (r.epitaph != null)
                        entry += $" — {r.epitaph}";
                    sb.AppendLine(entry);
                }
                if (currentWielderName != null && currentWielderKills > 0)
                {
                    sb.AppendLine($"  - {currentWielderName} ({currentWielderKills} kills)");
                }
            }

            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Fifteen prefixes and fifteen suffixes give 225 possible names, and nothing prevents two
        /// weapons sharing one.
        /// </summary>
        private static readonly string[] Prefixes = new string[]
        {
            "Sorrow's", "Death's", "Iron", "Blood", "Shadow", "Whisper of",
            "The Culling", "Ashen", "Dread", "Silent", "Crimson",
            "Bone", "Night's", "Storm", "Hollow"
        };

        private static readonly string[] Suffixes = new string[]
        {
            "Edge", "Blade", "Fang", "Wrath", "Kiss", "Maw", "Thorn", "Reaper",
            "Claw", "Fury", "Bane", "Tongue", "Song", "Oath", "Ruin"
        };

        private static readonly string[] TierLabels = new string[]
        {
            "Blooded", "Proven", "Veteran", "Legendary", "Mythic"
        };

        private static readonly string[] TierTraitNames = new string[]
        {
            "RW_Blooded", "RW_Proven", "RW_Veteran", "RW_Legendary", "RW_Mythic"
        };

        private void GenerateRelicName()
        {
            // Verse's integer Rand.Range excludes its maximum, so any index can be picked.
            string prefix = Prefixes[Rand.Range(0, Prefixes.Length)];
            string suffix = Suffixes[Rand.Range(0, Suffixes.Length)];
            relicName = prefix + " " + suffix;
        }

        /// <summary>
        /// Tiers outside 1 to 5 are ignored. killCount is set to that tier's exact threshold, and a
        /// missing name or enchantment is filled in, without messages, applying the enchantment or
        /// bonding.
        /// </summary>
        public void Debug_SetTier(int tier)
        {
            if (tier < 1 || tier > 5) return;
            int[] thresholds = GetThresholds();
            killCount = thresholds[tier - 1];
            if (relicName == null) GenerateRelicName();
            if (enchantmentDefName == null)
            {
                bool isMelee = parent?.def?.IsMeleeWeapon == true;
                SetEnchantment(EnchantmentUtility.GetRandomEnchantment(EnchantmentRarity.Common, isMelee));
            }
        }

        /// <summary>
        /// Each key must stay as written to load existing saves, and a missing key loads its
        /// default.
        /// </summary>
        public override void PostExposeData()
        {
            base.PostExposeData();
            Scribe_Values.Look(ref killCount, "killCount", 0);
            Scribe_Values.Look(ref relicName, "relicName");
            Scribe_Collections.Look(ref wielderHistory, "wielderHistory", LookMode.Deep);
            Scribe_Values.Look(ref currentWielderName, "currentWielderName");
            Scribe_Values.Look(ref currentWielderKills, "currentWielderKills", 0);
            Scribe_Values.Look(ref isBonded, "isBonded", false);
            Scribe_Values.Look(ref bondedPawnThingID, "bondedPawnThingID");
            Scribe_Values.Look(ref enchantmentDefName, "enchantmentDefName");
            Scribe_Values.Look(ref reckoningKills, "reckoningKills", 0);
            Scribe_Values.Look(ref reckoningDormantUntilTick, "reckoningDormantUntilTick", 0);

            // A save without the list leaves it null, so an empty list is put back before any use.
            if (wielderHistory == null)
                wielderHistory = new List<WielderRecord>();
        }
    }
}
