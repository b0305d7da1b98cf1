/*
 * The mod's entry point loads the saved settings, applies the assembly's attribute-based Harmony
 * patches, and patches the shield-breaker target by hand when it can be resolved. The settings
 * page draws a scrolling list whose widgets read and write the static fields of
 * RelicWeaponsSettings directly, so any change applies at once to every piece of code that reads
 * those fields.
 */
using System.Reflection;
using HarmonyLib;
using RelicWeapons.Patches;
using UnityEngine;
using Verse;

namespace RelicWeapons
{
    public class RelicWeaponsMod : Mod
    {
        /// <summary>
        /// This holds the instance from GetSettings. Loading it runs ExposeData, which fills the
        /// static fields that the rest of the code reads.
        /// </summary>
        public static RelicWeaponsSettings Settings;
        /// <summary>
        /// The scroll position is kept between frames, because the settings window is redrawn every
        /// frame.
        /// </summary>
        private Vector2 _scrollPosition;

        public RelicWeaponsMod(ModContentPack content) : base(content)
        {
            Settings = GetSettings<RelicWeaponsSettings>();
            var harmony = new Harmony("Galvifen.relicweapons");
            // This applies every [HarmonyPatch] class in the assembly, including the
            // hunter-injection and weapon-spawn postfixes.
            harmony.PatchAll(Assembly.GetExecutingAssembly());

            // The shield patch is resolved at runtime and applied separately. If no target is
            // found, only that enchantment is disabled; the other patches stay active.
            var shieldPatchTarget = Patch_ShieldBreaker.GetTargetMethod();
            if (shieldPatchTarget != null)
                harmony.Patch(shieldPatchTarget,
                    prefix: new HarmonyMethod(typeof(Patch_ShieldBreaker), nameof(Patch_ShieldBreaker.Prefix)));
            else
                Log.Warning("[RelicWeapons] Apparel_ShieldBelt not found — ShieldBreaker enchantment will have no effect.");
        }

        public override string SettingsCategory() => "Relic Weapons";

        public override void DoSettingsWindowContents(Rect inRect)
        {
            // The content height is fixed at 700. The 16 pixels are left free for the vertical
            // scroll bar.
            var viewRect = new Rect(0f, 0f, inRect.width - 16f, 700f);
            Widgets.BeginScrollView(inRect, ref _scrollPosition, viewRect);

            var listing = new Listing_Standard();
            listing.Begin(viewRect);

            listing.CheckboxLabeled(
                "Enable Relic Weapons",
                ref RelicWeaponsSettings.enabled,
                "Toggle the relic weapon system on or off.");

            listing.Gap(12f);
            listing.Label("<color=#CC3333>━━━  Kill Thresholds  ━━━</color>");
            listing.Label($"<color=#AAAAAA>Tier 1 — Blooded:</color>  {RelicWeaponsSettings.tierThreshold1} kills");
            // Slider values are floats and the cast truncates them. Each tier has its own
            // independent range, so nothing here keeps the thresholds in increasing order.
            RelicWeaponsSettings.tierThreshold1 = (int)listing.Slider(RelicWeaponsSettings.tierThreshold1, 1, 50);

            listing.Label($"<color=#55CC55>Tier 2 — Proven:</color>  {RelicWeaponsSettings.tierThreshold2} kills");
            RelicWeaponsSettings.tierThreshold2 = (int)listing.Slider(RelicWeaponsSettings.tierThreshold2, 5, 100);

            listing.Label($"<color=#5588FF>Tier 3 — Veteran:</color>  {RelicWeaponsSettings.tierThreshold3} kills");
            RelicWeaponsSettings.tierThreshold3 = (int)listing.Slider(RelicWeaponsSettings.tierThreshold3, 10, 200);

            listing.Label($"<color=#FFCC44>Tier 4 — Legendary:</color>  {RelicWeaponsSettings.tierThreshold4} kills");
            RelicWeaponsSettings.tierThreshold4 = (int)listing.Slider(RelicWeaponsSettings.tierThreshold4, 25, 500);

            listing.Label($"<color=#CC55FF>Tier 5 — Mythic:</color>  {RelicWeaponsSettings.tierThreshold5} kills");
            RelicWeaponsSettings.tierThreshold5 = (int)listing.Slider(RelicWeaponsSettings.tierThreshold5, 50, 1000);

            listing.Gap(12f);
            listing.Label("<color=#CC3333>━━━  Bonding  ━━━</color>");
            listing.CheckboxLabeled(
                "Enable weapon bonding",
                ref RelicWeaponsSettings.bondingEnabled,
                "Whether pawns can form a bond with their relic weapon.");

            listing.Label($"Kills required to bond: {RelicWeaponsSettings.bondingKillThreshold}");
            RelicWeaponsSettings.bondingKillThreshold =
                (int)listing.Slider(RelicWeaponsSettings.bondingKillThreshold, 1, 100);

            listing.Gap(12f);
            listing.Label("<color=#CC3333>━━━  Epitaphs  ━━━</color>");
            // Shows the number together with its tier name, for example "4 (Legendary)".
            listing.Label($"Minimum tier for death epitaphs: {RelicWeaponsSettings.epitaphMinTier} ({TierName(RelicWeaponsSettings.epitaphMinTier)})");
            RelicWeaponsSettings.epitaphMinTier =
                (int)listing.Slider(RelicWeaponsSettings.epitaphMinTier, 1, 5);

            listing.Gap(12f);
            listing.Label("<color=#CC3333>━━━  Enchantments  ━━━</color>");
            // The stored value is a fraction, so 0.15 is shown as "15%".
            listing.Label($"Spawn enchantment chance: {RelicWeaponsSettings.enchantSpawnChance * 100f:F0}%");
            RelicWeaponsSettings.enchantSpawnChance =
                listing.Slider(RelicWeaponsSettings.enchantSpawnChance, 0f, 1f);

            listing.Gap(12f);
            // Defaults are written straight into the static fields and show on the next frame;
            // they are saved whenever the settings are next written.
            if (listing.ButtonText("Reset to Defaults"))
                RelicWeaponsSettings.ResetToDefaults();

            // The listing must be ended before the scroll view is closed, in the reverse order of
            // how they were opened.
            listing.End();
            Widgets.EndScrollView();
        }

        private static string TierName(int tier)
        {
            switch (tier)
            {
                case 1: return "Blooded";
                case 2: return "Proven";
                case 3: return "Veteran";
                case 4: return "Legendary";
                case 5: return "Mythic";
                // Any tier outside 1–5 is labelled "None".
                default: return "None";
            }
        }
    }
}
