/*
 * Drives the rune forge as a player would, through the stub interface. Setup spawns the forge at
 * (3,0,3), a silver stack beside it and an armed colonist. OpenDialog queues a click on the forge
 * gizmo, runs the gizmo grid, then clicks the weapon's label in the window that opens and draws
 * one frame, which must leave the rune selection dialog open. Frame queues any clicks, clears the
 * drawn labels and draws one more frame, so clicks must be queued before the frame that shows
 * their labels, and Drawn then holds only that frame's labels.
 */
using System.Linq;
using RelicWeapons;
using RimWorld;
using Verse;
using Xunit;

public class ForgeTests : HostTest
{
    private Building_RuneForge forge;
    private Pawn smith;

    private ThingWithComps Setup(string weapon, int silver, string rune = null)
    {
        forge = (Building_RuneForge)GenSpawn.Spawn(ThingMaker.MakeThing(Def<ThingDef>("RE_RuneForge")), new IntVec3(3, 0, 3), map);
        if (silver > 0)
        {
            Thing stack = ThingMaker.MakeThing(ThingDefOf.Silver);
            stack.stackCount = silver;
            GenSpawn.Spawn(stack, new IntVec3(4, 0, 3), map);
        }
        smith = Colonist();
        // Passing a null weapon still spawns the forge, silver and smith, but returns null.
        return weapon == null ? null : Arm(smith, weapon, rune);
    }

    /// <summary>Clicks the forge's gizmo and the weapon's menu entry, leaving the dialog open.</summary>
    private void OpenDialog(ThingWithComps weapon)
    {
        PlayerInput.Click("Inscribe runes");
        GizmoGridDrawer.DrawGizmoGridFor(new object[] { forge });
        PlayerInput.Click(weapon.LabelShortCap);
        Find.WindowStack.WindowStackOnGUI();
        Assert.NotNull(Find.WindowStack.WindowOfType<Dialog_SelectEnchantment>());
    }

    private void Frame(params string[] clicks)
    {
        foreach (string c in clicks) PlayerInput.Click(c);
        PlayerInput.Drawn.Clear();
        Find.WindowStack.WindowStackOnGUI();
    }

    private int Silver => map.resourceCounter.GetCount(ThingDefOf.Silver);

    [Fact]
    public void ForgeGizmoInscribesARuneForSilver()
    {
        ThingWithComps sword = Setup("MeleeWeapon_LongSword", 100);
        OpenDialog(sword);
        // Applying the Common Sharpened rune costs 30 silver (100 → 70) and closes every window.
        Frame("[Common] Sharpened [M]", "Apply");
        Assert.Equal("RE_Sharpened", sword.GetComp<CompRelicWeapon>().Enchantment.defName);
        Assert.Equal(70, Silver);
        Assert.Empty(Find.WindowStack.Windows);
        Assert.True(Said("inscribed with Sharpened"));
    }

    [Fact]
    public void RuneListFollowsTheWeaponType()
    {
        OpenDialog(Setup("Gun_Autopistol", 0));
        Frame();
        var rows = PlayerInput.Drawn.Where(l => l.StartsWith("[")).ToList();
        Assert.Contains(rows, r => r.EndsWith("[R]"));
        Assert.Contains("[Common] Durable temper", rows);
        Assert.DoesNotContain(rows, r => r.Contains("[M]"));
    }

    [Fact]
    public void TooLittleSilverIsRefused()
    {
        ThingWithComps sword = Setup("MeleeWeapon_LongSword", 10);
        OpenDialog(sword);
        // A Rare rune costs 200, so with 10 available Apply changes nothing, and the cost line
        // shows what is on hand.
        Frame("[Rare] Shock coil", "Apply");
        Assert.Null(sword.GetComp<CompRelicWeapon>().Enchantment);
        Assert.Contains("Cost: 200 silver  (available: 10)", PlayerInput.Drawn);
        Assert.Equal(10, Silver);
    }

    [Fact]
    public void CursedRuneAsksFirstAndCostsDoubleToLift()
    {
        ThingWithComps sword = Setup("MeleeWeapon_LongSword", 2500);
        OpenDialog(sword);
        // The first Apply on a cursed rune only asks for confirmation. The rune lands on Confirm,
        // which takes 750 silver (2500 → 1750) and gives the smith the pact hediff.
        Frame("Abyssal edge [M] [CURSE]", "Apply");
        Assert.Null(sword.GetComp<CompRelicWeapon>().Enchantment);
        Frame("Confirm");
        Assert.True(sword.GetComp<CompRelicWeapon>().Enchantment.isCursed);
        Assert.Equal(1750, Silver);
        Assert.True(smith.health.hediffSet.HasHediff(Def<HediffDef>("RE_AbyssalPact")));

        OpenDialog(sword);
        // A cursed rune cannot be replaced: Apply leaves both the rune and the silver as they
        // were.
        Frame("[Common] Sharpened [M]", "Apply");
        Assert.True(sword.GetComp<CompRelicWeapon>().Enchantment.isCursed);
        Assert.Equal(1750, Silver);
        // Lifting the curse costs 1500, twice the 750 paid, leaves 250, and removes the pact
        // hediff.
        Frame("Lift Curse (1500 silver)");
        Assert.Null(sword.GetComp<CompRelicWeapon>().Enchantment);
        Assert.Equal(250, Silver);
        Assert.False(smith.health.hediffSet.HasHediff(Def<HediffDef>("RE_AbyssalPact")));
    }

    [Fact]
    public void RemoveCurrentIsFreeAndNoWeaponIsRejected()
    {
        ThingWithComps sword = Setup("MeleeWeapon_LongSword", 0, "RE_Fleetfoot");
        OpenDialog(sword);
        // Removing the current rune works with no silver and also takes its hediff off the smith.
        Frame("Remove Current");
        Assert.Null(sword.GetComp<CompRelicWeapon>().Enchantment);
        Assert.False(smith.health.hediffSet.HasHediff(Def<HediffDef>("RE_Fleetfoot")));

        // With no weapon equipped, the gizmo only shows a message and opens no window.
        smith.equipment.Remove(sword);
        PlayerInput.Click("Inscribe runes");
        GizmoGridDrawer.DrawGizmoGridFor(new object[] { forge });
        Assert.Empty(Find.WindowStack.Windows);
        Assert.True(Said("No weapons found"));
    }
}
