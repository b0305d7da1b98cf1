/*
 * These tests cover the relic rumor incident. It can fire only once a colonist's relic is raised
 * from the default tier to tier 2. Its worker then takes one of two branches, chosen by its first
 * random draw against 0.6. The neutral branch sends a letter naming the relic. The threat branch
 * queues a forced raid with exactly one melee pawn carrying a relic longsword. FireWithRoll picks
 * a seed that forces the wanted branch, and the remaining tests check that plain raids bring no
 * melee pawn and that a generated hunter keeps only Brawler.
 */
using System.Linq;
using RelicWeapons;
using RimWorld;
using Verse;
using Xunit;

public class RumorTests : HostTest
{
    private IncidentDef Rumor => Def<IncidentDef>("RE_RelicRumor");

    /// <summary>
    /// A colonist holding a tier 2 longsword, the lowest tier the first test shows CanFireNow
    /// accepting.
    /// </summary>
    private Pawn Veteran()
    {
        Pawn hero = Colonist();
        Arm(hero, "MeleeWeapon_LongSword", tier: 2);
        return hero;
    }

    private bool FireWithRoll(bool threat)
    {
        // Seeds the roll so the worker's first Rand.Value falls on the wanted side of 0.6.
        int seed = Enumerable.Range(0, 100).First(s => { Rand.Seed = s; return (Rand.Value >= 0.6f) == threat; });
        // The seed search consumed random values, so the found seed is set again to make the
        // worker's first draw repeat the tested one; if no seed in 0 to 99 matches, First throws.
        Rand.Seed = seed;
        return Rumor.Worker.TryExecute(new IncidentParms { target = map });
    }

    [Fact]
    public void RumorOnlyFiresWithARelicOfTwentyFiveKills()
    {
        Pawn hero = Colonist();
        Arm(hero, "MeleeWeapon_LongSword");
        Assert.False(Rumor.Worker.CanFireNow(new IncidentParms { target = map }));
        // The same colonist and weapon flip CanFireNow from false to true only through the tier
        // change.
        Comp(hero).Debug_SetTier(2);
        Assert.True(Rumor.Worker.CanFireNow(new IncidentParms { target = map }));
    }

    [Fact]
    public void RumorSendsANeutralLetter()
    {
        Pawn hero = Veteran();
        Assert.True(FireWithRoll(threat: false));
        Letter letter = Find.LetterStack.LettersListForReading.Single();
        Assert.Equal(("Relic Rumor", LetterDefOf.NeutralEvent), (letter.label, letter.def));
        Assert.Contains(Comp(hero).RelicName, letter.text);
        // The neutral branch queues nothing.
        Assert.Empty(Find.Storyteller.incidentQueue.queuedIncidents);
    }

    [Fact]
    public void ThreatQueuesARaidThatBringsOneRelicHunter()
    {
        Veteran();
        Assert.True(FireWithRoll(threat: true));
        Assert.Equal("Armed Strangers", Find.LetterStack.LettersListForReading.Single().label);
        QueuedIncident queued = Find.Storyteller.incidentQueue.queuedIncidents.Single();
        // The raid is queued for tick 500 with 800 points and forced, which is why the loop below
        // runs exactly 500 single ticks.
        Assert.Equal((500, 800f, true), (queued.FireTick, queued.FiringIncident.parms.points, queued.FiringIncident.parms.forced));

        for (int i = 0; i < 500; i++) Find.TickManager.DoSingleTick();
        var raiders = map.mapPawns.AllPawnsSpawned.Where(p => p.Faction != Faction.OfPlayer).ToList();
        // Single both checks that exactly one spawned raider holds a melee weapon and selects it
        // as the hunter.
        Pawn hunter = raiders.Single(p => p.equipment.Primary.def.IsMeleeWeapon);
        Assert.Equal(10, raiders.Count);
        Assert.Equal("MeleeWeapon_LongSword", hunter.equipment.Primary.def.defName);
        Assert.NotNull(hunter.equipment.Primary.GetComp<CompRelicWeapon>());
        var traits = hunter.story.traits.allTraits.Select(t => t.def.defName).ToList();
        Assert.Contains("Brawler", traits);
        Assert.DoesNotContain("ShootingAccuracy", traits);
        // The injector flag must be cleared once the hunter is added, or later raids such as the
        // next test's would also bring one.
        Assert.False(RelicHunterInjector.ShouldInject);
    }

    [Fact]
    public void RaidsWithoutTheRumorBringNoHunter()
    {
        IncidentDefOf.RaidEnemy.Worker.TryExecute(new IncidentParms { target = map, points = 800f });
        Assert.All(map.mapPawns.AllPawnsSpawned, p => Assert.False(p.equipment.Primary.def.IsMeleeWeapon));
    }

    [Fact]
    public void HunterLosesTraitsThatConflictWithBrawler()
    {
        Faction pirates = Find.FactionManager.AllFactions.First(f => f.def.permanentEnemy);
        var request = new PawnGenerationRequest(Def<PawnKindDef>("Mercenary_Gunner"), pirates);
        // The search finds a seed where a gunner's first trait is ShootingAccuracy; the test
        // relies on CreateHunter, started from that seed, meeting the same trait, and expects
        // Brawler to be the only trait left.
        int seed = Enumerable.Range(0, 100).First(s => { Rand.Seed = s; return PawnGenerator.GeneratePawn(request).story.traits.allTraits[0].def.defName == "ShootingAccuracy"; });
        Rand.Seed = seed;
        Pawn hunter = RelicHunterInjector.CreateHunter(new PawnGroupMakerParms { faction = pirates });
        Assert.Equal(new[] { "Brawler" }, hunter.story.traits.allTraits.Select(t => t.def.defName));
    }
}
