/*
 * A single-shot pistol skill state. OnEnter sets a 2 s aim timer, plays the arm recoil and calls
 * Fire, which lazily creates a shared FireSidearmResetRevolver template, plays its sound and
 * flash, and on the authority fires one bullet with no falloff at Damage times the damage stat.
 * The state ends after Duration divided by attack speed. The virtual Damage, Duration and Fire
 * members let a derived state change the shot, its damage or its length.
 */
using EntityStates;
using EntityStates.Bandit2.Weapon;
using RoR2;
using UnityEngine;

namespace CommandoDrone.States
{
    public class FireFlintlock : BaseSkillState
    {
        public const float DamageCoefficient = 2f;
        private const float BaseDuration = 1f;
        private const string MuzzleName = "Muzzle";
        private static FireSidearmResetRevolver revolver;
        
        /// <summary>
        /// Overriding this changes the multiplier Fire applies to damageStat.
        /// </summary>
        protected virtual float Damage => DamageCoefficient;
        /// <summary>
        /// Example: 1 s at attack speed 1.5 ends the state after about 0.67 s.
        /// </summary>
        protected virtual float Duration => BaseDuration;

        public override void OnEnter()
        {
            base.OnEnter();
            
            base.characterBody.SetAimTimer(2f);

            var model = GetModelTransform();
            var aimer = model ? model.GetComponentInChildren<ArmAimer>() : null;
            if (aimer)
            {
                aimer.Recoil();
            }
            
            Fire();
        }

        protected virtual void Fire()
        {
            // The template is created here, not in OnEnter, so an override of Fire that skips this
            // method must not read revolver before it exists.
            if (revolver == null) revolver = (FireSidearmResetRevolver)EntityStateCatalog.InstantiateState(typeof(FireSidearmResetRevolver));
            Util.PlaySound(revolver.attackSoundString, gameObject);
            if (revolver.effectPrefab)
            {
                EffectManager.SimpleMuzzleFlash(revolver.effectPrefab, gameObject, MuzzleName, false);
            }

            if (!base.isAuthority)
            {
                return;
            }

            var ray = GetAimRay();
            new BulletAttack
            {
                owner = gameObject,
                weapon = gameObject,
                origin = ray.origin,
                aimVector = ray.direction,
                muzzleName = MuzzleName,
                damage = damageStat * Damage,
                force = revolver.force,
                radius = revolver.bulletRadius,
                falloffModel = BulletAttack.FalloffModel.None,
                smartCollision = true,
                tracerEffectPrefab = revolver.tracerEffectPrefab,
                hitEffectPrefab = revolver.hitEffectPrefab,
                isCrit = RollCrit(),
                damageType = DamageTypeCombo.GenericPrimary
            }.Fire();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            if (base.isAuthority && base.fixedAge >= Duration / attackSpeedStat)
            {
                outer.SetNextStateToMain();
            }
        }
        
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }
}
