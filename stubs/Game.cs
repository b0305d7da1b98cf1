// Stand-in for the running game: its clock, maps, messages, letters, storyteller and incidents,
// logging, randomness and the mod base classes. Plain working versions of only what the mod calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RimWorld;

namespace Verse
{
    public class Game
    {
        public List<Map> Maps = new List<Map>();
        public TickManager tickManager = new TickManager();
        public LetterStack letterStack = new LetterStack();
        public Storyteller storyteller = new Storyteller();
        public FactionManager factionManager = new FactionManager();
    }

    public static class Current
    {
        public static Game Game;
    }

    public static class Find
    {
        private static readonly WindowStack windowStack = new WindowStack();
        public static List<Map> Maps => Current.Game.Maps;
        public static TickManager TickManager => Current.Game.tickManager;
        public static LetterStack LetterStack => Current.Game.letterStack;
        public static Storyteller Storyteller => Current.Game.storyteller;
        public static FactionManager FactionManager => Current.Game.factionManager;
        public static WindowStack WindowStack => windowStack;
    }

    public class TickManager
    {
        private int ticksGame;
        public int TicksGame => ticksGame;

        /// <summary>Advances the clock one tick: every spawned thing ticks, then the storyteller.</summary>
        public void DoSingleTick()
        {
            ticksGame++;
            foreach (Map map in Find.Maps)
                foreach (Thing t in map.listerThings.AllThings.ToList())
                    if (t.Spawned) t.Tick();
            Find.Storyteller.incidentQueue.IncidentQueueTick();
        }
    }

    public class Message
    {
        public string text;
        public MessageTypeDef def;
        public LookTargets lookTargets;
    }

    public static class Messages
    {
        public static List<Message> liveMessages = new List<Message>();

        public static void Message(string text, LookTargets lookTargets, MessageTypeDef def, bool historical = true) =>
            liveMessages.Add(new Message { text = text, def = def, lookTargets = lookTargets });

        public static void Message(string text, MessageTypeDef def, bool historical = true) => Message(text, null, def, historical);
    }

    public static class Log
    {
        public static List<string> entries = new List<string>();
        private static void Add(string kind, string text) { entries.Add(kind + text); Console.WriteLine(kind + text); }
        public static void Message(string text) => Add("", text);
        public static void Warning(string text) => Add("Warning: ", text);
        public static void Error(string text) => Add("Error: ", text);
    }

    public static class Rand
    {
        private static Random random = new Random();
        public static int Seed { set => random = new Random(value); }
        public static float Value => (float)random.NextDouble();
        public static int Range(int min, int max) => max <= min ? min : random.Next(min, max);
    }

    public static class GenCollection
    {
        public static T RandomElementByWeight<T>(this IEnumerable<T> source, Func<T, float> weightSelector)
        {
            List<T> list = source.ToList();
            float roll = Rand.Value * list.Sum(weightSelector);
            foreach (T item in list)
            {
                roll -= weightSelector(item);
                if (roll < 0f) return item;
            }
            return list.Last();
        }
    }

    public static class GenText
    {
        public static string CapitalizeFirst(this string s) => string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartup : Attribute { }

    public static class GenFilePaths
    {
        public static string ConfigFolderPath = Path.Combine(Path.GetTempPath(), "StandInGame", "Config");
    }

    public class ModContentPack
    {
        public string RootDir;
        public string PackageId;
        public string Name;
        public string FolderName => Path.GetFileName(RootDir.TrimEnd('/', '\\'));
    }

    public abstract class ModSettings : IExposable
    {
        public Mod Mod;
        public virtual void ExposeData() { }

        /// <summary>Saves the settings to the mod's file in the config folder.</summary>
        public void Write()
        {
            Directory.CreateDirectory(GenFilePaths.ConfigFolderPath);
            Scribe.saver.InitSaving(Mod.SettingsFilePath, "SettingsBlock");
            ModSettings self = this;
            Scribe_Deep.Look(ref self, "ModSettings");
            Scribe.saver.FinalizeSaving();
        }
    }

    public abstract class Mod
    {
        private ModSettings modSettings;
        private readonly ModContentPack content;

        protected Mod(ModContentPack content) { this.content = content; }
        public ModContentPack Content => content;
        public string SettingsFilePath => Path.Combine(GenFilePaths.ConfigFolderPath, $"Mod_{content.FolderName}_{GetType().Name}.xml");

