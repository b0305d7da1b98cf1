/*
 * Checks, through the HostTest helpers, how the relic weapon component reacts in play. Kills
 * credited through KillBy or RegisterKill raise the kill count, tier, name and bond. Tier and rune
 * bonuses show up in shot reports, injuries, cooldowns and hediffs, tick-driven runes act after
 * DoSingleTick, and rune rolls respect rarity and weapon type. Each test starts from the fresh
 * game, map, settings and seed that the HostTest constructor sets up, arms a colonist at x 0 and
 * places enemies by x coordinate, so the distances in the assertions are those x values.
 */
using System.Linq;
using RelicWeapons;
using RimWorld;
using Verse;
using Xunit;

public class CombatTests : HostTest
{
    [Fact]
    public void KillsRaiseTierNameRuneAndBond()
    {
        Pawn hero = Colonist();
        Arm(hero, "MeleeWeapon_LongSword");
        // Fifteen kills pass the ten-kill Blooded mark named in the message, so Tier must be 1.
        // The kills must also have given the weapon a Common rune that is not ranged-only and
        // bonded it to the killer.
        for (int i = 0; i < 15; i++) KillBy(Enemy(), hero);
        CompRelicWeapon comp = Comp(hero);
        Assert.Equal(15, comp.KillCount);
        Assert.Equal(1, comp.Tier);
        Assert.NotNull(comp.RelicName);
        Assert.Equal(EnchantmentRarity.Common, comp.Enchantment.rarity);
        Assert.NotEqual(WeaponTypeFilter.Ranged, comp.Enchantment.weaponType);
        Assert.True(comp.IsBonded);
        Assert.Equal(hero.ThingID, comp.BondedPawnThingID);
        Assert.True(Said("has reached Blooded status! (10 kills)"));
    }

    [Fact]
    public void KillsCountNothingWhenDisabledOrWithoutAPawnKiller()
    {
        Pawn hero = Colonist();
        Arm(hero, "MeleeWeapon_LongSword");
        // A death with no damage info, and so no killer, must not count. After that, disabling the
        // mod must stop a kill by the hero from counting too, so the count stays 0.
        Enemy().Kill(null);
        RelicWeaponsSettings.enabled = false;
        KillBy(Enemy(), hero);
        Assert.Equal(0, Comp(hero).KillCount);
    }

    [Fact]
    public void TiersFollowTheSettingsThresholds()
    {
        Pawn hero = Colonist();
        Arm(hero, "MeleeWeapon_LongSword");
        // Nine kills stay below every default threshold, giving tier 0. Lowering tierThreshold3 to
        // 9 then yields tier 3 with no further kill, so the tier must follow the settings each
        // time it is read.
        for (int i = 0; i < 9; i++) Comp(hero).RegisterKill(hero);
        Assert.Equal(0, Comp(hero).Tier);
        RelicWeaponsSettings.tierThreshold3 = 9;
        Assert.Equal(3, Comp(hero).Tier);
        Assert.Equal("Veteran", Comp(hero).TierLabel);
    }

    [Fact]
    public void BonusesRiseWithEachTierDef()
    {
        Pawn hero = Colonist();
        Arm(hero, "Gun_Autopistol");
        float[] damage = new float[6], accuracy = new float[6], cooldown = new float[6];
        // The tier 0 entries stay at the arrays' default of 0, so each of tiers 1 to 5 must beat
        // the tier below on all three bonuses.
        for (int t = 1; t <= 5; t++)
        {
            Comp(hero).Debug_SetTier(t);
            (damage[t], accuracy[t], cooldown[t]) = (Comp(hero).DamageBonus, Comp(hero).AccuracyBonus, Comp(hero).CooldownReduction);
            Assert.True(damage[t] > damage[t - 1] && accuracy[t] > accuracy[t - 1] && cooldown[t] > cooldown[t - 1]);
        }
        // Tier 4 gives 0.25 damage, 0.20 accuracy and 0.15 cooldown reduction, compared to three
        // decimal places.
        Assert.Equal(0.25f, damage[4], 3);
        Assert.Equal(0.20f, accuracy[4], 3);
        Assert.Equal(0.15f, cooldown[4], 3);
    }

