/*
 * These tests follow a relic weapon through its wielder's life: bonding after 15 kills, rune
 * hediff and mood memories on drop and re-equip, and entries written on the wielder's death. They
 * also check grief when the relic is destroyed and a full save and load through Scribe.
 * BondedSword is the shared setup, arming a colonist with a rune longsword and asserting the bond
 * so each test starts bonded. Death tests set epitaphMinTier to choose between writing an epitaph
 * and passing the top skill on through a legacy hediff.
 */
using System.IO;
using System.Linq;
using RelicWeapons;
using RimWorld;
using Verse;
using Xunit;

public class WielderTests : HostTest
{
    private ThingWithComps BondedSword(Pawn hero, string rune = "RE_Fleetfoot")
    {
        ThingWithComps sword = Arm(hero, "MeleeWeapon_LongSword", rune);
        // Fifteen kills are what the bond assertion below requires, and the descriptions later
        // report "15 kills".
        for (int i = 0; i < 15; i++) KillBy(Enemy(), hero);
        Assert.True(Comp(hero).IsBonded);
        return sword;
    }

    [Fact]
    public void DroppingAndEquippingTheBondedRelicChangesThoughtsAndRuneHediff()
    {
        Pawn hero = Colonist();
        ThingWithComps sword = BondedSword(hero);
        HediffDef fleet = Def<HediffDef>("RE_Fleetfoot");
        Assert.True(hero.equipment.TryDropEquipment(sword, out _, hero.Position));
        // Dropping removes the rune hediff and leaves the RelicWeaponLost memory.
        Assert.False(hero.health.hediffSet.HasHediff(fleet));
        Assert.True(HasMemory(hero, "RelicWeaponLost"));

        hero.equipment.AddEquipment(sword);
        Assert.True(hero.health.hediffSet.HasHediff(fleet));
        Assert.True(HasMemory(hero, "RelicWeaponBondedEquipped"));
        hero.equipment.TryDropEquipment(sword, out _, hero.Position);
        // The bonded-equip memory lasts only while the weapon is held.
        Assert.False(HasMemory(hero, "RelicWeaponBondedEquipped"));

        Pawn other = Colonist();
        other.equipment.AddEquipment(sword);
        // A colonist who is not the bonded pawn gets no bonded memory, yet the description keeps
        // the first wielder's record, followed by a bracketed entry.
        Assert.False(HasMemory(other, "RelicWeaponBondedEquipped"));
        Assert.Contains($"{hero.LabelShortCap} (15 kills) [", sword.GetComp<CompRelicWeapon>().GetRelicDescription());
    }

    [Fact]
    public void WielderDeathWritesAnEpitaphAtTheMinimumTier()
    {
        // With the minimum at 1, ten kills meet the default tier 1 threshold of 10, so this death
        // writes an epitaph.
        RelicWeaponsSettings.epitaphMinTier = 1;
        Pawn hero = Colonist(), foe = Enemy();
        ThingWithComps sword = Arm(hero, "MeleeWeapon_LongSword");
        for (int i = 0; i < 10; i++) KillBy(Enemy(), hero);
        KillBy(hero, foe);
        Assert.Contains($"{hero.LabelShortCap} (10 kills) — fell in battle against {foe.LabelShortCap}", sword.GetComp<CompRelicWeapon>().GetRelicDescription());
        // After death the comp no longer refers to a wielder.
        Assert.Null(sword.GetComp<CompRelicWeapon>().CurrentWielderPawn);
    }

    [Fact]
    public void WielderDeathBelowTheTierPassesTheTopSkillOnAndPutsTheReckoningToSleep()
    {
        Pawn hero = Colonist();
        ThingWithComps sword = BondedSword(hero, "RE_TheReckoning");
        // OrderByDescending is stable, so with tied levels the first skill in list order is taken.
        SkillRecord top = hero.skills.skills.OrderByDescending(s => s.Level).First();
        hero.Kill(null);
        CompRelicWeapon comp = sword.GetComp<CompRelicWeapon>();
        // The Reckoning rune goes dormant and the enchantment is cleared, while the top skill is
        // recorded in the description.
        Assert.True(comp.IsReckoningDormant);
        Assert.Null(comp.Enchantment);
        Assert.Contains($"[{top.def.defName} {top.Level}]", comp.GetRelicDescription());

        // The dead pawn must give up the sword before the heir can equip it.
        hero.equipment.Remove(sword);
        Pawn heir = Colonist();
        heir.equipment.AddEquipment(sword);
        Hediff echo = heir.health.hediffSet.GetFirstHediffOfDef(Def<HediffDef>("RE_LegacyEcho"));
        // Severity is the skill level divided by 20, clamped to 0.01 to 1 and compared to three
        // decimals; level 12 gives 0.6 and level 0 gives 0.01.
        Assert.Equal(System.Math.Clamp(top.Level / 20f, 0.01f, 1f), echo.Severity, 3);
    }

    [Fact]
    public void DestroyingTheBondedRelicGrievesItsPawn()
    {
        Pawn hero = Colonist();
        ThingWithComps sword = BondedSword(hero);
        // Dropping first shows the grief comes from destruction and not from being carried.
        hero.equipment.TryDropEquipment(sword, out _, hero.Position);
        sword.Destroy();
        Assert.True(sword.Destroyed);
        Assert.True(HasMemory(hero, "RelicWeaponDestroyed"));
    }

    [Fact]
    public void RelicSavesAndLoadsThroughScribe()
    {
        // The minimum of 1 makes the death below write a "fell in battle" epitaph, so the saved
        // weapon carries one.
        RelicWeaponsSettings.epitaphMinTier = 1;
        Pawn hero = Colonist();
        ThingWithComps sword = BondedSword(hero, "RE_SerratedEdge");
        KillBy(hero, Enemy());
        string file = Path.Combine(GenFilePaths.ConfigFolderPath, "save.xml");
        Directory.CreateDirectory(GenFilePaths.ConfigFolderPath);
        Scribe.saver.InitSaving(file, "savegame");
        Scribe_Deep.Look(ref sword, "thing");
        Scribe.saver.FinalizeSaving();

        ThingWithComps loaded = null;
        Scribe.loader.InitLoading(file);
        Scribe_Deep.Look(ref loaded, "thing");
        Scribe.loader.FinalizeLoading();
        CompRelicWeapon a = sword.GetComp<CompRelicWeapon>(), b = loaded.GetComp<CompRelicWeapon>();
        Assert.Equal(sword.Label, loaded.Label);
        Assert.Equal(a.GetRelicDescription(), b.GetRelicDescription());
        Assert.Contains("fell in battle", b.GetRelicDescription());
        // Enchantment is compared as a def, so both sides must resolve to the same def after
        // loading.
        Assert.Equal((a.KillCount, a.Tier, a.RelicName, a.Enchantment, a.IsBonded, a.BondedPawnThingID),
                     (b.KillCount, b.Tier, b.RelicName, b.Enchantment, b.IsBonded, b.BondedPawnThingID));
    }
}
