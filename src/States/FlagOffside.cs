/*
 * Throws the referee's flag as a projectile along the aim with Assaulter2's swing sound. The arms
 * lunge and the held flag is hidden right away. FixedUpdate ends the lunge after a fixed time and
 * shows the flag again at a share of the attack-speed-scaled duration. Only the authority spawns
 * the projectile and leaves the state. OnExit restores both arm settings, so an interrupted throw
 * does not leave the flag hidden.
 */
using EntityStates.Merc;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace CommandoDrone.States {
    // Throws the referee's flag as a projectile, with Assaulter2's swing sound.
    public class FlagOffside : EntityStates.BaseSkillState {
        public const float DamageCoefficient = 2.5f;
        public const float Range = 45f;
        private const float BaseDuration = 1.5f;
        private const float ThrowSpeed = 100f;
        private const float ArmUpTime = 0.4f;
        /// <summary>
        /// Share of the duration after which the held flag reappears.
        /// </summary>
        private const float EmptyHandShare = 0.7f;
        private const string MuzzleName = "Muzzle";

        // Supplies the swing sound.
        private static Assaulter2 merc;

        // Arm aimer whose held flag is hidden during the throw.
        private ArmAimer arms;
        private float duration;

        public override void OnEnter() {
            base.OnEnter();
            // Shared across entries and created only on the first one.
            merc ??= (Assaulter2)EntityStateCatalog.InstantiateState(typeof(Assaulter2));
            duration = BaseDuration / attackSpeedStat;
            Util.PlaySound(merc.beginSwingSoundString, gameObject);

            // Arms lunge and hide the held flag while throwing.
            Transform modelTransform = GetModelTransform();
            arms = modelTransform ? modelTransform.GetComponentInChildren<ArmAimer>() : null;
            if (arms) {
                arms.lunging = true;
                arms.ShowHeld(false);
            }

            if (!isAuthority)
                return;

            Ray aimRay = GetAimRay();
            Transform muzzle = FindModelChild(MuzzleName);
            // Zero force, so the flag applies no knockback; its speed is fixed at ThrowSpeed.
            ProjectileManager.instance.FireProjectile(Referee.Flag,
                muzzle ? muzzle.position : aimRay.origin, Util.QuaternionSafeLookRotation(aimRay.direction),
                gameObject, damageStat * DamageCoefficient, 0f, RollCrit(),
                DamageColorIndex.Default, null, ThrowSpeed, DamageTypeCombo.GenericPrimary);
        }

        public override void FixedUpdate() {
            base.FixedUpdate();
            // The lunge ends after ArmUpTime; the flag shows again late in the throw.
            if (arms && fixedAge >= ArmUpTime)
                arms.lunging = false;
            // At attack speed 1, the flag reappears at 1.05 s of a 1.5 s throw. The lunge ends at
            // 0.4 s regardless of attack speed, so at attack speed 3 the flag returns at 0.35 s,
            // before the lunge has ended.
            if (arms && fixedAge >= duration * EmptyHandShare)
                arms.ShowHeld(true);
            if (!isAuthority || fixedAge < duration)
                return;
            outer.SetNextStateToMain();
        }

        public override void OnExit() {
            // Both settings are reset here too, because an interrupt can exit the state before
            // FixedUpdate reaches either time.
            if (arms) { arms.lunging = false; arms.ShowHeld(true); }
            base.OnExit();
        }

        public override EntityStates.InterruptPriority GetMinimumInterruptPriority() => EntityStates.InterruptPriority.Skill;
    }
}
