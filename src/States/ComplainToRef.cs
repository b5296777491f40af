/*
 * Throws a yellow card at the tracked target for 4.5 times damage, with the server choosing the
 * thrower, and the authority returns to main on the same entry.
 */
using EntityStates;
using RoR2;

namespace CommandoDrone.States
{
	public class ComplainToRef : BaseSkillState
	{
		public const float DamageCoefficient = 4.5f;
		public const float Range = 60f;
		public const float Cooldown = 8f;

		private const string Sound = "Play_teamWarCry_activate";

		public override void OnEnter()
		{
			base.OnEnter();
			Util.PlaySound(Sound, gameObject);

			// The sound plays even when there is no tracked target.
			var target = GetComponent<HuntressTracker>().GetTrackingTarget();
			if (UnityEngine.Networking.NetworkServer.active && target)
			{
				// Thrown by the living referee when there is one, otherwise by this body.
				var passive = characterBody.master.GetComponent<WingmenPassive>();
				var referee = passive ? passive.LivingReferee() : null;
				Referee.YellowCard.Throw(referee ? referee : characterBody, characterBody, target,
					DamageCoefficient, DamageTypeCombo.GenericSecondary);
			}

			if (isAuthority)
			{
				outer.SetNextStateToMain();
			}
		}

		public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
	}
}
