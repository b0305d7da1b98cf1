// Stand-in for the game's Def types and Def databases: only the defs and fields the mod reads or
// its XML sets. The game itself is not rebuilt here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using RimWorld;

namespace Verse
{
    public class Def
    {
        public string defName;
        public string label;
        public string description;
        public string LabelCap => label.CapitalizeFirst();
        public override string ToString() => defName;
    }

    public static class DefDatabase<T> where T : Def
    {
        private static readonly List<T> defs = new List<T>();
        private static readonly Dictionary<string, T> byName = new Dictionary<string, T>();

        public static IEnumerable<T> AllDefs => defs;
        public static List<T> AllDefsListForReading => defs;

        public static void Add(T def)
        {
            if (byName.ContainsKey(def.defName)) { Log.Error($"Duplicate {typeof(T).Name} {def.defName}"); return; }
            defs.Add(def);
            byName[def.defName] = def;
        }

        public static T GetNamedSilentFail(string defName) =>
            defName != null && byName.TryGetValue(defName, out T def) ? def : null;

        public static T GetNamed(string defName)
        {
            T def = GetNamedSilentFail(defName);
            if (def == null) Log.Error($"Failed to find {typeof(T).Name} named {defName}");
            return def;
        }
    }

    public enum EquipmentType { None, Primary }
    public enum Intelligence { Animal, ToolUser, Humanlike }

    public class ThingDef : Def
    {
        public Type thingClass = typeof(ThingWithComps);
        public EquipmentType equipmentType;
        public List<VerbProperties> verbs;
        public List<CompProperties> comps;
        public List<StatModifier> statBases;
        public List<string> weaponTags;
        public List<StuffCategoryDef> stuffCategories;
        public StuffProperties stuffProps;
        public ProjectileProperties projectile;
        public RaceProperties race;
        public GraphicData graphicData;

        public bool IsWeapon => equipmentType == EquipmentType.Primary;
        public bool IsRangedWeapon => IsWeapon && verbs != null && verbs.Any(v => !v.IsMeleeAttack);
        public bool IsMeleeWeapon => IsWeapon && !IsRangedWeapon;
        public bool MadeFromStuff => stuffCategories != null && stuffCategories.Count > 0;

        public float GetStatValueAbstract(StatDef stat) =>
            statBases?.FirstOrDefault(m => m.stat == stat)?.value ?? stat.defaultBaseValue;
    }

    public class StuffCategoryDef : Def { }

    public class StuffProperties
    {
        public List<StuffCategoryDef> categories;
    }

    public class GraphicData
    {
        public string texPath;
    }

    public class ProjectileProperties
    {
        public DamageDef damageDef;
        public int damageAmountBase = 10;
        public float armorPenetrationBase;
    }

    public class RaceProperties
    {
        public Intelligence intelligence;
        public bool Humanlike => intelligence == Intelligence.Humanlike;
    }

    public class VerbProperties
    {
        public Type verbClass = typeof(Verb_Shoot);
        public float range = 1.42f;
        public ThingDef defaultProjectile;
        public float defaultCooldownTime = 1f;
        public DamageDef meleeDamageDef;
        public float meleeDamageBaseAmount = 10f;

        public bool IsMeleeAttack => typeof(Verb_MeleeAttackDamage).IsAssignableFrom(verbClass);

        /// <summary>Cooldown in ticks, 60 ticks to the second.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public int AdjustedCooldownTicks(Verb ownerVerb, Pawn attacker) => (int)(defaultCooldownTime * 60f);
    }

    public class HediffStage
    {
        public float minSeverity;
        public float painOffset;
    }

    public class InjuryProps
    {
        public float painPerSeverity;
    }

    public class HediffDef : Def
    {
        public Type hediffClass = typeof(Hediff);
        public float initialSeverity = 0.5f;
        public float maxSeverity = float.MaxValue;
        public List<HediffStage> stages;
        public InjuryProps injuryProps;

        public static HediffDef Named(string defName) => DefDatabase<HediffDef>.GetNamed(defName);
    }

    /// <summary>A damage def with no hediff stuns instead of wounding.</summary>
    public class DamageDef : Def
    {
        public HediffDef hediff;
        public int defaultDamage = 10;
    }

    public class MentalStateDef : Def { }
    public class LetterDef : Def { }
    public class MessageTypeDef : Def { }

    public class PawnKindDef : Def
    {
        public ThingDef race;
        public float combatPower = 100f;
        public List<string> weaponTags;
    }

    public class StatDef : Def
    {
        public float defaultBaseValue = 1f;
    }

    public class StatModifier
    {
        public StatDef stat;
        public float value;

        public void LoadDataFromXmlCustom(XmlNode xmlRoot)
        {
            DirectXmlCrossRefLoader.RegisterObjectWantsCrossRef(this, "stat", xmlRoot.Name);
            value = ParseHelper.ParseFloat(xmlRoot.InnerText);
        }
    }

    public class CompProperties
    {
        public Type compClass = typeof(ThingComp);
    }

    public class SkillDef : Def { }
}

namespace RimWorld
{
    using Verse;

    [AttributeUsage(AttributeTargets.Class)]
    public class DefOf : Attribute { }

    public class WeaponTraitDef : Def
    {
        public List<StatModifier> statOffsets;
        public List<StatModifier> statFactors;
    }

    public class TraitDef : Def
    {
        public List<TraitDef> conflictingTraits;
    }

    public class ThoughtStage
    {
        public string label;
        public float baseMoodEffect;
    }

    public class ThoughtDef : Def
    {
        public float durationDays;
        public List<ThoughtStage> stages;

        public static ThoughtDef Named(string defName) => DefDatabase<ThoughtDef>.GetNamed(defName);
    }

    public class IncidentCategoryDef : Def { }

    public class IncidentDef : Def
    {
        public Type workerClass;
        public IncidentCategoryDef category;
        public float baseChance;
        private IncidentWorker worker;

        public IncidentWorker Worker
        {
            get
            {
                if (worker == null)
                {
                    worker = (IncidentWorker)Activator.CreateInstance(workerClass);
                    worker.def = this;
                }
                return worker;
            }
        }
    }

    public class FactionDef : Def
    {
        public List<PawnGroupMaker> pawnGroupMakers;
        public bool isPlayer;
        public bool permanentEnemy;
    }

    public class PawnGenOption
    {
        public PawnKindDef kind;
        public float selectionWeight;

        public void LoadDataFromXmlCustom(XmlNode xmlRoot)
        {
            DirectXmlCrossRefLoader.RegisterObjectWantsCrossRef(this, "kind", xmlRoot.Name);
            selectionWeight = ParseHelper.ParseFloat(xmlRoot.InnerText);
        }
    }

    [DefOf] public static class ThingDefOf { public static ThingDef Silver; public static ThingDef Steel; }
    [DefOf] public static class MessageTypeDefOf { public static MessageTypeDef RejectInput, PositiveEvent, NeutralEvent; }
    [DefOf] public static class LetterDefOf { public static LetterDef NeutralEvent, ThreatSmall, ThreatBig; }
    [DefOf] public static class IncidentCategoryDefOf { public static IncidentCategoryDef ThreatBig, ThreatSmall; }
    [DefOf] public static class IncidentDefOf { public static IncidentDef RaidEnemy; }
}

namespace Verse
{
    [RimWorld.DefOf] public static class DamageDefOf { public static DamageDef Blunt, Cut, Bullet, Flame, EMP, Stun, Deterioration; }
    [RimWorld.DefOf] public static class MentalStateDefOf { public static MentalStateDef Berserk, PanicFlee, Wander_Sad; }
}
