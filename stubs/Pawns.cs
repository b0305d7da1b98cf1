// Stand-in for the game's pawns, their health, gear, minds and factions, and pawn generation:
// plain working versions of only what the mod calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;
using Verse.AI;

namespace Verse
{
    public class BodyPartRecord
    {
        public string label;
        public float maxHitPoints;
        public bool vital;
        public BodyPartRecord(string label, float maxHitPoints, bool vital) { this.label = label; this.maxHitPoints = maxHitPoints; this.vital = vital; }
    }

    public class Hediff
    {
        public HediffDef def;
        public Pawn pawn;
        public BodyPartRecord Part;
        private float severity;

        /// <summary>
        /// Severity is only capped at def.maxSeverity here, with no lower bound, whereas RimWorld
        /// clamps it between minSeverity and maxSeverity.
        /// </summary>
        public virtual float Severity { get => severity; set => severity = Math.Min(value, def.maxSeverity); }
        public string LabelCap => def.LabelCap;
        public HediffStage CurStage => def.stages?.LastOrDefault(s => s.minSeverity <= severity);
        public virtual float PainOffset => (CurStage?.painOffset ?? 0f) + (def.injuryProps?.painPerSeverity ?? 0f) * severity;
    }

    public class Hediff_Injury : Hediff { }

    public class HediffSet
    {
        public List<Hediff> hediffs = new List<Hediff>();
        public bool HasHediff(HediffDef def) => hediffs.Any(h => h.def == def);
        public Hediff GetFirstHediffOfDef(HediffDef def) => hediffs.FirstOrDefault(h => h.def == def);
        public float PainTotal => Math.Min(1f, hediffs.Sum(h => h.PainOffset));
    }

    public class SummaryHealthHandler
    {
        private readonly Pawn_HealthTracker health;
        public SummaryHealthHandler(Pawn_HealthTracker health) { this.health = health; }
        /// <summary>The share of body hit points not lost to injuries.</summary>
        public float SummaryHealthPercent =>
            Math.Max(0f, 1f - health.parts.Sum(p => Math.Min(p.maxHitPoints, health.InjuryOn(p))) / health.parts.Sum(p => p.maxHitPoints));
    }

    public class Pawn_HealthTracker
    {
        private readonly Pawn pawn;
        public HediffSet hediffSet = new HediffSet();
        public SummaryHealthHandler summaryHealth;
        public List<BodyPartRecord> parts = new List<BodyPartRecord>
        {
            new BodyPartRecord("torso", 40f, true), new BodyPartRecord("head", 25f, true),
            new BodyPartRecord("left arm", 30f, false), new BodyPartRecord("right arm", 30f, false),
            new BodyPartRecord("left leg", 30f, false), new BodyPartRecord("right leg", 30f, false)
        };
        public bool Dead;

        public Pawn_HealthTracker(Pawn pawn) { this.pawn = pawn; summaryHealth = new SummaryHealthHandler(this); }

        public float InjuryOn(BodyPartRecord part) => hediffSet.hediffs.OfType<Hediff_Injury>().Where(h => h.Part == part).Sum(h => h.Severity);

        /// <summary>
        /// Each call adds a new hediff, even when one of the same def already sits on the same
        /// part; RimWorld's health tracker merges some hediffs into existing ones instead.
        /// </summary>
        public Hediff AddHediff(HediffDef def, BodyPartRecord part = null)
        {
            Hediff hediff = (Hediff)Activator.CreateInstance(def.hediffClass);
            hediff.def = def;
            hediff.pawn = pawn;
            hediff.Part = part;
            hediff.Severity = def.initialSeverity;
            hediffSet.hediffs.Add(hediff);
            return hediff;
        }

        public void RemoveHediff(Hediff hediff) => hediffSet.hediffs.Remove(hediff);
    }

    public class Pawn_EquipmentTracker
    {
        public Pawn pawn;
        private ThingWithComps primary;
        private Verb primaryVerb;

        public Pawn_EquipmentTracker(Pawn pawn) { this.pawn = pawn; }
        public ThingWithComps Primary => primary;

