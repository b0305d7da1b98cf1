// Stand-in for the game's attacks: verbs, shot reports and projectiles, plain working versions of
// only what the mod patches or calls. A shot hits by its report's chance and lands at once.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using RimWorld;

namespace Verse
{
    public abstract class Verb
    {
        public VerbProperties verbProps;
        public Thing caster;
        public ThingWithComps EquipmentSource;
        public Pawn CasterPawn => caster as Pawn;

        /// <summary>Casts once, then starts the caster's cooldown.</summary>
        public bool TryStartCastOn(LocalTargetInfo target)
        {
            bool result = TryCastShot(target);
            if (CasterPawn != null) CasterPawn.stances.cooldownTicksLeft = verbProps.AdjustedCooldownTicks(this, CasterPawn);
            return result;
        }

        protected abstract bool TryCastShot(LocalTargetInfo target);
    }

    public class Verb_Shoot : Verb
    {
        protected override bool TryCastShot(LocalTargetInfo target)
        {
            ShotReport report = ShotReport.HitReportFor(caster, this, target);
            if (Rand.Value >= report.AimOnTargetChance) return false;
            Projectile projectile = (Projectile)ThingMaker.MakeThing(verbProps.defaultProjectile);
            projectile.Launch(caster, target, EquipmentSource);
            return true;
        }
    }

    public abstract class Verb_MeleeAttack : Verb { }

    public class Verb_MeleeAttackDamage : Verb_MeleeAttack
    {
        protected override bool TryCastShot(LocalTargetInfo target)
        {
            foreach (DamageInfo dinfo in DamageInfosToApply(target))
                target.Thing.TakeDamage(dinfo);
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private IEnumerable<DamageInfo> DamageInfosToApply(LocalTargetInfo target) => new List<DamageInfo>
        {
            new DamageInfo(verbProps.meleeDamageDef ?? DamageDefOf.Blunt, verbProps.meleeDamageBaseAmount, 0f, -1f, caster)
        };
    }

    public class Projectile : ThingWithComps
    {
        protected Thing launcher;
        protected ThingWithComps equipment;

        public int DamageAmount { [MethodImpl(MethodImplOptions.NoInlining)] get => def.projectile.damageAmountBase; }

        public void Launch(Thing launcher, LocalTargetInfo target, ThingWithComps equipment)
        {
            this.launcher = launcher;
            this.equipment = equipment;
            Impact(target.Thing);
        }

        protected virtual void Impact(Thing hitThing)
        {
            hitThing?.TakeDamage(new DamageInfo(def.projectile.damageDef, DamageAmount, def.projectile.armorPenetrationBase, -1f, launcher));
            Destroy();
        }
    }

    /// <summary>Hit chance is the equipment's accuracy times a falloff of 4% per cell.</summary>
    public struct ShotReport
    {
        private float factorFromShooterAndDist;
        private float factorFromEquipment;

        public float AimOnTargetChance => System.Math.Min(1f, factorFromShooterAndDist * factorFromEquipment);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ShotReport HitReportFor(Thing caster, Verb verb, LocalTargetInfo target)
        {
            ShotReport report;
            report.factorFromShooterAndDist = (float)System.Math.Pow(0.96, caster.Position.DistanceTo(target.Cell));
            StatDef accuracy = DefDatabase<StatDef>.GetNamed("AccuracyTouch");
            report.factorFromEquipment = verb.EquipmentSource?.def.GetStatValueAbstract(accuracy) ?? 1f;
            return report;
        }
    }
}