        /// <summary>Reads the settings file when there is one.</summary>
        public T GetSettings<T>() where T : ModSettings, new()
        {
            if (modSettings != null) return (T)modSettings;
            T settings = null;
            if (File.Exists(SettingsFilePath))
            {
                Scribe.loader.InitLoading(SettingsFilePath);
                Scribe_Deep.Look(ref settings, "ModSettings");
                Scribe.loader.FinalizeLoading();
            }
            settings ??= new T();
            settings.Mod = this;
            modSettings = settings;
            return settings;
        }

        public void WriteSettings() => modSettings?.Write();
        public virtual string SettingsCategory() => "";
        public virtual void DoSettingsWindowContents(UnityEngine.Rect inRect) { }
    }

    public static class LoadedModManager
    {
        public static List<Mod> ModHandles = new List<Mod>();
        public static T GetMod<T>() where T : Mod => ModHandles.OfType<T>().FirstOrDefault();
    }
}

namespace RimWorld
{
    using Verse;

    public interface IIncidentTarget { }

    public class IncidentParms
    {
        public IIncidentTarget target;
        public float points = -1f;
        public bool forced;
        public Faction faction;
    }

    public static class StorytellerUtility
    {
        /// <summary>Threat points grow by 100 per free colonist on the target map.</summary>
        public static IncidentParms DefaultParmsNow(IncidentCategoryDef incCat, IIncidentTarget target) => new IncidentParms
        {
            target = target,
            points = Math.Max(35f, ((target as Map)?.mapPawns.FreeColonists.Count ?? 0) * 100f)
        };
    }

    public abstract class IncidentWorker
    {
        public IncidentDef def;
        public bool CanFireNow(IncidentParms parms) => CanFireNowSub(parms);
        public bool TryExecute(IncidentParms parms) => TryExecuteWorker(parms);
        protected virtual bool CanFireNowSub(IncidentParms parms) => true;
        protected abstract bool TryExecuteWorker(IncidentParms parms);
    }

    /// <summary>A hostile faction's first group arrives on the map's edge and a threat letter is sent.</summary>
    public class IncidentWorker_RaidEnemy : IncidentWorker
    {
        protected override bool TryExecuteWorker(IncidentParms parms)
        {
            Map map = (Map)parms.target;
            Faction faction = parms.faction ?? Find.FactionManager.AllFactions.FirstOrDefault(f => f.HostileTo(Faction.OfPlayer) && f.def.pawnGroupMakers != null);
            if (faction == null) return false;
            List<Pawn> pawns = faction.def.pawnGroupMakers[0].GeneratePawns(new PawnGroupMakerParms { faction = faction, points = parms.points, tile = map.Tile }).ToList();
            if (pawns.Count == 0) return false;
            foreach (Pawn p in pawns) GenSpawn.Spawn(p, new IntVec3(0, 0, 0), map);
            Find.LetterStack.ReceiveLetter("Raid", $"A group of {pawns.Count} from {faction.def.label} has arrived.", LetterDefOf.ThreatBig, pawns[0]);
            return true;
        }
    }

    public class FiringIncident
    {
        public IncidentDef def;
        public IncidentParms parms;
        public FiringIncident(IncidentDef def, object source, IncidentParms parms) { this.def = def; this.parms = parms; }
    }

    public class QueuedIncident
    {
        public FiringIncident FiringIncident;
        public int FireTick;
        public QueuedIncident(FiringIncident firingInc, int fireTick, int retryDurationTicks = 0) { FiringIncident = firingInc; FireTick = fireTick; }
    }

    public class IncidentQueue
    {
        public List<QueuedIncident> queuedIncidents = new List<QueuedIncident>();
        public void Add(QueuedIncident qi) => queuedIncidents.Add(qi);

        /// <summary>Fires every incident whose tick has come.</summary>
        public void IncidentQueueTick()
        {
            foreach (QueuedIncident qi in queuedIncidents.Where(q => q.FireTick <= Find.TickManager.TicksGame).ToList())
            {
                queuedIncidents.Remove(qi);
                qi.FiringIncident.def.Worker.TryExecute(qi.FiringIncident.parms);
            }
        }
    }

    public class Storyteller
    {
        public IncidentQueue incidentQueue = new IncidentQueue();
    }

    public class Letter
    {
        public string label;
        public string text;
        public LetterDef def;
        public LookTargets lookTargets;
    }

    public class LetterStack
    {
        public List<Letter> LettersListForReading = new List<Letter>();
        public void ReceiveLetter(string label, string text, LetterDef textLetterDef, LookTargets lookTargets = null) =>
            LettersListForReading.Add(new Letter { label = label, text = text, def = textLetterDef, lookTargets = lookTargets });
    }
}