        /// <summary>The weapon's first verb, or null when nothing is held.</summary>
        public Verb PrimaryVerb
        {
            get
            {
                if (primary == null || primary.def.verbs == null) return null;
                if (primaryVerb == null || primaryVerb.EquipmentSource != primary)
                {
                    VerbProperties props = primary.def.verbs[0];
                    primaryVerb = (Verb)Activator.CreateInstance(props.verbClass);
                    primaryVerb.verbProps = props;
                    primaryVerb.caster = pawn;
                    primaryVerb.EquipmentSource = primary;
                }
                return primaryVerb;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddEquipment(ThingWithComps newEq)
        {
            if (primary != null) { Log.Error($"{pawn} already has {primary} equipped"); return; }
            primary = newEq;
        }

        public void Remove(ThingWithComps eq)
        {
            if (primary == eq) primary = null;
        }

        /// <summary>Drops the held weapon on the map, or removes it when the pawn is not spawned.</summary>
        public void MakeRoomFor(ThingWithComps eq)
        {
            if (primary == null) return;
            if (pawn.Spawned) TryDropEquipment(primary, out _, pawn.Position);
            else Remove(primary);
        }

        /// <summary>
        /// forbid is ignored and the weapon is placed exactly on pos; RimWorld drops it on a free
        /// cell near pos and marks it forbidden when forbid is true.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryDropEquipment(ThingWithComps eq, out ThingWithComps resultingEq, IntVec3 pos, bool forbid = true)
        {
            resultingEq = null;
            if (eq == null || eq != primary || !pawn.Spawned) return false;
            primary = null;
            GenSpawn.Spawn(eq, pos, pawn.Map);
            resultingEq = eq;
            return true;
        }
    }

    public class Pawn_InventoryTracker
    {
        public ThingOwner innerContainer = new ThingOwner();
    }

    public class Pawn_ApparelTracker
    {
        private readonly Pawn pawn;
        public List<Apparel> WornApparel = new List<Apparel>();
        public Pawn_ApparelTracker(Pawn pawn) { this.pawn = pawn; }
        /// <summary>
        /// Apparel is added with no check for worn items it conflicts with; RimWorld takes
        /// conflicting apparel off first.
        /// </summary>
        public void Wear(Apparel a) { a.Wearer = pawn; WornApparel.Add(a); }
    }

    public class Pawn_StanceTracker
    {
        public int cooldownTicksLeft;
        public int stunTicksLeft;
    }

    public class Pawn_PsychicEntropyTracker
    {
        public float CurrentPsyfocus;
        public void OffsetPsyfocusDirectly(float offset) => CurrentPsyfocus = Math.Max(0f, Math.Min(1f, CurrentPsyfocus + offset));
    }

    public class Pawn : ThingWithComps
    {
        public PawnKindDef kindDef;
        public string name;
        public Faction factionInt;
        public Pawn_HealthTracker health;
        public Pawn_EquipmentTracker equipment;
        public Pawn_InventoryTracker inventory = new Pawn_InventoryTracker();
        public Pawn_ApparelTracker apparel;
        public Pawn_StanceTracker stances = new Pawn_StanceTracker();
        public Pawn_StoryTracker story;
        public Pawn_SkillTracker skills;
        public Pawn_NeedsTracker needs;
        public Pawn_MindState mindState;
        public Pawn_PsychicEntropyTracker psychicEntropy = new Pawn_PsychicEntropyTracker();

        public Pawn()
        {
            health = new Pawn_HealthTracker(this);
            equipment = new Pawn_EquipmentTracker(this);
            apparel = new Pawn_ApparelTracker(this);
            mindState = new Pawn_MindState(this);
        }

        public override Faction Faction => factionInt;
        public bool Dead => health.Dead;
        public RaceProperties RaceProps => def.race;
        public bool InMentalState => mindState.mentalStateHandler.InMentalState;
        public override string LabelNoCount => name ?? kindDef?.label ?? def.label;

        /// <summary>Shields first, then a wound on the hit part, or a stun for damage without a hediff.</summary>
        protected override float ApplyDamage(ref DamageInfo dinfo)
        {
            // Armor is not applied here and ArmorPenetrationInt is never read; RimWorld reduces
            // damage to a pawn by its worn armor.
            if (Dead) return 0f;
            foreach (Apparel a in apparel.WornApparel.ToList())
                if (a.CheckPreAbsorbDamage(dinfo)) return 0f;
            if (dinfo.Def.hediff == null)
            {
                stances.stunTicksLeft += (int)(dinfo.Amount * 30f);
                return 0f;
            }
            if (dinfo.HitPart == null) dinfo.SetHitPart(health.parts[Rand.Range(0, health.parts.Count)]);
            Hediff injury = health.AddHediff(dinfo.Def.hediff, dinfo.HitPart);
            injury.Severity = dinfo.Amount;
            if (dinfo.HitPart.vital && health.InjuryOn(dinfo.HitPart) >= dinfo.HitPart.maxHitPoints)
                Kill(dinfo);
            return dinfo.Amount;
        }

        /// <summary>The pawn dies and leaves the map; its gear stays with it, as on a corpse.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Kill(DamageInfo? dinfo, Hediff exactCulprit = null)
        {
            if (Dead) return;
            health.Dead = true;
            mindState.mentalStateHandler.CurStateDef = null;
            // No corpse is made; RimWorld places a corpse holding the dead pawn on its cell.
            if (Spawned) DeSpawn();
        }

        public override void Tick()
        {
            base.Tick();
            equipment.Primary?.Tick();
            if (stances.cooldownTicksLeft > 0) stances.cooldownTicksLeft--;
            if (stances.stunTicksLeft > 0) stances.stunTicksLeft--;
        }
    }
}

namespace Verse.AI
{
    public class MentalStateHandler
    {
        public MentalStateDef CurStateDef;
        public bool InMentalState => CurStateDef != null;
        public bool TryStartMentalState(MentalStateDef stateDef)
        {
            if (stateDef == null || InMentalState) return false;
            CurStateDef = stateDef;
            return true;
        }
    }

