/*
 * An anchor-drop skill state for the galley ship. OnEnter finds the GalleyFlyState on the "Body"
 * state machine and aims at the crosshair point. Each authority step re-aims and steers the ship
 * horizontally towards the target at 1.5 times move speed until it is within 3 units or 3 s have
 * passed. Drop then fires the anchor projectile below the ship, and after EndLag the state returns
 * to main, with OnExit clearing the ship's steering.
 */
using EntityStates;
using EntityStates.Toolbot;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace CommandoDrone.States
{
    public class DropAnchor : BaseSkillState
    {
        public const float DamageCoefficient = 8f;
        public const float Cooldown = 10f;
        private const float MaxRunTime = 3f;
        private const float DropWithin = 3f;
        private const float RunSpeedMultiplier = 1.5f;
        private const float EndLag = 0.4f;
        private const float DropSpeed = 8f;
        private const float DropBelow = 3f;
        private const float MaxTargetDistance = 120f;
        private static FireGrenadeLauncher grenade;

        /// <summary>
        /// Null when the Body state is not a GalleyFlyState; every write to it is checked.
        /// </summary>
        private GalleyFlyState ship;
        private Vector3 target;
        /// <summary>
        /// Below zero means not dropped yet; Drop stores the fixedAge it fired at.
        /// </summary>
        private float droppedAt = -1f;

        public override void OnEnter()
        {
            base.OnEnter();
            if (grenade == null) grenade = (FireGrenadeLauncher)EntityStateCatalog.InstantiateState(typeof(FireGrenadeLauncher));
            ship = EntityStateMachine.FindByCustomName(gameObject, "Body")?.state as GalleyFlyState;
            UpdateTarget();
        }

        // The crosshair, where it lands: run along the aim until the ship is over it or MaxRunTime is up.
        private void UpdateTarget()
        {
            var ray = GetAimRay();
            if (Util.CharacterRaycast(gameObject, ray, out var hit, MaxTargetDistance, LayerIndex.CommonMasks.bullet, QueryTriggerInteraction.Ignore))
            {
                target = hit.point;
            }
            else if (fixedAge == 0f)
            {
                // With no hit on the first step the target is the current position, whose distance
                // 0 is within DropWithin, so the anchor drops at once; later misses keep the last
                // target.
                target = transform.position;
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority) return;

            if (droppedAt < 0f)
            {
                UpdateTarget();
                // Height is flattened out, so only horizontal distance counts towards the 3-unit
                // check.
                var toTarget = Vector3.ProjectOnPlane(target - transform.position, Vector3.up);
                if (toTarget.magnitude <= DropWithin || fixedAge >= MaxRunTime)
                {
                    Drop();
                    return;
                }

                if (ship != null) ship.move = toTarget.normalized * (moveSpeedStat * RunSpeedMultiplier);
            }
            else if (fixedAge >= droppedAt + EndLag)
            {
                outer.SetNextStateToMain();
            }
        }

        private void Drop()
        {
            droppedAt = fixedAge;
            if (ship != null) ship.move = default;
            Util.PlaySound(grenade.attackSoundString, gameObject);
            // Spawned 3 units below the ship facing down, with force 4000 and speed overridden to
            // DropSpeed.
            ProjectileManager.instance.FireProjectile(GalleyProjectiles.Anchor, transform.position + Vector3.down * DropBelow, Util.QuaternionSafeLookRotation(Vector3.down, transform.forward), gameObject, damageStat * DamageCoefficient, 4000f, RollCrit(), DamageColorIndex.Default, null, DropSpeed, DamageTypeCombo.GenericUtility);
        }

        public override void OnExit()
        {
            if (ship != null) ship.move = default;
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }
}
