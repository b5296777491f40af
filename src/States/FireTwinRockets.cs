/*
 * Launches two rockets at once, one from each of the RocketLeft and RocketRight muzzles. Both
 * share one rotation that is held within FireAngle of the body's forward direction. Flashes play
 * on every copy, only the authority spawns projectiles, and the state returns to main after
 * BaseDuration scaled by attack speed.
 */
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace CommandoDrone.States {
    // Fires one FireTwinRocket projectile from each side launcher, aimed near the plane's nose.
    public class FireTwinRockets : EntityStates.BaseSkillState {
        public const float DamageCoefficient = 3f;
        private const float BaseDuration = 0.4f;

        public override void OnEnter() {
            base.OnEnter();
            // Computed once, so both rockets fly parallel; ForwardAim clamps an aim more than
            // FireAngle off the nose to that angle.
            Quaternion launchRotation = Util.QuaternionSafeLookRotation(PlaneFlyState.ForwardAim(this, GetAimRay().direction));

            foreach (string muzzleName in new[] { "RocketLeft", "RocketRight" }) {
                if (EntityStates.Drone.DroneWeapon.FireTwinRocket.muzzleEffectPrefab)
                    EffectManager.SimpleMuzzleFlash(EntityStates.Drone.DroneWeapon.FireTwinRocket.muzzleEffectPrefab, gameObject, muzzleName, false);

                // Uses continue rather than return, so the second muzzle's flash still plays on
                // non-authority copies.
                if (!isAuthority)
                    continue;

                Transform muzzle = FindModelChild(muzzleName);
                // Falls back to the body's core position when a muzzle child is missing; -1 as the
                // speed leaves the prefab's own speed.
                ProjectileManager.instance.FireProjectile(EntityStates.Drone.DroneWeapon.FireTwinRocket.projectilePrefab,
                    muzzle ? muzzle.position : characterBody.corePosition, launchRotation, gameObject,
                    damageStat * DamageCoefficient, EntityStates.Drone.DroneWeapon.FireTwinRocket.force, RollCrit(),
                    DamageColorIndex.Default, null, -1f, DamageTypeCombo.GenericSecondary);
            }
        }

        public override void FixedUpdate() {
            base.FixedUpdate();
            if (isAuthority && fixedAge >= BaseDuration / attackSpeedStat)
                outer.SetNextStateToMain();
        }

        public override EntityStates.InterruptPriority GetMinimumInterruptPriority() => EntityStates.InterruptPriority.Skill;
    }
}
