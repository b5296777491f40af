/*
 * Throws a boomerang board along the aim, with a larger board at double damage on every third
 * throw, and keeps the skill unready while the board is out. A Combo component on the thrower
 * counts completed throws and remembers the live board and the throw time; BoardSkillDef reads it
 * to gate the skill. The state releases the board partway into its duration, and only the
 * authority spawns the projectile. On the server, Flight on the projectile halts it against walls
 * before letting it return, and it hides the held board on the owner's arms until the projectile
 * is destroyed.
 */
using EntityStates;
using EntityStates.Drifter;
using EntityStates.Merc;
using JetBrains.Annotations;
using RoR2;
using RoR2.Audio;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Events;

namespace CommandoDrone.States
{
	/// <summary>
	/// Throws the held board along the aim. Every third throw is a bigger, stronger
	/// board. Until the board is back, the skill is not ready.
	/// </summary>
	public class BoardBash : BaseSkillState
	{
		public const float DamageCoefficient = 1.5f;
		public const int FinisherEvery = 3;
		public const float FinisherMultiplier = 2f;
		public const float Range = 25f;
		public const float SwingAngle = 100f;
		internal const float ThrowSpeed = 60f;

		private const float WallLookAhead = 0.5f;
		private const float WallLinger = 0.5f;
		private const float WallStandOff = 0.3f;
		private const float SpawnWait = 1f;
		private const float BaseDuration = 0.8f;
		private const float ThrowShare = 0.15f;
		private const float ArmDownShare = 0.5f;
		private static Assaulter2 merc;
		private static BluntForceHit3 drifter;

		private ArmAimer arms;
		private Combo combo;
		private float duration;
		private bool thrown;
		private bool finisher;

		internal sealed class Combo : MonoBehaviour
		{
			internal int throws;
			internal GameObject board;

			/// <summary>
			/// True once no board object exists and more than a second has passed since the last
			/// throw; this covers the gap between Throw and the projectile's Start, which then
			/// resets thrownAt so only the missing board matters afterwards.
			/// </summary>
			internal bool HasBoard => !board && Time.time - thrownAt > SpawnWait;
			internal float thrownAt = float.NegativeInfinity;
		}

		internal sealed class Flight : MonoBehaviour
		{
			private ArmAimer arms;
			private BoomerangProjectile boomerang;
			private Rigidbody rigid;
			private float lingerLeft;

