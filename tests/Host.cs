// Loads the mod folder once through the stand-in host, and gives each test a fresh game and map.
using System;
using System.IO;
using System.Linq;
using RelicWeapons;
using RimWorld;
using Verse;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Base class for the test classes. xUnit builds a new instance for each test, so the constructor
/// gives each test a fresh game holding its own map and resets the static state that tests share.
/// That shared state is why parallel runs are turned off for the assembly.
/// </summary>
public abstract class HostTest
{
    /// <summary>
    /// Four levels up from the test output folder, taken as the mod root whose src folder LoadTests
    /// reads.
    /// </summary>
    protected static readonly string ModRoot = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    protected readonly Map map = new Map();

    /// <summary>Runs as the test assembly loads, before any test touches the mod's types.</summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void LoadMod()
    {
        // A new temporary config folder for each run keeps settings written during tests apart.
        GenFilePaths.ConfigFolderPath = Path.Combine(Path.GetTempPath(), "relicweapons-tests-" + Guid.NewGuid());
        PlayDataLoader.LoadAllPlayData(ModRoot);
    }

    protected HostTest()
    {
        Current.Game = new Game();
        Current.Game.Maps.Add(map);
        Messages.liveMessages.Clear();
        PlayerInput.Clear();
        Find.WindowStack.Windows.Clear();
        RelicWeaponsSettings.ResetToDefaults();
        RelicHunterInjector.Reset();
        // A fixed seed makes random rolls repeat from run to run.
        Rand.Seed = 1;
    }

    protected static T Def<T>(string name) where T : Verse.Def => DefDatabase<T>.GetNamed(name);

    protected Pawn Spawn(string kind, int x, Faction faction)
    {
        Pawn p = PawnGenerator.GeneratePawn(new PawnGenerationRequest(Def<PawnKindDef>(kind), faction));
        return (Pawn)GenSpawn.Spawn(p, new IntVec3(x, 0, 0), map);
    }

    protected Pawn Colonist(int x = 0) => Spawn("Colonist", x, Faction.OfPlayer);
    /// <summary>
    /// Enemies are colonist-kind pawns of the first faction whose def is a permanent enemy, placed
    /// at x 1 unless another x is given.
    /// </summary>
    protected Pawn Enemy(int x = 1) => Spawn("Colonist", x, Find.FactionManager.AllFactions.First(f => f.def.permanentEnemy));

    /// <summary>Makes the weapon as the game does and puts it in the pawn's hands.</summary>
    protected static ThingWithComps Arm(Pawn pawn, string weaponDef, string rune = null, int tier = 0)
    {
        ThingDef def = Def<ThingDef>(weaponDef);
        var weapon = (ThingWithComps)ThingMaker.MakeThing(def, GenStuff.DefaultStuffFor(def));
        CompRelicWeapon comp = weapon.GetComp<CompRelicWeapon>();
        // The tier is set before the rune. SetEnchantment(null) also clears any rune the spawn
        // chance rolled when the weapon was made.
        if (tier > 0) comp.Debug_SetTier(tier);
        comp.SetEnchantment(rune == null ? null : Def<EnchantmentDef>(rune));
        pawn.equipment.AddEquipment(weapon);
        return weapon;
    }

    protected static CompRelicWeapon Comp(Pawn pawn) => pawn.equipment.Primary.GetComp<CompRelicWeapon>();

    protected static void KillBy(Pawn victim, Pawn killer) => victim.Kill(new DamageInfo(DamageDefOf.Cut, 10f, 0f, -1f, killer));

    /// <summary>
    /// Sums the severity of all injuries, so 0 means the pawn is untouched.
    /// </summary>
    protected static float Injury(Pawn p) => p.health.hediffSet.hediffs.OfType<Hediff_Injury>().Sum(h => h.Severity);

    protected static bool HasMemory(Pawn p, string thought) => p.needs.mood.thoughts.memories.Memories.Any(m => m.def.defName == thought);

    protected static bool Said(string text) => Messages.liveMessages.Any(m => m.text.Contains(text));
}
