/*
 * OnEnter picks the side nearer the aim and turns the ship's heading, then takes a target point
 * from a raycast up to 120 units, or 60 units along the aim on a miss. The target follows the aim
 * until the first cannon fires and is then frozen. Each step sets the hull roll from the target's
 * elevation, fires due cannons through muzzles named BroadsideRight1, BroadsideLeft2 and so on,
 * and after 0.7 + 2 × 0.15 + 0.4 = 1.4 s the authority returns to main. OnExit clears heading and
 * roll.
 */
using EntityStates;
using EntityStates.Toolbot;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace CommandoDrone.States
{
    // Broadside salvo: the ship turns its side to the target, rolls to aim the side cannons, then fires them one after another.
    public class FireBroadside : BaseSkillState
    {
        public const float DamageCoefficient = 5f;
        public const float Cooldown = 8f;
        public const int CannonsPerSide = 2;
        private const float TurnTime = 0.7f;
        private const float ShotInterval = 0.15f;
        private const float EndLag = 0.4f;
        private const float MaxRollDown = 60f;
        private const float MaxRollUp = 25f;
        private const float MaxTargetDistance = 120f;
        private const float CannonballSpeed = 90f;
        private const float CannonballGravity = 20f;
        private static FireGrenadeLauncher grenade;

        private GalleyFlyState ship;
        private bool rightSide;
        private Vector3 target;
        private int fired;

        public override void OnEnter()
        {
            base.OnEnter();
            if (grenade == null) grenade = (FireGrenadeLauncher)EntityStateCatalog.InstantiateState(typeof(FireGrenadeLauncher));
            characterBody.SetAimTimer(3f);
            ship = EntityStateMachine.FindByCustomName(gameObject, "Body")?.state as GalleyFlyState;

            // Turn the side nearer the aim towards the target.
            var flatAim = Vector3.ProjectOnPlane(GetAimRay().direction, Vector3.up);
            // True when the flattened aim has a non-negative component along the ship's right.
            rightSide = Vector3.Dot(transform.right, flatAim) >= 0f;
            // Rotating the aim by -90 degrees about up points the heading so the right side faces
            // the aim; +90 does the same for the left.
            if (ship != null) ship.heading = Quaternion.AngleAxis(rightSide ? -90f : 90f, Vector3.up) * flatAim;

            UpdateTarget();
        }

        private void UpdateTarget()
        {
            var ray = GetAimRay();
            target = Util.CharacterRaycast(gameObject, ray, out var hit, MaxTargetDistance, LayerIndex.CommonMasks.bullet, QueryTriggerInteraction.Ignore) ? hit.point : ray.GetPoint(60f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            if (fired == 0) UpdateTarget();

            // Roll the hull so the cannons point down (or up) at the target.
            var toTarget = target - transform.position;
            // Positive when the target is below. Example: 10 down and 10 across gives 45 degrees;
            // 30 down and 10 across gives 71.6, clamped to 60.
            var pitch = Mathf.Clamp(Mathf.Atan2(-toTarget.y, Vector3.ProjectOnPlane(toTarget, Vector3.up).magnitude) * Mathf.Rad2Deg, -MaxRollUp, MaxRollDown);
            // The sign flips by side, so both sides tilt their cannons the same way relative to
            // the target.
            if (ship != null) ship.roll = rightSide ? -pitch : pitch;

            // A loop rather than an if, so shots due at 0.7 s and 0.85 s both fire even if one
            // step covers both times.
            while (fired < CannonsPerSide && fixedAge >= TurnTime + fired * ShotInterval)
            {
                fired++;
                Fire((rightSide ? "BroadsideRight" : "BroadsideLeft") + fired);
            }

            if (isAuthority && fixedAge >= TurnTime + CannonsPerSide * ShotInterval + EndLag)
            {
                outer.SetNextStateToMain();
            }
        }

        private void Fire(string muzzleName)
        {
            Util.PlaySound(grenade.attackSoundString, gameObject);
            if (grenade.effectPrefab)
            {
                EffectManager.SimpleMuzzleFlash(grenade.effectPrefab, gameObject, muzzleName, false);
            }

            var muzzle = FindModelChild(muzzleName);
            // Sound and flash already played on every instance; the projectile itself is spawned
            // only by the authority, and only if the muzzle exists.
            if (!isAuthority || !muzzle) return;

            // Lob the ball so it arcs onto the target.
            var toTarget = target - muzzle.position;
            var flightTime = toTarget.magnitude / CannonballSpeed;
            // Raises the aim by half gravity times flight time squared: 90 units away gives 1 s
            // and 10 units of lift.
            var launch = toTarget + Vector3.up * (0.5f * CannonballGravity * flightTime * flightTime);
            ProjectileManager.instance.FireProjectile(new FireProjectileInfo
            {
                projectilePrefab = Cannonball.Prefab,
                position = muzzle.position,
                rotation = Util.QuaternionSafeLookRotation(launch),
                owner = gameObject,
                damage = damageStat * DamageCoefficient,
                force = 2000f,
                crit = RollCrit(),
                damageTypeOverride = DamageTypeCombo.GenericSecondary
            });
        }

        public override void OnExit()
        {
            if (ship != null)
            {
                ship.heading = default;
                ship.roll = 0f;
            }

            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }
}
