/*
 * Plays the grenade launcher sound and muzzle flash on every instance, and on the authority fires
 * a Cannonball projectile from the aim origin at nine times damage with a special damage type. The
 * state ends after BaseDuration divided by attack speed.
 */
using EntityStates;
using EntityStates.Toolbot;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace CommandoDrone.States
{
    // Straight main shot: the cannonball leaves along the crosshair line.
    public class FireCannonball : BaseSkillState
    {
        public const float DamageCoefficient = 9f;
        private const float BaseDuration = 0.6f;
        private const string MuzzleName = "CannonMuzzle";
        private static FireGrenadeLauncher grenade;

        public override void OnEnter()
        {
            base.OnEnter();
            if (grenade == null) grenade = (FireGrenadeLauncher)EntityStateCatalog.InstantiateState(typeof(FireGrenadeLauncher));
            // Keeps the body aiming for 2 s after the shot.
            base.characterBody.SetAimTimer(2f);

            Util.PlaySound(grenade.attackSoundString, gameObject);
            if (grenade.effectPrefab)
            {
                EffectManager.SimpleMuzzleFlash(grenade.effectPrefab, gameObject, MuzzleName, false);
            }

            if (!base.isAuthority)
            {
                return;
            }

            var ray = GetAimRay();
            ProjectileManager.instance.FireProjectile(new FireProjectileInfo
            {
                projectilePrefab = Cannonball.Prefab,
                position = ray.origin,
                rotation = Util.QuaternionSafeLookRotation(ray.direction),
                owner = gameObject,
                damage = damageStat * DamageCoefficient,
                force = 2000f,
                crit = RollCrit(),
                damageTypeOverride = DamageTypeCombo.GenericSpecial
            });
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            // Example: at attack speed 1.5 the state ends after 0.4 s.
            if (base.isAuthority && base.fixedAge >= BaseDuration / attackSpeedStat)
            {
                outer.SetNextStateToMain();
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // PrioritySkill is used here, the same as the broadside.
            return InterruptPriority.PrioritySkill;
        }
    }
}
