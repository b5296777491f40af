/*
 * Fires one hitscan shot along the aim with FireSpear's sound, flash, radius, force, tracer and
 * hit effect, dealing five times damageStat as secondary damage. Effects play on every copy, only
 * the authority fires the bullet, and FixedUpdate returns to main after BaseDuration scaled by
 * attack speed.
 */
using EntityStates;
using EntityStates.Toolbot;
using RoR2;
using UnityEngine;

namespace CommandoDrone.States {
    // Single long-range bullet using FireSpear's sound, flash, tracer and hit effect.
    public class FireSniperShot : BaseSkillState {
        public const float DamageCoefficient = 5f;
        private const float BaseDuration = 0.5f;
        private const float MaxDistance = 1000f;
        private const string MuzzleName = "SniperMuzzle";

        // One instantiated FireSpear supplies the firing values.
        private static FireSpear rebar;

        public override void OnEnter() {
            base.OnEnter();
            // Shared across entries and created only on the first one.
            rebar ??= (FireSpear)EntityStateCatalog.InstantiateState(typeof(FireSpear));

            Util.PlaySound(rebar.fireSoundString, gameObject);
            if (rebar.muzzleFlashPrefab)
                EffectManager.SimpleMuzzleFlash(rebar.muzzleFlashPrefab, gameObject, MuzzleName, false);

            if (!isAuthority)
                return;

            Ray aimRay = GetAimRay();
            // The bullet starts at the aim origin, and SniperMuzzle is used only for the tracer.
            // Because the stopper mask is world-only, characters in the path do not stop it. With
            // no falloff, it deals full damage out to 1000 units.
            new BulletAttack {
                owner = gameObject,
                weapon = gameObject,
                origin = aimRay.origin,
                aimVector = aimRay.direction,
                muzzleName = MuzzleName,
                damage = damageStat * DamageCoefficient,
                force = rebar.force,
                radius = rebar.bulletRadius,
                maxDistance = MaxDistance,
                stopperMask = LayerIndex.world.mask,
                falloffModel = BulletAttack.FalloffModel.None,
                smartCollision = true,
                tracerEffectPrefab = rebar.tracerEffectPrefab,
                hitEffectPrefab = rebar.hitEffectPrefab,
                isCrit = RollCrit(),
                damageType = DamageTypeCombo.GenericSecondary,
            }.Fire();
        }

        public override void FixedUpdate() {
            base.FixedUpdate();
            // At attack speed 1 the state lasts 0.5 s; at attack speed 2 it lasts 0.25 s.
            if (isAuthority && fixedAge >= BaseDuration / attackSpeedStat)
                outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }
}
