/*
 * Fires a burst of bullets along the aim using the stock turret's firing values. OnEnter works out
 * the shot count, the spacing and the total hold time, then fires the first shot at once.
 * FixedUpdate fires the rest as fixedAge reaches each shot's scheduled time. Sound, muzzle flash
 * and arm recoil play on every copy of the state, but only the authority builds the BulletAttack
 * and returns the machine to main. Subclasses change the count through BurstMultiplier and each
 * shot's direction through AimDirection.
 */
using EntityStates.Drone.DroneWeapon;
using RoR2;
using UnityEngine;

namespace CommandoDrone.States {
    // Fires FireTurret's bullet count as one rapid burst.
    public class FireGunBurst : EntityStates.BaseSkillState {
        /// <summary>
        /// Floor on the hold time before attack speed is applied; while it is zero, holdFor alone
        /// sets the duration.
        /// </summary>
        internal static float DroneGunCooldown;
        // Multiplies FireTurret's bullet count; 1 fires a single burst.
        protected virtual int BurstMultiplier => 1;

        /// <summary>
        /// Applied to every shot's aim direction; the base version passes the aim through
        /// unchanged.
        /// </summary>
        protected virtual Vector3 AimDirection(Vector3 aim) => aim;

        private int shotCount;
        private float shotInterval;
        private float duration;
        private int shotsFired;

        public override void OnEnter() {
            base.OnEnter();
            // Max(1, …) keeps at least one shot per multiplier even if bulletCount is zero or
            // negative; a bulletCount of 4 with a multiplier of 2 gives 8 shots.
            shotCount = Mathf.Max(1, EntityStates.Drone.DroneWeapon.FireTurret.bulletCount) * BurstMultiplier;
            shotInterval = EntityStates.Drone.DroneWeapon.FireTurret.durationBetweenShots / attackSpeedStat;
            float holdFor = EntityStates.Drone.DroneWeapon.FireTurret.durationBetweenShots * (shotCount - 1)
                          + EntityStates.Drone.DroneWeapon.FireTurret.baseDuration;
            // Example: spacing 0.1, 4 shots and baseDuration 1 give holdFor 0.3 + 1 = 1.3; at
            // attack speed 2 that becomes 0.65 s, unless DroneGunCooldown is larger.
            duration = Mathf.Max(holdFor, DroneGunCooldown) / attackSpeedStat;
            characterBody.SetAimTimer(2f);
            // This first shot sets shotsFired to 1, so FixedUpdate's schedule continues with shot
            // index 1 at one interval.
            FireBullet();
        }

        public override void FixedUpdate() {
            base.FixedUpdate();
            // Shot n (counting from 0) is due at n × shotInterval; the loop catches up on every
            // shot that fell due within a single tick, so none is dropped.
            while (shotsFired < shotCount && fixedAge >= shotsFired * shotInterval)
                FireBullet();
            // Non-authority copies always stop here; the authority waits until every shot is out
            // and the duration has passed.
            if (!isAuthority || shotsFired < shotCount || fixedAge < duration)
                return;
            outer.SetNextStateToMain();
        }

        private void FireBullet() {
            shotsFired++;
            Util.PlaySound(EntityStates.Drone.DroneWeapon.FireTurret.attackSoundString, gameObject);
            if (EntityStates.Drone.DroneWeapon.FireTurret.effectPrefab)
                EffectManager.SimpleMuzzleFlash(EntityStates.Drone.DroneWeapon.FireTurret.effectPrefab, gameObject, "Muzzle", false);

            Transform modelTransform = GetModelTransform();
            ArmAimer aimer = modelTransform ? modelTransform.GetComponentInChildren<ArmAimer>() : null;
            if (aimer) aimer.Recoil();

            // Effects above run on every copy; only the authority's bullet deals damage.
            if (!isAuthority)
                return;

            Ray aimRay = GetAimRay();
            new BulletAttack {
                owner = gameObject,
                weapon = gameObject,
                origin = aimRay.origin,
                aimVector = AimDirection(aimRay.direction),
                minSpread = EntityStates.Drone.DroneWeapon.FireTurret.minSpread,
                maxSpread = EntityStates.Drone.DroneWeapon.FireTurret.maxSpread,
                radius = 0.5f,
                smartCollision = true,
                damage = EntityStates.Drone.DroneWeapon.FireTurret.damageCoefficient * damageStat,
                force = EntityStates.Drone.DroneWeapon.FireTurret.force,
                tracerEffectPrefab = EntityStates.Drone.DroneWeapon.FireTurret.tracerEffectPrefab,
                muzzleName = "Muzzle",
                hitEffectPrefab = EntityStates.Drone.DroneWeapon.FireTurret.hitEffectPrefab,
                isCrit = RollCrit(),
                damageType = DamageTypeCombo.GenericPrimary,
            }.Fire();
        }

        public override EntityStates.InterruptPriority GetMinimumInterruptPriority() => EntityStates.InterruptPriority.Skill;
    }
}
