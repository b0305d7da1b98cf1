/*
 * These tests check the mod's settings window and its debug actions. The first drives the settings
 * dialog with simulated slider and click input, applied on each WindowStackOnGUI pass. It checks
 * that the values reach the settings file and survive a reset and reload, and that Reset to
 * Defaults restores 10, 0.15 and true. The second runs debug menu entries against one colonist to
 * set tier and enchantment and to spawn a relic.
 */
using System.IO;
using LudeonTK;
using RelicWeapons;
using RimWorld;
using Verse;
using Xunit;

public class SettingsTests : HostTest
{
    [Fact]
    public void SettingsWindowChangesResetsAndSavesTheSettings()
    {
        Mod mod = LoadedModManager.GetMod<RelicWeaponsMod>();
        Find.WindowStack.Add(new Dialog_ModSettings(mod));
        PlayerInput.SetSlider("Tier 1 — Blooded", 5f);
        PlayerInput.SetSlider("Spawn enchantment chance", 0.5f);
        PlayerInput.Click("Enable weapon bonding");
        // Queued input takes effect only during this GUI pass, so the assertion must follow it.
        Find.WindowStack.WindowStackOnGUI();
        Assert.Equal((5, 0.5f, false), (RelicWeaponsSettings.tierThreshold1, RelicWeaponsSettings.enchantSpawnChance, RelicWeaponsSettings.bondingEnabled));

        PlayerInput.Click("Close");
        Find.WindowStack.WindowStackOnGUI();
        Assert.True(File.Exists(mod.SettingsFilePath));
        // Resetting before loading makes the next assertion prove the values came from the file
        // rather than from the static fields left by the dialog.
        RelicWeaponsSettings.ResetToDefaults();
        RelicWeaponsSettings read = null;
        Scribe.loader.InitLoading(mod.SettingsFilePath);
        Scribe_Deep.Look(ref read, "ModSettings");
        Scribe.loader.FinalizeLoading();
        Assert.Equal((5, 0.5f, false), (RelicWeaponsSettings.tierThreshold1, RelicWeaponsSettings.enchantSpawnChance, RelicWeaponsSettings.bondingEnabled));

        Find.WindowStack.Add(new Dialog_ModSettings(mod));
        PlayerInput.Click("Reset to Defaults");
        Find.WindowStack.WindowStackOnGUI();
        Assert.Equal((10, 0.15f, true), (RelicWeaponsSettings.tierThreshold1, RelicWeaponsSettings.enchantSpawnChance, RelicWeaponsSettings.bondingEnabled));
        // Deleting the file keeps the changed values from being loaded by other tests.
        File.Delete(mod.SettingsFilePath);
    }

    [Fact]
    public void DebugActionsSetTierAndRuneAndSpawnRelics()
    {
        Pawn hero = Colonist();
        DebugActionsMenu.Run(hero, "Relic Weapons/Set weapon tier...", "Veteran (T3)");
        // With no relic equipped the action only reports that, and nothing is changed.
        Assert.True(Said("has no relic weapon equipped"));

        Arm(hero, "MeleeWeapon_LongSword");
        DebugActionsMenu.Run(hero, "Relic Weapons/Set weapon tier...", "Veteran (T3)");
        // Veteran sets tier 3 and a kill count of 50 together.
        Assert.Equal((3, 50), (Comp(hero).Tier, Comp(hero).KillCount));
        Assert.True(Said("set to tier 3 (Veteran)"));

        DebugActionsMenu.Run(hero, "Relic Weapons/Set weapon enchantment...", "[Common] Fleetfoot");
        Assert.Equal("RE_Fleetfoot", Comp(hero).Enchantment.defName);
        Assert.True(hero.health.hediffSet.HasHediff(Def<HediffDef>("RE_Fleetfoot")));
        // The "(none)" entry clears the enchantment.
        DebugActionsMenu.Run(hero, "Relic Weapons/Set weapon enchantment...", "(none)");
        Assert.Null(Comp(hero).Enchantment);

        DebugActionsMenu.Run(hero, "Relic Weapons/Spawn relic weapon at tier...", "Mythic (T5)", "Gladius");
        Assert.Equal(("MeleeWeapon_Gladius", 5), (hero.equipment.Primary.def.defName, Comp(hero).Tier));
        // The spawned Gladius replaces the primary, while the old longsword stays as a thing on
        // the map.
        Assert.Contains(map.listerThings.AllThings, t => t.def.defName == "MeleeWeapon_LongSword");
    }
}
