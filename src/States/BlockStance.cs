/*
 * Holds a guard for five seconds, then releases a counter punch scaled from the damage the guard
 * stored. OnEnter sets the gloves' guard pose and raises the guard on the server. FixedUpdate
 * calls Release once the duration passes, then on the authority lunges along the aim and fires the
 * melee overlap through the punch window before returning to main after the recovery time. OnExit
 * lowers the guard and pose again, so an interrupted stance does not leave them up.
 */
using EntityStates;
using EntityStates.Merc;
using RoR2;
using RoR2.Audio;
using UnityEngine;

namespace CommandoDrone.States
{
	/// <summary>
	/// For the duration of the brace, the drone raises its guard and every hit it takes
	/// is stored. When the guard drops, the stored damage comes back double through a
	/// counter punch.
	/// </summary>
	public class BlockStance : BaseSkillState
	{
		public const float Duration = 5f;
		public const float Cooldown = 10f;
		public const float StoredMultiplier = 2f;

		private const float PunchTime = 0.15f;
		private const float RecoverTime = 0.35f;
		private const float PunchForce = 3000f;
		private const float LungeSpeed = 14f;
		private const float CounterReach = 1.6f;
		private const float CounterHold = 0.3f;
		private const string GuardSound = "Play_item_proc_bear";

		/// <summary>
		/// Shared by all instances and created once, only to borrow the mercenary swing sound, hit
		/// effect and impact sound.
		/// </summary>
		private static Assaulter2 merc;
		private Boxer.Guard guard;
		private Boxer.Gloves gloves;
		private OverlapAttack attack;
		private bool released;

		public override void OnEnter()
		{
			base.OnEnter();
			if (merc == null)
			{
				merc = (Assaulter2)EntityStateCatalog.InstantiateState(typeof(Assaulter2));
			}

			var model = GetModelTransform();
			gloves = model ? model.GetComponent<Boxer.Gloves>() : null;
			if (gloves)
			{
				gloves.guard = true;
			}
			Util.PlaySound(GuardSound, gameObject);

			guard = GetComponent<Boxer.Guard>();
			if (UnityEngine.Networking.NetworkServer.active)
			{
				guard.Raise(true);
			}
		}

		public override void FixedUpdate()
		{
			base.FixedUpdate();

			// Runs on every peer so the glove animation and swing sound play everywhere; the
			// released flag keeps it to one call.
			if (!released && fixedAge >= Duration)
			{
				Release();
			}

			if (!isAuthority)
			{
				return;
			}

			// The lunge and overlap fire on every tick from the release until PunchTime later;
			// attack is only built on the authority, which is the only peer that reaches here.
			if (released && fixedAge < Duration + PunchTime)
			{
				if (rigidbodyMotor)
				{
					rigidbodyMotor.rigid.velocity = GetAimRay().direction * LungeSpeed;
				}

				attack?.Fire();
			}

			if (fixedAge >= Duration + RecoverTime)
			{
				outer.SetNextStateToMain();
			}
		}

		private void Release()
		{
			released = true;
			if (gloves)
			{
				gloves.guard = false;
				gloves.Punch(false, CounterReach, 0.2f, CounterHold);
			}
			Util.PlaySound(merc.beginSwingSoundString, gameObject);

			var stored = guard.stored;
			if (UnityEngine.Networking.NetworkServer.active)
			{
				guard.Raise(false);
			}
			if (!isAuthority)
			{
				return;
			}

			attack = InitMeleeOverlap(1.5f, merc.hitEffectPrefab, GetModelTransform(), "Cutlass");
			// Counter damage is twice the stored amount but never below the overlap's base damage;
			// e.g. 40 stored gives 80 whenever that exceeds the base.
			attack.damage = Mathf.Max(stored * StoredMultiplier, attack.damage);
			attack.damageType = DamageTypeCombo.GenericSecondary;
			attack.forceVector = GetAimRay().direction * PunchForce;
			attack.impactSound = merc.impactSound ? merc.impactSound.index : NetworkSoundEventIndex.Invalid;
		}

		public override void OnExit()
		{
			// Repeated here so that an interruption before the release still lowers the guard on
			// the server.
			if (UnityEngine.Networking.NetworkServer.active && guard)
			{
				guard.Raise(false);
			}
			if (gloves)
			{
				gloves.guard = false;
			}

			base.OnExit();
		}

		public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
	}
}
