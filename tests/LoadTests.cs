/*
 * Checks that the mod loads as a whole and that its source agrees with its defs. The first test
 * looks for the mod handle and settings, counts the Harmony patches owned by the mod's id, and
 * requires exactly one relic comp on every weapon def and no error in the log. The second reads
 * every .cs file under the mod's src folder as text, finds with regular expressions the def names
 * and EnchantmentEffect members written there, and checks each against the loaded defs.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using RelicWeapons;
using RimWorld;
using Verse;
using Xunit;

public class LoadTests : HostTest
{
    [Fact]
    public void ModLoadsWithSettingsPatchesAndCompOnEveryWeapon()
    {
        Assert.Contains(LoadedModManager.ModHandles, m => m is RelicWeaponsMod);
        Assert.NotNull(RelicWeaponsMod.Settings);
        var patched = Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains("Galvifen.relicweapons"))
            .Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
        Assert.Contains("Pawn.Kill", patched);
        Assert.Contains("Apparel_ShieldBelt.CheckPreAbsorbDamage", patched);
        // Exactly 15 patched methods are expected, so adding or removing a patch changes this
        // number.
        Assert.Equal(15, patched.Count);
        Assert.All(DefDatabase<ThingDef>.AllDefs.Where(d => d.IsWeapon), d => Assert.Single(d.comps.OfType<CompProperties_RelicWeapon>()));
        Assert.DoesNotContain(Log.entries, e => e.StartsWith("Error"));
    }

    private static string Source => string.Join("\n", Directory.GetFiles(Path.Combine(ModRoot, "src"), "*.cs", SearchOption.AllDirectories).Select(File.ReadAllText));

    [Fact]
    public void EveryDefNamedInSourceResolvesAndEveryEffectHasARune()
    {
        string src = Source;
        // Collects (type, name) pairs from Named and GetNamedSilentFail calls, treats quoted RW_
        // names as WeaponTraitDef, and treats defName == comparisons as StatDef.
        var named = Regex.Matches(src, @"(\w+Def)\.Named\(""(\w+)""\)|DefDatabase<(\w+)>\.GetNamedSilentFail\(""(\w+)""\)")
            .Select(m => (type: m.Groups[1].Success ? m.Groups[1].Value : m.Groups[3].Value, name: m.Groups[2].Success ? m.Groups[2].Value : m.Groups[4].Value))
            .Concat(Regex.Matches(src, @"""(RW_\w+)""").Select(m => (type: "WeaponTraitDef", name: m.Groups[1].Value)))
            .Concat(Regex.Matches(src, @"defName == ""(\w+)""").Select(m => (type: "StatDef", name: m.Groups[1].Value)))
            .Distinct().ToList();
        Assert.True(named.Count > 25);
        foreach (var (type, name) in named)
            Assert.True(GenDefDatabase.GetDefSilentFail(GenTypes.GetTypeInAnyAssembly(type), name) != null, $"{type} {name}");

        var effects = Regex.Matches(src, @"EnchantmentEffect\.(\w+)").Select(m => Enum.Parse<EnchantmentEffect>(m.Groups[1].Value))
            .Where(e => e != EnchantmentEffect.None).Distinct().ToList();
        // Thirty distinct effects besides None appear in the source, and each needs a rune def
        // that uses it.
        Assert.Equal(30, effects.Count);
        Assert.All(effects, e => Assert.Contains(DefDatabase<EnchantmentDef>.AllDefs, d => d.specialEffect == e));
        Assert.Contains(DefDatabase<EnchantmentDef>.AllDefs, d => d.isCursed);
    }
}