    [Fact]
    public void ShotsCarryTierDamageAccuracyAndCooldown()
    {
        Pawn hero = Colonist();
        Arm(hero, "Gun_Autopistol", "RE_SwiftNock", tier: 4);
        Pawn foe = Enemy(5);
        Verb verb = hero.equipment.PrimaryVerb;
        // The expected aim is 0.8 × 1.2 × 0.96^5 ≈ 0.783. Here 1.2 is one plus the tier-4 accuracy
        // bonus of 0.20, and the foe stands five cells away at x 5.
        Assert.Equal(0.8f * 1.2f * System.MathF.Pow(0.96f, 5), ShotReport.HitReportFor(hero, verb, foe).AimOnTargetChance, 3);
        while (Injury(foe) == 0) verb.TryStartCastOn(foe);
        // Shots can miss, so the loop above keeps casting until some injury lands, and that injury
        // must then total 12.
        Assert.Equal(12f, Injury(foe));
        // The 102-tick cooldown is cut by the tier-4 reduction of 0.15 and a further 0.12 from the
        // RE_SwiftNock rune: (int)(102 × 0.73) = 74.
        Assert.Equal((int)(102 * (1f - 0.15f - 0.12f)), hero.stances.cooldownTicksLeft);
    }

    [Fact]
    public void DeadReckoningAimsPerfectlyAndMeleeRunesSkipGuns()
    {
        Pawn hero = Colonist();
        Arm(hero, "Gun_Autopistol", "RE_DeadReckoning");
        // At tier 0 and 20 cells away, the expected chance is 0.8 × 1.15, with no 0.96 power as in
        // the five-cell case above.
        Assert.Equal(0.8f * 1.15f, ShotReport.HitReportFor(hero, hero.equipment.PrimaryVerb, Enemy(20)).AimOnTargetChance, 3);

        // A melee-only rune on a gun must not apply its effect, so once a hit lands the foe must
        // have no Hypothermia.
        Comp(hero).SetEnchantment(Def<EnchantmentDef>("RE_ChillingTouch"));
        Pawn foe = Enemy(1);
        while (Injury(foe) == 0) hero.equipment.PrimaryVerb.TryStartCastOn(foe);
        Assert.False(foe.health.hediffSet.HasHediff(Def<HediffDef>("Hypothermia")));
    }

    [Fact]
    public void MeleeHitsCarryTierAndRuneDamageAndHitEffects()
    {
        Pawn hero = Colonist();
        Arm(hero, "MeleeWeapon_LongSword", "RE_ChillingTouch", tier: 2);
        Pawn foe = Enemy();
        hero.equipment.PrimaryVerb.TryStartCastOn(foe);
        // A single tier-2 longsword hit with Chilling Touch must do 11 injury and leave
        // Hypothermia at severity 0.04.
        Assert.Equal(11f, Injury(foe), 3);
        Assert.Equal(0.04f, foe.health.hediffSet.GetFirstHediffOfDef(Def<HediffDef>("Hypothermia")).Severity, 3);

        Comp(hero).SetEnchantment(Def<EnchantmentDef>("RE_SerratedEdge"));
        Pawn other = Enemy();
        hero.equipment.PrimaryVerb.TryStartCastOn(other);
        // Serrated Edge on a fresh target must double the hit, to 28.
        Assert.Equal(14f * 2f, Injury(other), 3);
    }

