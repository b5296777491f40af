/*
 * Fires a single harpoon projectile along the aim, using FireSpear's sound, muzzle flash and
 * force. Sound, flash and arm recoil play on every copy, while only the authority launches the
 * projectile at Speed for twice damageStat. FixedUpdate returns to main once BaseDuration, scaled
 * by attack speed, has passed.
 */
using EntityStates;
using EntityStates.Toolbot;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace CommandoDrone.States {
    // Single harpoon projectile using FireSpear's sound, muzzle flash and force.
    public class FireHarpoon : BaseSkillState {
        public const float DamageCoefficient = 2f;
        private const float BaseDuration = 1f;
        private const float Speed = 120f;
        private const string MuzzleName = "Muzzle";

        // One instantiated FireSpear supplies the firing values.
        private static FireSpear rebar;

        public override void OnEnter() {
            base.OnEnter();
            // Created on the first entry and, being static, shared by every later entry, so its
            // fields are read without building a new state each shot.
            rebar ??= (FireSpear)EntityStateCatalog.InstantiateState(typeof(FireSpear));

            Util.PlaySound(rebar.fireSoundString, gameObject);
            if (rebar.muzzleFlashPrefab)
                EffectManager.SimpleMuzzleFlash(rebar.muzzleFlashPrefab, gameObject, MuzzleName, false);

            Transform modelTransform = GetModelTransform();
            ArmAimer aimer = modelTransform ? modelTransform.GetComponentInChildren<ArmAimer>() : null;
            if (aimer) aimer.Recoil();

            if (!isAuthority)
                return;

            Ray aimRay = GetAimRay();
            Transform muzzle = FindModelChild(MuzzleName);
            // Falls back to the aim ray origin when the model has no Muzzle child; the rotation
            // always follows the aim direction, not the muzzle's facing.
            ProjectileManager.instance.FireProjectile(GalleyProjectiles.Harpoon,
                muzzle ? muzzle.position : aimRay.origin, Util.QuaternionSafeLookRotation(aimRay.direction),
                gameObject, damageStat * DamageCoefficient, rebar.force, RollCrit(),
                DamageColorIndex.Default, null, Speed, DamageTypeCombo.GenericPrimary);
        }

        public override void FixedUpdate() {
            base.FixedUpdate();
            // At attack speed 2 the state ends after 0.5 s.
            if (isAuthority && fixedAge >= BaseDuration / attackSpeedStat)
                outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }
}
