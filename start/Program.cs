// Plays the host game's part: loads the mod folder (the repository root, or the path given) through
// the stand-in and prints what loaded.
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using Verse;

string modRoot = args.Length > 0 ? args[0] : AppContext.BaseDirectory;
while (!File.Exists(Path.Combine(modRoot, "About", "About.xml")))
    modRoot = Path.GetDirectoryName(modRoot.TrimEnd('/', '\\')) ?? throw new DirectoryNotFoundException("No mod folder with About/About.xml found.");

ModContentPack content = PlayDataLoader.LoadAllPlayData(modRoot);
Console.WriteLine($"Loaded {content.Name} ({content.PackageId}) from {modRoot}");
Console.WriteLine("Mod classes: " + string.Join(", ", LoadedModManager.ModHandles.Select(m => m.GetType().FullName)));

Console.WriteLine("Defs by type:");
foreach (var group in GenTypes.AllTypes.Where(t => typeof(Def).IsAssignableFrom(t) && !t.IsAbstract)
             .Select(t => (t, defs: (System.Collections.IEnumerable)typeof(DefDatabase<>).MakeGenericType(t).GetProperty("AllDefs").GetValue(null)))
             .Select(x => (x.t.Name, names: x.defs.Cast<Def>().Select(d => d.defName).ToList()))
             .Where(x => x.names.Count > 0))
    Console.WriteLine($"  {group.Name} ({group.names.Count}): {string.Join(", ", group.names)}");

Console.WriteLine("Methods patched by Galvifen.relicweapons:");
foreach (var method in Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains("Galvifen.relicweapons")))
    Console.WriteLine($"  {method.DeclaringType.FullName}.{method.Name}");

Console.WriteLine("Weapon defs with the relic comp: " + string.Join(", ", DefDatabase<ThingDef>.AllDefs
    .Where(d => d.IsWeapon && d.comps != null && d.comps.Any(c => c.GetType().Name == "CompProperties_RelicWeapon")).Select(d => d.defName)));