    public class Pawn_MindState
    {
        public Pawn pawn;
        public MentalStateHandler mentalStateHandler = new MentalStateHandler();
        public Pawn_MindState(Pawn pawn) { this.pawn = pawn; }
    }
}

namespace RimWorld
{
    using Verse;

    public class Trait
    {
        public TraitDef def;
        public int degree;
        /// <summary>
        /// forced is ignored in this stub, while RimWorld's Trait keeps it.
        /// </summary>
        public Trait(TraitDef def, int degree = 0, bool forced = false) { this.def = def; this.degree = degree; }
    }

    public class TraitSet
    {
        public List<Trait> allTraits = new List<Trait>();
        public bool HasTrait(TraitDef def) => allTraits.Any(t => t.def == def);
    }

    public class Pawn_StoryTracker
    {
        public TraitSet traits = new TraitSet();
    }

    public class SkillRecord
    {
        public SkillDef def;
        public int levelInt;
        public int Level => levelInt;
    }

    public class Pawn_SkillTracker
    {
        public List<SkillRecord> skills = new List<SkillRecord>();
    }

    public class Thought_Memory
    {
        public ThoughtDef def;
    }

    public class MemoryThoughtHandler
    {
        public List<Thought_Memory> Memories = new List<Thought_Memory>();
        public void TryGainMemory(ThoughtDef def) => Memories.Add(new Thought_Memory { def = def });
        public void RemoveMemoriesOfDef(ThoughtDef def) => Memories.RemoveAll(m => m.def == def);
    }

    public class ThoughtHandler { public MemoryThoughtHandler memories = new MemoryThoughtHandler(); }
    public class Need_Mood { public ThoughtHandler thoughts = new ThoughtHandler(); }
    public class Pawn_NeedsTracker { public Need_Mood mood = new Need_Mood(); }

    public class Faction
    {
        public FactionDef def;
        public static Faction OfPlayer => Find.FactionManager.OfPlayer;
        /// <summary>
        /// Hostility here comes only from permanentEnemy on either faction's def; RimWorld decides
        /// it from the relation between the two factions.
        /// </summary>
        public bool HostileTo(Faction other) => other != null && other != this && (def.permanentEnemy || other.def.permanentEnemy);
    }

