/*
 * Dashes the drone toward a living enemy in front of its aim and ends with a taunt. On the
 * authority, OnEnter picks a target with a line-of-sight cone search and stores a stopping point
 * beside it. FixedUpdate steers toward that point for the fixed duration while swaying sideways.
 * OnExit runs whether or not a target was found, so the sound, blast effect and server taunt
 * always follow.
 */
using System.Linq;
using EntityStates;
using RoR2;
using RoR2.Audio;
using UnityEngine;

namespace CommandoDrone.States
{
	/// <summary>
	/// Commences the tactical shuffling.
	/// </summary>
	public class AliShuffle : BaseSkillState
	{
		public const float Range = 40f;
		public const float TauntRadius = 40f;
		public const float TauntDuration = 5f;
		public const float Cooldown = 8f;

		private const float Duration = 0.40f;
		private const float SearchAngle = 30f;
		private const float Gap = 1.0f;
		private const float MaxSpeed = 150f;
		private const float ShuffleSpeed = 8f;
		/// <summary>
		/// Angular rate of the sideways sway; Mathf.Sin takes radians, so over the 0.4 second dash
		/// the sine covers 18 radians, just under three full swings.
		/// </summary>
		private const float ShuffleRate = 360f / 8f;
		private const float TauntBlastSize = 15f;
		private const string Sound = "Play_teamWarCry_activate";

		private Vector3 destination;
		private bool hasTarget;

		public override void OnEnter()
		{
			base.OnEnter();
			if (!isAuthority)
			{
				return;
			}

			var ray = GetAimRay();
			var search = new BullseyeSearch
			{
				searchOrigin = ray.origin,
				searchDirection = ray.direction,
				maxDistanceFilter = Range,
				maxAngleFilter = SearchAngle,
				teamMaskFilter = TeamMask.GetEnemyTeams(teamComponent.teamIndex),
				filterByLoS = true,
				filterByDistinctEntity = true,
				sortMode = BullseyeSearch.SortMode.DistanceAndAngle
			};
			search.RefreshCandidates();
			// Takes the first sorted hit whose health component is still alive; with none,
			// hasTarget stays false and the state just runs out its duration before the taunt.
			var target = search.GetResults().FirstOrDefault(h => h.healthComponent && h.healthComponent.alive);
			if (!target)
			{
				return;
			}

			var body = target.healthComponent.body;
			var center = body.corePosition;
			// Stops on the line from the target's core toward this body, leaving both radii plus
			// the gap; e.g. radii 1 and 0.5 put the destination 2.5 units from the target's core.
			destination = center + (characterBody.corePosition - center).normalized
				* (body.radius + characterBody.radius + Gap);
			hasTarget = true;
		}

		public override void FixedUpdate()
		{
			base.FixedUpdate();
			if (!isAuthority)
			{
				return;
			}

			if (hasTarget && fixedAge < Duration && rigidbodyMotor)
			{
				// Velocity that covers the remaining distance in the remaining time, with the
				// divisor floored at one physics step so it never reaches zero, capped at
				// MaxSpeed, plus a sine sway along the body's right axis.
				var velocity = Vector3.ClampMagnitude(
					(destination - characterBody.corePosition) / Mathf.Max(Duration - fixedAge, Time.fixedDeltaTime),
					MaxSpeed) + transform.right * (Mathf.Sin(fixedAge * ShuffleRate) * ShuffleSpeed);
				rigidbodyMotor.moveVector = velocity;
				rigidbodyMotor.rigid.velocity = velocity;
			}

			if (fixedAge >= Duration)
			{
				outer.SetNextStateToMain();
			}
		}

		public override void OnExit()
		{
			if (isAuthority && hasTarget && rigidbodyMotor)
			{
				// Keeps only a tenth of the dash velocity when the state ends.
				rigidbodyMotor.rigid.velocity *= 0.1f;
			}

			Util.PlaySound(Sound, gameObject);
			if (isAuthority)
			{
				EffectManager.SpawnEffect(Referee.WhistleBlast, new EffectData
				{
					origin = characterBody.corePosition, scale = TauntBlastSize
				}, true);
			}

			if (UnityEngine.Networking.NetworkServer.active)
			{
				GetComponent<Boxer.Taunter>().Begin(TauntDuration, TauntRadius);
			}

			base.OnExit();
		}

		public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
	}
}
