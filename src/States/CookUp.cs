/*
 * Plays a gesture animation and serves the cook buffs to this body on entry, then the authority
 * returns to main after one second.
 */
using EntityStates;

namespace CommandoDrone.States
{
	public class CookUp : BaseSkillState
	{
		public const float Cooldown = 18f;

		private const float Duration = 1f;

		public override void OnEnter()
		{
			base.OnEnter();
			PlayAnimation("Gesture, Override", "BombsAway", "Surprise.playbackRate", 1f, 0f);
			CookBuffs.Serve(characterBody);
		}

		public override void FixedUpdate()
		{
			base.FixedUpdate();
			if (isAuthority && fixedAge >= Duration)
			{
				outer.SetNextStateToMain();
			}
		}

		public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
	}
}
