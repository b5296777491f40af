/*
 * Blows a whistle for four seconds: plays the sound, raises the arms' blowing pose, applies the
 * whistle buff on the server and spawns the blast effect on the authority. While the state lasts,
 * the server taunts within the radius every half second, and OnExit lowers the pose.
 */
using EntityStates;
using RoR2;

namespace CommandoDrone.States
{
	public class BlowWhistle : BaseSkillState
	{
		public const float Duration = 4f;
		public const float Cooldown = 12f;
		public const float TauntRadius = 35f;

		private const float TauntInterval = 0.5f;
		private const string Sound = "Play_teamWarCry_activate";

		private ArmAimer arms;
		private float nextTaunt;

		public override void OnEnter()
		{
			base.OnEnter();
			Util.PlaySound(Sound, gameObject);

			var model = GetModelTransform();
			arms = model ? model.GetComponentInChildren<ArmAimer>() : null;
			if (arms)
			{
				arms.blowing = true;
			}

			if (UnityEngine.Networking.NetworkServer.active)
			{
				characterBody.AddTimedBuff(Referee.WhistleBuff, Duration);
			}

			if (isAuthority)
			{
				EffectManager.SpawnEffect(Referee.WhistleBlast, new EffectData
				{
					origin = characterBody.corePosition, scale = Referee.WhistleBlastSize
				}, true);
			}
		}

		public override void OnExit()
		{
			if (arms)
			{
				arms.blowing = false;
			}

			base.OnExit();
		}

		public override void FixedUpdate()
		{
			base.FixedUpdate();

			if (UnityEngine.Networking.NetworkServer.active && fixedAge >= nextTaunt)
			{
				// nextTaunt starts at zero, so the first taunt fires on the first tick and the
				// next ones at 0.5, 1.0 and so on; stepping by the interval keeps that cadence
				// regardless of tick timing.
				nextTaunt += TauntInterval;
				Referee.Taunt(characterBody, TauntRadius, 1f);
			}

			if (isAuthority && fixedAge >= Duration)
			{
				outer.SetNextStateToMain();
			}
		}

		public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
	}
}
