/*
 * Throws one punch of a repeating combo, with the punch kind chosen from a per-body counter.
 * OnEnter reads the Combo count to pick a left or right jab or an uppercut, then builds the melee
 * overlap with the matching damage and upward force. FixedUpdate animates the gloves and plays the
 * swing once the wind-up passes, and on the authority lunges along the aim and fires the overlap
 * through a short hit window. The counter advances on exit only if the punch was thrown.
 */
using EntityStates;
using EntityStates.Merc;
using RoR2;
using RoR2.Audio;
using UnityEngine;

namespace CommandoDrone.States
{
	/// <summary>
	/// Throws the next punch of a boxer's combo: alternating lefts and rights, and every
	/// third one an uppercut that knocks the target upward. The drone lunges with each punch.
	/// </summary>
	public class BoxerPunch : BaseSkillState
	{
		public const float DamageCoefficient = 1.5f;
		public const int UppercutEvery = 3;
		public const float UppercutMultiplier = 3f;
		public const float Reach = 6f;

		private const float UppercutForce = 1200f;

		private const float BaseDuration = 0.5f;
		private const float WindUp = 0.3f;
		private const float HitTime = 0.12f;
		private const float LungeSpeed = 10f;
		private const float JabReach = 1.6f;
		private const float UppercutReach = 0.8f;
		private const float UppercutRise = 1.2f;
		private const float PunchHold = 0.15f;

		private static Assaulter2 merc;
		private OverlapAttack attack;
		private Boxer.Gloves gloves;
		private Combo combo;
		private float duration;
		private bool punched;
		private bool uppercut;
		private bool leftJab;

		internal sealed class Combo : MonoBehaviour
		{
			internal int punches;
		}

		public override void OnEnter()
		{
			base.OnEnter();
			if (merc == null)
			{
				merc = (Assaulter2)EntityStateCatalog.InstantiateState(typeof(Assaulter2));
			}

			duration = BaseDuration / attackSpeedStat;
			var model = GetModelTransform();
			gloves = model ? model.GetComponent<Boxer.Gloves>() : null;
			combo = GetComponent<Combo>();
			// With the count starting at zero, counts 2, 5 and 8 are uppercuts at three times the
			// coefficient, 4.5 in all.
			uppercut = combo.punches % UppercutEvery == UppercutEvery - 1;
			// Even counts jab left and odd counts jab right; uppercuts always pass false as the
			// hand.
			leftJab = combo.punches % 2 == 0;

			attack = InitMeleeOverlap(DamageCoefficient * (uppercut ? UppercutMultiplier : 1f),
				merc.hitEffectPrefab, model, "Cutlass");
			attack.damageType = DamageTypeCombo.GenericPrimary;
			attack.impactSound = merc.impactSound ? merc.impactSound.index : NetworkSoundEventIndex.Invalid;
			if (uppercut)
			{
				attack.forceVector = Vector3.up * UppercutForce;
			}
		}

		public override void FixedUpdate()
		{
			base.FixedUpdate();

			// Runs on every peer for the glove animation and sound, while the lunge and hit below
			// run only on the authority.
			if (!punched && fixedAge >= duration * WindUp)
			{
				punched = true;
				if (gloves)
				{
					if (uppercut)
					{
						gloves.Punch(false, UppercutReach, UppercutRise, HitTime * 2.25f);
					}
					else
					{
						gloves.Punch(leftJab, JabReach, 0f, PunchHold);
					}
				}
				Util.PlaySound(merc.beginSwingSoundString, gameObject);
			}

			if (!isAuthority)
			{
				return;
			}

			// At attack speed 1 the hit window runs from 0.15 to 0.27 seconds of the 0.5 second
			// state; the wind-up scales with attack speed but the 0.12 second window does not.
			if (punched && fixedAge < duration * WindUp + HitTime)
			{
				if (rigidbodyMotor)
				{
					rigidbodyMotor.rigid.velocity = GetAimRay().direction * LungeSpeed;
				}
				attack.Fire();
			}

			if (fixedAge >= duration)
			{
				outer.SetNextStateToMain();
			}
		}

		public override void OnExit()
		{
			// An interrupted wind-up does not advance the combo.
			if (punched)
			{
				combo.punches++;
			}
			base.OnExit();
		}

		public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
	}
}
