/*
 * The drone's main flying state: it adds vertical movement and automatic sprinting to FlyState's
 * inputs, and makes press-only skills consume their button press.
 */
using EntityStates;
using RoR2;
using UnityEngine;

namespace CommandoDrone.States
{
    public class DroneMainState : FlyState
    {
        /// <summary>
        /// Cos of 60 degrees, 0.5: sprinting is on while the move direction is within 60 degrees of
        /// the aim.
        /// </summary>
        private static readonly float SprintMinAimMoveDot = Mathf.Cos(60f * Mathf.Deg2Rad);

        public override void PerformInputs()
        {
            base.PerformInputs();
            if (!isAuthority || !inputBank || !rigidbodyMotor) return;
            
            // Jump gives +1, sprint gives -1; holding both cancels out to 0.
            var vertical = (inputBank.jump.down ? 1f : 0f) - (inputBank.rawSprintInput.down ? 1f : 0f);
            if (vertical != 0)
            {
                // Example: move speed 10 with horizontal input (10,0,0) plus 10 up makes length
                // 14.1, clamped back to 10.
                rigidbodyMotor.moveVector = Vector3.ClampMagnitude(rigidbodyMotor.moveVector + Vector3.up * vertical * characterBody.moveSpeed, characterBody.moveSpeed);
            }
            
            var moveVector = inputBank.moveVector;
            characterBody.isSprinting = moveVector != Vector3.zero && Vector3.Dot(moveVector.normalized, inputBank.aimDirection) >= SprintMinAimMoveDot;
        }

        public override bool CanExecuteSkill(GenericSkill skillSlot)
        {
            if (!base.CanExecuteSkill(skillSlot)) return false;

            if (!skillSlot.mustKeyPress) return true;
            if (!skillSlot.CanExecute()) return false;
            
            // A ref to the input bank's own button state, so the claim below writes into it;
            // skill1 is the fallback for the primary.
            ref var buttonState = ref inputBank.skill1;
            if (skillSlot == skillLocator.secondary) buttonState = ref inputBank.skill2;
            else if (skillSlot == skillLocator.utility) buttonState = ref inputBank.skill3;
            else if (skillSlot == skillLocator.special) buttonState = ref inputBank.skill4;
            
            // Each press can start a press-only skill just once.
            if (buttonState.hasPressBeenClaimed) return false;
            
            buttonState.hasPressBeenClaimed = true;

            return true;
        }
    }
}
