/*
 * A melee dash skill state for the drone. OnEnter fixes the dash direction from the aim, moves the
 * body onto its team's fake layer, switches the rigidbody to continuous collision, builds an
 * overlap attack from the shared Assaulter2 template and turns on the dash visuals. Each authority
 * physics step sweeps ahead and stops ignoring nothing: loot it meets stops colliding with the
 * drone, terrain makes the motion slide along it, velocity is set, and the attack fires. After
 * Duration the state returns to main, and OnExit restores the layer, loot collisions and collision
 * mode, turns the visuals off and damps the velocity.
 */
using EntityStates;
using EntityStates.Merc;
using RoR2;
using RoR2.Audio;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CommandoDrone.States
{
    public class CutlassDash : BaseSkillState
    {
        public const float DamageCoefficient = 4f;
        public const string HitBoxGroupName = "Cutlass";
        private const float Duration = 0.3f;
        private const float SpeedCoefficient = 6f;
        /// <summary>
        /// Overriding this changes the coefficient handed to InitMeleeOverlap in OnEnter.
        /// </summary>
        protected virtual float AttackDamageCoefficient => DamageCoefficient;
        /// <summary>
        /// Added to each sweep's length so a surface just past this step's travel is still caught.
        /// </summary>
        private const float SkinWidth = 0.1f;
        /// <summary>
        /// One Assaulter2 instance created on first use and shared by every dash; only its swing
        /// sound, hit effect and impact sound are read.
        /// </summary>
        private static Assaulter2 merc;
        // Loot colliders the dash has passed through; collisions with them are ignored until the dash ends.
        private readonly List<Collider> passedThrough = new List<Collider>();
        // The drone's own solid colliders, used to ignore collisions with passed-through loot.
        private Collider[] ownColliders = new Collider[0];
        private OverlapAttack attack;
        private int originalLayer;
        private CollisionDetectionMode originalCollisionMode;
        /// <summary>
        /// Taken once in OnEnter, so the dash keeps a straight line even if the aim moves during
        /// it.
        /// </summary>
        private Vector3 direction;

        public override void OnEnter()
        {
            base.OnEnter();
            if (merc == null) merc = (Assaulter2)EntityStateCatalog.InstantiateState(typeof(Assaulter2));
            Util.PlaySound(merc.beginSwingSoundString, gameObject);
            direction = GetAimRay().direction;
            // The dash moves on the team's fake layer so it passes through characters.
            originalLayer = gameObject.layer;
            gameObject.layer = LayerIndex.GetAppropriateFakeLayerForTeam(teamComponent.teamIndex).intVal;
            if (rigidbodyMotor)
            {
                ownColliders = rigidbodyMotor.rigid.GetComponentsInChildren<Collider>().Where(c => !c.isTrigger).ToArray();
                // The old mode is saved so OnExit can put it back; ContinuousDynamic keeps a fast
                // rigidbody from tunnelling through thin geometry.
                originalCollisionMode = rigidbodyMotor.rigid.collisionDetectionMode;
                rigidbodyMotor.rigid.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            }

            attack = InitMeleeOverlap(AttackDamageCoefficient, merc.hitEffectPrefab, GetModelTransform(), HitBoxGroupName);
            attack.damageType = DamageTypeCombo.GenericUtility;
            // Falls back to NetworkSoundEventIndex.Invalid when the template has no impact sound.
            attack.impactSound = merc.impactSound ? merc.impactSound.index : NetworkSoundEventIndex.Invalid;

            SetDashVisuals(true);
        }
        
        /// <summary>
        /// Sets the arm's lunge pose and every trail renderer under the model together; with no
        /// model it does nothing.
        /// </summary>
        private void SetDashVisuals(bool on)
        {
            var model = GetModelTransform();
            if (!model)
            {
                return;
            }
            
            var aimer = model.GetComponentInChildren<ArmAimer>();
            if (aimer)
            {
                aimer.lunging = on;
            }
            
            foreach (var trail in model.GetComponentsInChildren<TrailRenderer>())
            {
                trail.emitting = on;
            }
        }
        
        public override void FixedUpdate()
        {
            base.FixedUpdate();

            // Motion and attack run only on the authority; other instances just advance fixedAge.
            if (!isAuthority) return;

            var motion = direction * moveSpeedStat * SpeedCoefficient;
            // Example: move speed 7 times 6 is 42 units/s; over a 0.02 s step that is 0.84, plus
            // 0.1 skin gives a 0.94 sweep.
            var distance = motion.magnitude * Time.fixedDeltaTime + SkinWidth;

            var hits = rigidbodyMotor.rigid.SweepTestAll(motion.normalized, distance, QueryTriggerInteraction.Ignore);
            // Loot the sweep touches is flown through: collisions with it are ignored until the dash ends.
            foreach (var loot in hits.Select(h => h.collider).Where(IsLoot).Where(c => !passedThrough.Contains(c)))
            {
                // Listing the collider stops it from being handled twice and lets OnExit restore
                // its collisions.
                passedThrough.Add(loot);
                foreach (var own in ownColliders) Physics.IgnoreCollision(own, loot, true);
            }

            // Only terrain stops the dash; characters, hurt boxes and loot are passed through.
            var hit = hits.Where(h => h.distance > 0f).OrderBy(h => h.distance).FirstOrDefault(h => !h.collider.GetComponentInParent<CharacterBody>() && !h.collider.GetComponent<HurtBox>() && !IsLoot(h.collider));
            // Slide along the surface instead of stopping dead.
            if (hit.collider) motion = Vector3.ProjectOnPlane(motion, hit.normal);

            // Motor move vector and rigidbody velocity get the same motion, so the dash speed
            // takes effect this step.
            rigidbodyMotor.moveVector = motion;
            rigidbodyMotor.rigid.velocity = motion;

            // Fired on every step, so the hitbox sweeps the whole path of the dash.
            attack.Fire();

            if (fixedAge >= Duration)
            {
                outer.SetNextStateToMain();
            }
        }
        
        public override void OnExit()
        {
            // Undone first, so the drone collides with characters again from here on.
            gameObject.layer = originalLayer;
            // The Where skips loot destroyed during the dash, such as an opened barrel.
            foreach (var loot in passedThrough.Where(c => c))
            {
                foreach (var own in ownColliders.Where(c => c)) Physics.IgnoreCollision(own, loot, false);
            }
            if (rigidbodyMotor)
            {
                rigidbodyMotor.rigid.collisionDetectionMode = originalCollisionMode;
            }

            SetDashVisuals(false);
            // Keeps 20% of the speed, so a 42 units/s dash leaves 8.4 units/s of drift.
            if (isAuthority && rigidbodyMotor) rigidbodyMotor.rigid.velocity *= 0.2f;

            base.OnExit();
        }

        /// <summary>
        /// True when the collider sits under a chest, barrel, option chest or roulette chest
        /// component.
        /// </summary>
        private static bool IsLoot(Collider collider) => collider.GetComponentInParent<ChestBehavior>()
                                                        || collider.GetComponentInParent<BarrelInteraction>()
                                                        || collider.GetComponentInParent<OptionChestBehavior>()
                                                        || collider.GetComponentInParent<RouletteChestController>();
        
        /// <summary>
        /// Only Death-priority interrupts can cut the dash short.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}