    public class FactionManager
    {
        public List<Faction> AllFactions = DefDatabase<FactionDef>.AllDefs.Select(d => new Faction { def = d }).ToList();
        public Faction OfPlayer => AllFactions.First(f => f.def.isPlayer);
    }

    public enum PawnGenerationContext { All, PlayerStarter, NonPlayer }

    public class PawnGenerationRequest
    {
        public PawnKindDef KindDef;
        public Faction Faction;
        public PawnGenerationContext Context;
        public int Tile;
        public bool ForceGenerateNewPawn;

        public PawnGenerationRequest(PawnKindDef kindDef, Faction faction = null, PawnGenerationContext context = PawnGenerationContext.NonPlayer,
            int tile = -1, bool forceGenerateNewPawn = false)
        {
            KindDef = kindDef; Faction = faction; Context = context; Tile = tile; ForceGenerateNewPawn = forceGenerateNewPawn;
        }
    }

    public static class PawnGenerator
    {
        private static readonly string[] Names = { "Ada", "Bram", "Cora", "Dell", "Eno", "Fay", "Gus", "Hale", "Ivo", "Jun" };

        /// <summary>Humanlike pawns get a name, a trait, random skills and a weapon matching their kind's tags.</summary>
        public static Pawn GeneratePawn(PawnGenerationRequest request)
        {
            PawnKindDef kind = request.KindDef;
            Pawn pawn = (Pawn)ThingMaker.MakeThing(kind.race);
            pawn.kindDef = kind;
            pawn.factionInt = request.Faction;
            if (kind.race.race?.Humanlike == true)
            {
                pawn.name = Names[Rand.Range(0, Names.Length)];
                pawn.story = new Pawn_StoryTracker();
                List<TraitDef> traits = DefDatabase<TraitDef>.AllDefsListForReading;
                if (traits.Count > 0) pawn.story.traits.allTraits.Add(new Trait(traits[Rand.Range(0, traits.Count)]));
                pawn.skills = new Pawn_SkillTracker();
                foreach (SkillDef skill in DefDatabase<SkillDef>.AllDefs)
                    pawn.skills.skills.Add(new SkillRecord { def = skill, levelInt = Rand.Range(0, 21) });
                pawn.needs = new Pawn_NeedsTracker();
            }
            if (kind.weaponTags != null)
            {
                // The first matching weapon def is always taken; RimWorld picks at random among
                // weapons whose tags match the kind.
                ThingDef weaponDef = DefDatabase<ThingDef>.AllDefs.FirstOrDefault(d => d.IsWeapon && d.weaponTags != null && d.weaponTags.Intersect(kind.weaponTags).Any());
                if (weaponDef != null)
                    pawn.equipment.AddEquipment((ThingWithComps)ThingMaker.MakeThing(weaponDef, GenStuff.DefaultStuffFor(weaponDef)));
            }
            return pawn;
        }
    }

    public class PawnGroupMakerParms
    {
        public Faction faction;
        public float points;
        public int tile = -1;
    }

    public class PawnGroupMaker
    {
        public List<PawnGenOption> options = new List<PawnGenOption>();

        /// <summary>Buys pawns by weighted kind until the points run out.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IEnumerable<Pawn> GeneratePawns(PawnGroupMakerParms parms, bool warnOnZeroResults = true)
        {
            List<Pawn> pawns = new List<Pawn>();
            float points = parms.points;
            while (true)
            {
                List<PawnGenOption> affordable = options.Where(o => o.kind.combatPower <= points).ToList();
                if (affordable.Count == 0) break;
                PawnGenOption option = affordable.RandomElementByWeight(o => o.selectionWeight);
                points -= option.kind.combatPower;
                pawns.Add(PawnGenerator.GeneratePawn(new PawnGenerationRequest(option.kind, parms.faction, PawnGenerationContext.NonPlayer, parms.tile)));
            }
            if (pawns.Count == 0 && warnOnZeroResults) Log.Warning($"No pawns generated for {parms.points} points");
            return pawns;
        }
    }
}