    [Fact]
    public void BloodlustStacksOnOneTargetAndResetsOnAnother()
    {
        Pawn hero = Colonist();
        Arm(hero, "MeleeWeapon_LongSword", "RE_Bloodlust");
        Pawn a = Enemy(), b = Enemy();
        for (int i = 0; i < 3; i++) hero.equipment.PrimaryVerb.TryStartCastOn(a);
        Hediff stack = hero.health.hediffSet.GetFirstHediffOfDef(Def<HediffDef>("RE_Bloodlust_Epic_Stack"));
        // Three hits on the same target give 0.24, three stacks of 0.08. One hit on a different
        // target then resets the same hediff to a single stack.
        Assert.Equal(0.24f, stack.Severity, 3);
        hero.equipment.PrimaryVerb.TryStartCastOn(b);
        Assert.Equal(0.08f, stack.Severity, 3);
    }

    [Fact]
    public void BurstFireShieldBreakerAndDurableTemper()
    {
        Pawn hero = Colonist();
        ThingWithComps gun = Arm(hero, "Gun_Autopistol", "RE_BurstFire");
        Pawn foe = Enemy();
        // Burst Fire turns 10 bullet damage from the hero into 15 injury, 1.5 times the hit.
        foe.TakeDamage(new DamageInfo(DamageDefOf.Bullet, 10f, 0f, -1f, hero));
        Assert.Equal(15f, Injury(foe));

        var belt = (Apparel_ShieldBelt)ThingMaker.MakeThing(Def<ThingDef>("Apparel_ShieldBelt"));
        Pawn shielded = Enemy();
        shielded.apparel.Wear(belt);
        shielded.TakeDamage(new DamageInfo(DamageDefOf.Bullet, 10f, 0f, -1f, hero));
        // The shield belt absorbs the shot while the rune is Burst Fire, so there is no injury.
        Assert.Equal(0f, Injury(shielded));
        Comp(hero).SetEnchantment(Def<EnchantmentDef>("RE_ShieldBreaker"));
        // With Shield Breaker the same 10 damage gets through the belt, and the belt's energy must
        // read 90 afterwards.
        shielded.TakeDamage(new DamageInfo(DamageDefOf.Bullet, 10f, 0f, -1f, hero));
        Assert.Equal(10f, Injury(shielded));
        Assert.Equal(90f, belt.energy);

        // Without a rune the gun takes the full 4 deterioration. Durable Temper cuts it to 3, a
        // quarter less.
        Assert.Equal(4f, gun.TakeDamage(new DamageInfo(DamageDefOf.Deterioration, 4f)));
        Comp(hero).SetEnchantment(Def<EnchantmentDef>("RE_DurableTemper"));
        Assert.Equal(3f, gun.TakeDamage(new DamageInfo(DamageDefOf.Deterioration, 4f)));
    }

    [Fact]
    public void RagnarokBlastsAroundTheKillerButNotTheKiller()
    {
        Pawn hero = Colonist();
        Arm(hero, "MeleeWeapon_LongSword", "RE_Ragnarok");
        Pawn near = Enemy(2), far = Enemy(9);
        KillBy(Enemy(), hero);
        // The victim dies at x 1. The enemy at x 2 must take 25 from the blast, counted as 25 if
        // it died of it, while the one at x 9 and the killer take nothing.
        Assert.Equal(25f, near.Dead ? 25f : Injury(near));
        Assert.Equal(0f, Injury(far));
        Assert.Equal(0f, Injury(hero));
    }

    [Fact]
    public void SoulbreakerBreaksNearbyHostileMinds()
    {
        Pawn hero = Colonist();
        Arm(hero, "MeleeWeapon_LongSword", "RE_Soulbreaker");
        Pawn near = Enemy(4), far = Enemy(20);
        // Up to 30 kills are made, stopping as soon as the enemy at x 4 enters a mental state. The
        // one at x 20 must stay out of one, and the hero must gain psyfocus.
        for (int i = 0; i < 30 && !near.InMentalState; i++) KillBy(Enemy(1), hero);
        Assert.True(near.InMentalState);
        Assert.False(far.InMentalState);
        Assert.True(hero.psychicEntropy.CurrentPsyfocus > 0f);
    }

