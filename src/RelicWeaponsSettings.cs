/*
 * The static fields hold the live setting values used across the mod. ExposeData saves and loads
 * them, and ResetToDefaults restores them. Default values appear in three places (the
 * initialisers, the Look defaults and ResetToDefaults), so a change to a default has to be made in
 * all three.
 */
using UnityEngine;
using Verse;
using RimWorld;

namespace RelicWeapons
{
    public class RelicWeaponsSettings : ModSettings
    {
        public static bool enabled = true;
        public static int tierThreshold1 = 10;
        public static int tierThreshold2 = 25;
        public static int tierThreshold3 = 50;
        public static int tierThreshold4 = 100;
        public static int tierThreshold5 = 200;
        public static bool bondingEnabled = true;
        public static int bondingKillThreshold = 15;
        /// <summary>
        /// A tier number from 1 to 5 on the settings slider.
        /// </summary>
        public static int epitaphMinTier = 4;
        /// <summary>
        /// A probability from 0 to 1, compared with Rand.Value when a weapon is made.
        /// </summary>
        public static float enchantSpawnChance = 0.15f;

        public override void ExposeData()
        {
            base.ExposeData();
            // When a key is missing from the saved file, the default given here is used.
            Scribe_Values.Look(ref enabled, "enabled", true);
            Scribe_Values.Look(ref tierThreshold1, "tierThreshold1", 10);
            Scribe_Values.Look(ref tierThreshold2, "tierThreshold2", 25);
            Scribe_Values.Look(ref tierThreshold3, "tierThreshold3", 50);
            Scribe_Values.Look(ref tierThreshold4, "tierThreshold4", 100);
            Scribe_Values.Look(ref tierThreshold5, "tierThreshold5", 200);
            Scribe_Values.Look(ref bondingEnabled, "bondingEnabled", true);
            Scribe_Values.Look(ref bondingKillThreshold, "bondingKillThreshold", 15);
            Scribe_Values.Look(ref epitaphMinTier, "epitaphMinTier", 4);
            Scribe_Values.Look(ref enchantSpawnChance, "enchantSpawnChance", 0.15f);
        }

        public static void ResetToDefaults()
        {
            // These values match the field initialisers and the ExposeData defaults.
            enabled = true;
            tierThreshold1 = 10;
            tierThreshold2 = 25;
            tierThreshold3 = 50;
            tierThreshold4 = 100;
            tierThreshold5 = 200;
            bondingEnabled = true;
            bondingKillThreshold = 15;
            epitaphMinTier = 4;
            enchantSpawnChance = 0.15f;
        }
    }
}
