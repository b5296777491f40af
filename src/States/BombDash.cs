/*
 * Dashes the drone and drops bomblets evenly over the dash. OnEnter chooses the direction and
 * speed, from the move input for players or toward the AI's current enemy otherwise. On the
 * authority, FixedUpdate drives the rigidbody at that velocity each tick and fires however many
 * bombs are due by elapsed time. Subclasses can change the payload count and what each release
 * fires.
 */
using EntityStates;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Projectile;
using UnityEngine;

namespace CommandoDrone.States
{
	/// <summary>
	/// Commences the bombastic marching.
	/// </summary>
	public class BombDash : BaseSkillState
	{
		private static readonly GameObject bombPrefab = DroneSurvivor.Load<GameObject>(
		RoR2BepInExPack.GameAssetPathsBetter.RoR2_Base_Toolbot.CryoCanisterBombletsProjectile_prefab);

		public const int BombCount = 10;
		public const float BombDamageCoefficient = 1f;
		public const float Duration = 0.4f;
		public const float SpeedCoefficient = 5f;

		private const float AIRunHeight = 6f;

		private Vector3 dashDirection;
		private float dashSpeed;
		private int bombsDropped;

		protected virtual int PayloadCount => BombCount;

		public override void OnEnter()
		{
			base.OnEnter();
			// With no move input the dash follows the aim.
			dashDirection = inputBank.moveVector != Vector3.zero ? inputBank.moveVector.normalized : GetAimRay().direction;
			dashSpeed = characterBody.moveSpeed * SpeedCoefficient;

			var ai = characterBody.master ? characterBody.master.GetComponent<BaseAI>() : null;
			var focus = ai ? ai.currentEnemy.characterBody : null;
			if (!characterBody.isPlayerControlled && focus)
			{
				var toFocus = focus.corePosition + Vector3.up * AIRunHeight - transform.position;
				dashDirection = toFocus.normalized;
				// Aims at a point above the AI's enemy with speed of twice the distance over the
				// duration; e.g. 20 units away gives 100 units per second, covering 40 units in
				// 0.4 seconds and so overshooting the point.
				dashSpeed = 2f * toFocus.magnitude / Duration;
			}
		}

		public override void FixedUpdate()
		{
			base.FixedUpdate();
			if (!isAuthority)
			{
				return;
			}

			var velocity = dashDirection * dashSpeed;
			rigidbodyMotor.moveVector = velocity;
			rigidbodyMotor.rigid.velocity = velocity;

			// Bombs due grow linearly with elapsed time, rounded up and capped at the payload;
			// with ten bombs over 0.4 seconds, at 0.05 seconds ceil(1.25) gives 2 due, and the
			// loop catches up on any missed ones.
			var due = Mathf.Min(PayloadCount, Mathf.CeilToInt(fixedAge / Duration * PayloadCount));
			while (bombsDropped < due)
			{
				bombsDropped++;
				Release();
			}

			if (fixedAge >= Duration)
			{
				outer.SetNextStateToMain();
			}
		}

		protected virtual void Release()
		{
			var port = FindModelChild("BombPoint");
			ProjectileManager.instance.FireProjectile(new FireProjectileInfo
			{
				projectilePrefab = bombPrefab,
				position = port ? port.position : characterBody.corePosition,
				rotation = Quaternion.LookRotation(Vector3.down),
				owner = gameObject,
				damage = damageStat * BombDamageCoefficient,
				crit = RollCrit(),
				damageTypeOverride = new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Utility),
				speedOverride = 5f
			});
		}

		public override void OnExit()
		{
			if (isAuthority && rigidbodyMotor)
			{
				// Keeps only a fifth of the dash velocity when the state ends.
				rigidbodyMotor.rigid.velocity *= 0.2f;
			}
			base.OnExit();
		}

		public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
	}
}
