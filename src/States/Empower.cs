/*
 * On the server, a skill state that gives the body and each of its drone minions the Empower buff
 * for 8 s; the authority leaves for main immediately.
 */
using EntityStates;
using RoR2;
using UnityEngine.Networking;

namespace CommandoDrone.States
{
    public class Empower : BaseSkillState
    {
        public const float BuffDuration = 8f;

        public override void OnEnter()
        {
            base.OnEnter();

            if (NetworkServer.active)
            {
                characterBody.AddTimedBuff(EmpowerBuff.BuffDef, BuffDuration);
                foreach (var minionBody in characterBody.GetMinionBodies())
                {
                    if (minionBody && minionBody.IsDrone) minionBody.AddTimedBuff(EmpowerBuff.BuffDef, BuffDuration);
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
