// Stand-in for the game's things, maps and damage: plain working versions of only what the mod
// calls. Methods that the mod patches are real, not inlined, and called by this flow.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;

namespace Verse
{
    public enum DestroyMode { Vanish, KillFinalize }

    public struct IntVec3
    {
        public int x, y, z;
        public IntVec3(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }
        public float DistanceTo(IntVec3 other) => (float)Math.Sqrt((x - other.x) * (x - other.x) + (z - other.z) * (z - other.z));
    }

    public struct DamageInfo
    {
        private float amount;
        public DamageInfo(DamageDef def, float amount, float armorPenetration = 0f, float angle = -1f, Thing instigator = null, BodyPartRecord hitPart = null)
        {
            // angle is ignored in this stub; RimWorld's DamageInfo keeps it.
            Def = def; this.amount = amount; ArmorPenetrationInt = armorPenetration; Instigator = instigator; HitPart = hitPart;
        }
        public DamageDef Def { get; }
        public float Amount => amount;
        public float ArmorPenetrationInt { get; }
        public Thing Instigator { get; }
        public BodyPartRecord HitPart { get; private set; }
        public void SetAmount(float newAmount) => amount = newAmount;
        public void SetHitPart(BodyPartRecord part) => HitPart = part;
    }

    public struct LocalTargetInfo
    {
        public Thing Thing;
        public IntVec3 Cell;
        public LocalTargetInfo(Thing thing) { Thing = thing; Cell = thing.Position; }
        public static implicit operator LocalTargetInfo(Thing t) => new LocalTargetInfo(t);
    }

    public class LookTargets
    {
        public List<Thing> targets = new List<Thing>();
        public LookTargets(Thing t) { if (t != null) targets.Add(t); }
        public static implicit operator LookTargets(Thing t) => new LookTargets(t);
    }

    public class Thing : IExposable
    {
        private static int nextID = 1;
        public ThingDef def;
        public int thingIDNumber = nextID++;
        public int stackCount = 1;
        /// <summary>
        /// Every thing starts at a fixed 100 hit points here; RimWorld starts HitPoints from the
        /// def's maximum.
        /// </summary>
        public int HitPoints = 100;
        public IntVec3 Position;
        public Map Map;
        private ThingDef stuff;
        private bool destroyed;

        public ThingDef Stuff => stuff;
        public void SetStuffDirect(ThingDef s) => stuff = s;
        public bool Spawned => Map != null;
        public bool Destroyed => destroyed;
        public string ThingID => def.defName + thingIDNumber;
        public virtual Faction Faction => null;

        public virtual string LabelNoCount => stuff != null ? stuff.label + " " + def.label : def.label;
        public string Label { [MethodImpl(MethodImplOptions.NoInlining)] get => stackCount > 1 ? LabelNoCount + " x" + stackCount : LabelNoCount; }
        public string LabelCap => Label.CapitalizeFirst();
        public virtual string LabelShort => LabelNoCount;
        public string LabelShortCap => LabelShort.CapitalizeFirst();
        public string DescriptionFlavor { [MethodImpl(MethodImplOptions.NoInlining)] get => def.description; }

        public bool HostileTo(Faction fac) => Faction != null && Faction.HostileTo(fac);

        public virtual void SpawnSetup(Map map)
        {
            Map = map;
            map.listerThings.AllThings.Add(this);
        }

        public virtual void DeSpawn()
        {
            Map.listerThings.AllThings.Remove(this);
            Map = null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Destroy(DestroyMode mode = DestroyMode.Vanish)
        {
            // A second Destroy returns silently; RimWorld logs an error for a thing that is
            // already destroyed.
            if (destroyed) return;
            destroyed = true;
            if (Spawned) DeSpawn();
        }

        /// <summary>Takes count from this stack; the whole stack is returned when count covers it.</summary>
        public Thing SplitOff(int count)
        {
            // The whole stack comes back still spawned; RimWorld despawns it and takes it out of
            // its owner first.
            if (count >= stackCount) return this;
            stackCount -= count;
            Thing piece = ThingMaker.MakeThing(def, stuff);
            piece.stackCount = count;
            return piece;
        }

        /// <summary>Returns the damage dealt, after PostApplyDamage has seen it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public float TakeDamage(DamageInfo dinfo)
        {
            if (destroyed) return 0f;
            float dealt = ApplyDamage(ref dinfo);
            PostApplyDamage(dinfo, dealt);
            return dealt;
        }

        protected virtual float ApplyDamage(ref DamageInfo dinfo)
        {
            HitPoints -= (int)Math.Round(dinfo.Amount);
            if (HitPoints <= 0) Destroy(DestroyMode.KillFinalize);
            return dinfo.Amount;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PostApplyDamage(DamageInfo dinfo, float totalDamageDealt) { }

        public virtual void Tick() { }

        public virtual void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_Values.Look(ref thingIDNumber, "id");
            Scribe_Values.Look(ref stackCount, "stackCount", 1);
            Scribe_Values.Look(ref HitPoints, "health", 100);
            Scribe_Defs.Look(ref stuff, "stuff");
        }
    }

    public class ThingWithComps : Thing
    {
        private readonly List<ThingComp> comps = new List<ThingComp>();
        public List<ThingComp> AllComps => comps;

        public void InitializeComps()
        {
            comps.Clear();
            if (def.comps == null) return;
            foreach (CompProperties props in def.comps)
            {
                ThingComp comp = (ThingComp)Activator.CreateInstance(props.compClass);
                comp.parent = this;
                comp.props = props;
                comps.Add(comp);
            }
        }

