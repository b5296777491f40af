/*
 * A skill state that detonates every FakeTreasure belonging to this drone once on entry, then has
 * the authority return to main after 0.1 s.
 */
using EntityStates;

namespace CommandoDrone.States
{
    public class DetonateTreasure : BaseSkillState
    {
        private const float Duration = 0.1f;

        public override void OnEnter()
        {
            base.OnEnter();

            FakeTreasure.DetonateAll(gameObject);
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
