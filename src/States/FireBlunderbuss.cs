/*
 * A shotgun skill state that borrows its sound, muzzle flash, tracer, hit effect, force and bullet
 * radius from one shared FireShotgun2 instance. Every instance plays the sound, flash and arm
 * recoil, but only the authority fires the pellets and records a recoil direction opposite the
 * aim. FixedUpdate then pushes the drone back for RecoilTime and ends after BaseDuration scaled by
 * attack speed.
 */
using EntityStates;
using EntityStates.Bandit2.Weapon;
using RoR2;
using UnityEngine;

namespace CommandoDrone.States
{
    public class FireBlunderbuss : BaseSkillState
    {
        public const float DamageCoefficient = 1f;
        public const int PelletCount = 8;
        public const float Cooldown = 2.5f;
        private const float BaseDuration = 0.6f;
        private const float Spread = 9f;
        private const float MaxDistance = 40f;
        private const float RecoilSpeed = 45f;
        private const float RecoilTime = 0.3f;
        private const string MuzzleName = "Muzzle";
        private static FireShotgun2 blast;

        private Vector3 recoilDirection;

        public override void OnEnter()
        {
            base.OnEnter();
            if (blast == null) blast = (FireShotgun2)EntityStateCatalog.InstantiateState(typeof(FireShotgun2));
            Util.PlaySound(blast.fireSoundString, gameObject);
            if (blast.muzzleFlashPrefab)
            {
                EffectManager.SimpleMuzzleFlash(blast.muzzleFlashPrefab, gameObject, MuzzleName, false);
            }

            var model = GetModelTransform();
            var aimer = model ? model.GetComponentInChildren<ArmAimer>() : null;
            if (aimer)
            {
                aimer.Recoil();
            }

            // Returning here leaves recoilDirection unset, which is fine because the recoil in
            // FixedUpdate also runs only on the authority.
            if (!isAuthority)
            {
                return;
            }

            var ray = GetAimRay();
            // Eight pellets spread up to 9 degrees, out to 40 units, with buckshot falloff.
            new BulletAttack
            {
                owner = gameObject,
                weapon = gameObject,
                origin = ray.origin,
                aimVector = ray.direction,
                muzzleName = MuzzleName,
                bulletCount = PelletCount,
                minSpread = 0f,
                maxSpread = Spread,
                damage = damageStat * DamageCoefficient,
                force = blast.force,
                radius = blast.bulletRadius,
                maxDistance = MaxDistance,
                falloffModel = BulletAttack.FalloffModel.Buckshot,
                smartCollision = true,
                tracerEffectPrefab = blast.tracerEffectPrefab,
                hitEffectPrefab = blast.hitEffectPrefab,
                isCrit = RollCrit(),
                damageType = DamageTypeCombo.GenericPrimary
            }.Fire();

            // The shot kicks the drone backwards.
            recoilDirection = -ray.direction;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            if (isAuthority && rigidbodyMotor && fixedAge < RecoilTime)
            {
                // Speed fades linearly: 45 at the start, 22.5 at 0.15 s, near 0 at 0.3 s.
                rigidbodyMotor.rigid.velocity = recoilDirection * RecoilSpeed * (1f - fixedAge / RecoilTime);
            }

            // At attack speed 2 this is 0.3 s, the same moment the recoil ends.
            if (isAuthority && fixedAge >= BaseDuration / attackSpeedStat)
            {
                outer.SetNextStateToMain();
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }
}