        public T GetComp<T>() where T : ThingComp => comps.OfType<T>().FirstOrDefault();

        public virtual IEnumerable<Gizmo> GetGizmos() { yield break; }

        public override void Tick()
        {
            foreach (ThingComp comp in comps) comp.CompTick();
        }

        public override void ExposeData()
        {
            base.ExposeData();
            if (Scribe.mode == LoadSaveMode.LoadingVars) InitializeComps();
            foreach (ThingComp comp in comps) comp.PostExposeData();
        }
    }

    public static class ThingCompUtility
    {
        public static T TryGetComp<T>(this Thing thing) where T : ThingComp => (thing as ThingWithComps)?.GetComp<T>();
    }

    public class ThingComp
    {
        public ThingWithComps parent;
        public CompProperties props;
        public virtual void CompTick() { }
        public virtual void PostExposeData() { }
    }

    public class Building : ThingWithComps { }

    public static class ThingMaker
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Thing MakeThing(ThingDef def, ThingDef stuff = null)
        {
            Thing thing = (Thing)Activator.CreateInstance(def.thingClass);
            thing.def = def;
            thing.SetStuffDirect(stuff);
            (thing as ThingWithComps)?.InitializeComps();
            return thing;
        }
    }

    public static class GenSpawn
    {
        public static Thing Spawn(Thing thing, IntVec3 loc, Map map)
        {
            thing.Position = loc;
            thing.SpawnSetup(map);
            return thing;
        }
    }

    public class ThingOwner : IEnumerable<Thing>
    {
        private readonly List<Thing> things = new List<Thing>();
        public int Count => things.Count;
        /// <summary>
        /// Always succeeds and never merges with stacks of the same def, unlike RimWorld's
        /// ThingOwner, which can merge or refuse.
        /// </summary>
        public bool TryAdd(Thing t) { things.Add(t); return true; }
        public bool Remove(Thing t) => things.Remove(t);
        public IEnumerator<Thing> GetEnumerator() => things.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ListerThings
    {
        public List<Thing> AllThings = new List<Thing>();
        public List<Thing> ThingsOfDef(ThingDef def) => AllThings.Where(t => t.def == def).ToList();
    }

    public class MapPawns
    {
        private readonly Map map;
        public MapPawns(Map map) { this.map = map; }
        public List<Pawn> AllPawnsSpawned => map.listerThings.AllThings.OfType<Pawn>().ToList();
        public List<Pawn> FreeColonists => AllPawnsSpawned
            .Where(p => !p.Dead && p.Faction != null && p.Faction.def.isPlayer && p.RaceProps.Humanlike).ToList();
    }

    /// <summary>Counts the stacks lying on the map.</summary>
    public class ResourceCounter
    {
        private readonly Map map;
        public ResourceCounter(Map map) { this.map = map; }
        /// <summary>
        /// Counts every stack on the map; RimWorld's resource counter counts only things in
        /// storage.
        /// </summary>
        public int GetCount(ThingDef def) => map.listerThings.ThingsOfDef(def).Sum(t => t.stackCount);
    }

    public class Map : RimWorld.IIncidentTarget
    {
        public ListerThings listerThings = new ListerThings();
        public MapPawns mapPawns;
        public ResourceCounter resourceCounter;
        public bool isPlayerHome = true;
        public int Tile;

        public Map() { mapPawns = new MapPawns(this); resourceCounter = new ResourceCounter(this); }
        public bool IsPlayerHome => isPlayerHome;
    }

    public static class GenExplosion
    {
        /// <summary>Damages every spawned thing within radius of center, except the ignored ones.</summary>
        public static void DoExplosion(IntVec3 center, Map map, float radius, DamageDef damType, Thing instigator,
            int damAmount = -1, float armorPenetration = -1f, List<Thing> ignoredThings = null)
        {
            float amount = damAmount >= 0 ? damAmount : damType.defaultDamage;
            // Everything in range is hit at once, with no line-of-sight check or spread over ticks
            // as in RimWorld.
            foreach (Thing t in map.listerThings.AllThings.ToList())
            {
                if (!t.Spawned || t.Position.DistanceTo(center) > radius) continue;
                if (ignoredThings != null && ignoredThings.Contains(t)) continue;
                t.TakeDamage(new DamageInfo(damType, amount, Math.Max(0f, armorPenetration), -1f, instigator));
            }
        }
    }
}

namespace RimWorld
{
    using Verse;

    public static class GenStuff
    {
        public static ThingDef DefaultStuffFor(ThingDef def) => !def.MadeFromStuff ? null :
            DefDatabase<ThingDef>.AllDefs.FirstOrDefault(s => s.stuffProps?.categories?.Intersect(def.stuffCategories).Any() == true);
    }

    public class Apparel : ThingWithComps
    {
        public Pawn Wearer;
        public virtual bool CheckPreAbsorbDamage(DamageInfo dinfo) => false;
    }

    /// <summary>Absorbs hits while it has energy; each hit drains its amount.</summary>
    public class Apparel_ShieldBelt : Apparel
    {
        public float energy = 100f;

        /// <summary>
        /// Any damage kind is absorbed here, melee included; RimWorld's shield belt only blocks
        /// ranged and explosive hits.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool CheckPreAbsorbDamage(DamageInfo dinfo)
        {
            if (energy <= 0f) return false;
            energy -= dinfo.Amount;
            return true;
        }
    }
}
