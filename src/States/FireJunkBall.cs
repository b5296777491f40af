/*
 * Throws a projectile on a ballistic arc toward the point the aim ray hits, or toward the point 80
 * units along the ray if it hits nothing. OnEnter starts the animation and sets the duration.
 * FixedUpdate fires once at CommandFireJunk's fireTime share of that duration and ends the state
 * when the full duration is reached. Fire keeps a fixed horizontal speed and solves for the
 * vertical speed that lands on the target. The virtual members let subclasses swap the payload,
 * damage, damage type and horizontal speed while keeping this timing and arc.
 */
using EntityStates.Drone.Command;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace CommandoDrone.States {
    // Lobs CommandFireJunk's projectile in an arc toward the aimed point.
    public class FireJunkBall : EntityStates.BaseSkillState {
        public const float DamageCoefficient = 3f;
        private const float MaxTargetDistance = 80f;
        // Length of the firing animation before attack speed.
        private const float OpenAnimationLength = 2f;

        // Firing values borrowed from CommandFireJunk.
        private static CommandFireJunk vanilla;

        // Firing animation length, scaled by attack speed.
        private float duration;
        /// <summary>
        /// Ensures Fire runs only once, even though fixedAge stays past the fire time on every
        /// later tick.
        /// </summary>
        private bool hasFired;

        // Lob payload; subclasses swap in other projectiles and values on the same arc.
        protected virtual GameObject Projectile => vanilla.projectilePrefab;
        protected virtual float Damage => DamageCoefficient;
        protected virtual DamageTypeCombo DamageType => DamageTypeCombo.GenericPrimary;
        protected virtual float HorizontalSpeed => vanilla.projectileSpeed;

        public override void OnEnter() {
            base.OnEnter();
            // Shared across entries and created only on the first one.
            vanilla ??= (CommandFireJunk)EntityStateCatalog.InstantiateState(typeof(CommandFireJunk));
            duration = OpenAnimationLength / attackSpeedStat;
            PlayAnimation("Gesture, Override", "BombsAway", "Surprise.playbackRate", duration);
        }

        public override void FixedUpdate() {
            base.FixedUpdate();
            // Example: with a fireTime share of 0.5 at attack speed 1, the throw happens at 1 s of
            // the 2 s state.
            if (!hasFired && fixedAge >= duration * vanilla.fireTime) {
                hasFired = true;
                Fire();
            }
            if (isAuthority && fixedAge >= duration)
                outer.SetNextStateToMain();
        }

        private void Fire() {
            EffectManager.SimpleMuzzleFlash(vanilla.effectPrefab, gameObject, vanilla.muzzleString, false);
            Util.PlaySound(vanilla.fireSoundString, gameObject);
            if (!isAuthority)
                return;

            Ray aimRay = GetAimRay();
            Transform muzzle = FindModelChild(vanilla.muzzleString);
            Vector3 origin = muzzle ? muzzle.position : aimRay.origin;
            // A hit on a character or the world gives the landing point; with no hit within range,
            // the arc aims at the point MaxTargetDistance along the ray.
            Vector3 target = Util.CharacterRaycast(gameObject, aimRay, out RaycastHit hit,
                MaxTargetDistance, LayerIndex.CommonMasks.bullet, QueryTriggerInteraction.Ignore)
                ? hit.point : aimRay.GetPoint(MaxTargetDistance);

            Vector3 toTarget = target - origin;
            Vector2 flat = new Vector2(toTarget.x, toTarget.z);
            // The floor prevents division by zero when the target is straight above or below; the
            // flat components then become zero, and the launch is purely vertical.
            float distance = Mathf.Max(flat.magnitude, 0.01f);
            float horizontalSpeed = HorizontalSpeed;
            // Flight time is the horizontal distance divided by the horizontal speed; for example
            // 40 units at 20 u/s gives 2 s, and the vertical speed is chosen to rise or fall toY
            // within that time under gravity.
            float verticalSpeed = Trajectory.CalculateInitialYSpeed(distance / horizontalSpeed, toTarget.y);
            Vector3 launchVelocity = new Vector3(flat.x / distance * horizontalSpeed, verticalSpeed,
                flat.y / distance * horizontalSpeed);

            // The look rotation carries the launch direction and the speed is its magnitude, so
            // the projectile starts with exactly launchVelocity.
            ProjectileManager.instance.FireProjectile(Projectile, origin,
                Util.QuaternionSafeLookRotation(launchVelocity), gameObject,
                damageStat * Damage, vanilla.force, RollCrit(),
                DamageColorIndex.Default, null, launchVelocity.magnitude, DamageType);
        }

        public override EntityStates.InterruptPriority GetMinimumInterruptPriority() => EntityStates.InterruptPriority.Skill;
    }
}