			private void FixedUpdate()
			{
				if (!UnityEngine.Networking.NetworkServer.active)
				{
					return;
				}

				// After a wall hit the board is pinned in place for WallLinger seconds, then the
				// boomerang component is enabled again so it resumes its flight.
				if (lingerLeft > 0f)
				{
					rigid.velocity = Vector3.zero;
					lingerLeft -= Time.fixedDeltaTime;
					if (lingerLeft <= 0f)
					{
						boomerang.enabled = true;
					}
					return;
				}

				if (!boomerang.canHitWorld)
				{
					return;
				}

				var velocity = rigid.velocity;
				// Casts one physics step of travel plus a half-unit margin ahead along the
				// velocity against world geometry, ignoring triggers; e.g. at ThrowSpeed 60 with a
				// 0.02 second step the ray reaches 1.7 units.
				if (!Physics.Raycast(transform.position, velocity, out var hit,
					velocity.magnitude * Time.fixedDeltaTime + WallLookAhead, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
				{
					return;
				}

				// Reports the wall hit to the boomerang, disables it so its own update no longer
				// runs, and parks the board slightly off the surface along the normal.
				boomerang.OnProjectileImpact(new ProjectileImpactInfo
				{
					estimatedPointOfImpact = hit.point, estimatedImpactNormal = hit.normal
				});
				boomerang.enabled = false;
				rigid.position = hit.point + hit.normal * WallStandOff;
				rigid.velocity = Vector3.zero;
				lingerLeft = WallLinger;
			}

			private void Start()
			{
				boomerang = GetComponent<BoomerangProjectile>();
				rigid = GetComponent<Rigidbody>();
				var strike = GetComponent<ProjectileOverlapAttack>();

				// Lets the board hit the same enemies again on its way back.
				boomerang.onFlyBack ??= new UnityEvent();
				boomerang.onFlyBack.AddListener(strike.ResetOverlapAttack);

				var owner = GetComponent<ProjectileController>().owner;
				if (!owner)
				{
					return;
				}
				var combo = owner.GetComponent<Combo>();
				if (combo)
				{
					combo.board = gameObject;
					// Clears the throw time now that the board exists, so from here on readiness
					// depends only on the board object.
					combo.thrownAt = float.NegativeInfinity;
				}

				var modelLocator = owner.GetComponent<ModelLocator>();
				arms = modelLocator && modelLocator.modelTransform ? modelLocator.modelTransform.GetComponentInChildren<ArmAimer>() : null;
				if (arms)
				{
					arms.ShowHeld(false);
				}
			}

			private void OnDestroy()
			{
				if (arms)
				{
					arms.ShowHeld(true);
				}
			}
		}

		/// <summary>
		/// Not ready while the board is still out.
		/// </summary>
		internal sealed class BoardSkillDef : SkillDef
		{
			/// <summary>
			/// Bodies without a Combo fall back to the normal readiness rules.
			/// </summary>
			public override bool IsReady([NotNull] GenericSkill skillSlot) =>
				base.IsReady(skillSlot) && (!skillSlot.GetComponent<Combo>() || skillSlot.GetComponent<Combo>().HasBoard);
		}

		public override void OnEnter()
		{
			base.OnEnter();
			if (merc == null)
			{
				merc = (Assaulter2)EntityStateCatalog.InstantiateState(typeof(Assaulter2));
			}
			if (drifter == null)
			{
				drifter = (BluntForceHit3)EntityStateCatalog.InstantiateState(typeof(BluntForceHit3));
			}

			// Attack speed shortens the whole state; e.g. at 2 attack speed it lasts 0.4 seconds,
			// releases at 0.06 and lowers the arm at 0.2.
			duration = BaseDuration / attackSpeedStat;
			var model = GetModelTransform();
			arms = model ? model.GetComponentInChildren<ArmAimer>() : null;
			combo = GetComponent<Combo>();
			// throws counts completed throws from zero, so counts 2, 5 and 8 are finishers: the
			// third, sixth and ninth throws.
			finisher = combo.throws % FinisherEvery == FinisherEvery - 1;
		}

		public override void FixedUpdate()
		{
			base.FixedUpdate();

			// Runs on every peer for the arm pose and sound, while only the authority spawns the
			// projectile.
			if (!thrown && fixedAge >= duration * ThrowShare)
			{
				thrown = true;
				if (arms)
				{
					arms.lunging = true;
					arms.ShowHeld(false);
				}
				Util.PlaySound(finisher ? drifter.beginSwingSoundString : merc.beginSwingSoundString, gameObject);

				if (isAuthority)
				{
					Throw();
				}
			}

			if (arms && fixedAge >= duration * ArmDownShare)
			{
				arms.lunging = false;
			}

			if (isAuthority && fixedAge >= duration)
			{
				outer.SetNextStateToMain();
			}
		}

		private void Throw()
		{
			// Records the throw so the skill stays unready until the projectile registers itself
			// as the board.
			combo.thrownAt = Time.time;

			var ray = GetAimRay();
			// Damage is 1.5 times the damage stat, or 3 times for the finisher board.
			ProjectileManager.instance.FireProjectile(
				finisher ? CoachSurvivor.BigBoard : CoachSurvivor.Board,
				ray.origin,
				Util.QuaternionSafeLookRotation(ray.direction),
				gameObject,
				damageStat * DamageCoefficient * (finisher ? FinisherMultiplier : 1f),
				0f,
				RollCrit(),
				speedOverride: ThrowSpeed,
				damageTypeOverride: DamageTypeCombo.GenericPrimary);
		}

		public override void OnExit()
		{
			// Interrupted before the throw: the board isn't lost.
			if (thrown)
			{
				combo.throws++;
			}
			if (arms)
			{
				arms.lunging = false;
				if (!thrown)
				{
					arms.ShowHeld(true);
				}
			}

			base.OnExit();
		}

		public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
	}
}