    [Fact]
    public void WarTranceAndReckoningAuraRunOnTicks()
    {
        Pawn hero = Colonist();
        Arm(hero, "MeleeWeapon_LongSword", "RE_WarTrance");
        // Cuts of severity 30 on every part except the head, followed by 30 ticks, must set off
        // War Trance.
        foreach (BodyPartRecord part in hero.health.parts.Where(p => p.label != "head"))
            hero.health.AddHediff(Def<HediffDef>("Cut"), part).Severity = 30f;
        for (int i = 0; i < 30; i++) Find.TickManager.DoSingleTick();
        Assert.True(hero.health.hediffSet.HasHediff(Def<HediffDef>("RE_WarTrance_Active")));

        Comp(hero).SetEnchantment(Def<EnchantmentDef>("RE_TheReckoning"));
        // A hundred kills raise the tier. Then 200 ticks must put dread on the enemy 5 cells away
        // but not on the one at 6, and must announce the Reckoning.
        for (int i = 0; i < 100; i++) Comp(hero).RegisterKill(hero);
        Pawn near = Enemy(5), far = Enemy(6);
        for (int i = 0; i < 200; i++) Find.TickManager.DoSingleTick();
        Assert.True(near.health.hediffSet.HasHediff(Def<HediffDef>("RE_ReckoningDread_Effect")));
        Assert.False(far.health.hediffSet.HasHediff(Def<HediffDef>("RE_ReckoningDread_Effect")));
        Assert.True(Said("The Reckoning is unleashed"));
    }

    [Fact]
    public void NamedRelicsShowTierNameAndHistory()
    {
        Pawn hero = Colonist();
        ThingWithComps sword = Arm(hero, "MeleeWeapon_LongSword", "RE_Sharpened");
        // A tier-0 relic keeps the plain label. After ten kills the label gains the Blooded tag
        // and relic name, and the flavor text shows the tier heading and the hero's kill count.
        Assert.Equal("steel longsword", sword.Label);
        for (int i = 0; i < 10; i++) KillBy(Enemy(), hero);
        Assert.Equal($"[Blooded] {Comp(hero).RelicName} (steel longsword)", sword.Label);
        Assert.Contains("--- Relic Weapon: Blooded ---", sword.DescriptionFlavor);
        Assert.Contains($"{hero.LabelShortCap} (10 kills)", sword.DescriptionFlavor);
    }

    [Fact]
    public void NewWeaponsGetARuneBySpawnChance()
    {
        ThingDef sword = Def<ThingDef>("MeleeWeapon_LongSword");
        // A spawn chance of 1 must give a rune when the weapon is made, and a chance of 0 must
        // give none.
        RelicWeaponsSettings.enchantSpawnChance = 1f;
        var made = (ThingWithComps)ThingMaker.MakeThing(sword, GenStuff.DefaultStuffFor(sword));
        Assert.NotNull(made.GetComp<CompRelicWeapon>().Enchantment);
        RelicWeaponsSettings.enchantSpawnChance = 0f;
        made = (ThingWithComps)ThingMaker.MakeThing(sword, GenStuff.DefaultStuffFor(sword));
        Assert.Null(made.GetComp<CompRelicWeapon>().Enchantment);
    }

    [Fact]
    public void RuneRollsKeepRarityAndWeaponType()
    {
        // Across 200 seeds, Common rolls for melee never give ranged-only runes, and Common rolls
        // for ranged never give melee-only runes. An Epic roll never falls below Epic in enum
        // order.
        for (int seed = 0; seed < 200; seed++)
        {
            Rand.Seed = seed;
            Assert.NotEqual(WeaponTypeFilter.Ranged, EnchantmentUtility.GetRandomEnchantment(EnchantmentRarity.Common, true).weaponType);
            Assert.NotEqual(WeaponTypeFilter.Melee, EnchantmentUtility.GetRandomEnchantment(EnchantmentRarity.Common, false).weaponType);
            Assert.True(EnchantmentUtility.GetRandomEnchantment(EnchantmentRarity.Epic).rarity >= EnchantmentRarity.Epic);
        }
    }
}
