/*
 * Grants a burst of movement speed: on the server it stacks the kill move-speed buff four times
 * for three seconds, and the authority returns to the main state on the same entry.
 */
using EntityStates;
using RoR2;
using RoR2.Audio;
using UnityEngine;

namespace CommandoDrone.States
{
	public class Afterburner : BaseSkillState
	{
		public const float Duration = 3f;
		public const int SpeedStacks = 4;

		public override void OnEnter()
		{
			base.OnEnter();

			if (UnityEngine.Networking.NetworkServer.active)
			{
				for (var i = 0; i < SpeedStacks; i++)
				{
					characterBody.AddTimedBuff(DLC1Content.Buffs.KillMoveSpeed, Duration);
				}
			}

			if (isAuthority)
			{
				outer.SetNextStateToMain();
			}
		}

		public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
	}
}
