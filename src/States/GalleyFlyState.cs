/*
 * Holds two flight states built on FlyState. GalleyFlyState lets other code override the
 * authority's move vector and the flat facing, and it rolls the arm aimer's transform toward a
 * target angle with smoothing, restoring it on exit. RefereeFlyState adds downward movement while
 * the body is higher than its hover height above the ground below.
 */
using RoR2;
using UnityEngine;

namespace CommandoDrone.States {
    // FlyState with an optional forced move vector and heading, and a smoothed roll of the hull model.
    public class GalleyFlyState : EntityStates.FlyState {
        /// <summary>
        /// When null, the facing follows the aim ray; when set, it overrides it.
        /// </summary>
        internal Vector3? heading;
        /// <summary>
        /// When null, the move vector from PerformInputs is kept.
        /// </summary>
        internal Vector3? move;
        /// <summary>
        /// Target roll in degrees; Update eases currentRoll toward it.
        /// </summary>
        internal float roll;

        private const float RollSmoothing = 5f;
        private Transform hullModel;
        private Quaternion hullRest;
        private Vector3 rollAxis;
        private float currentRoll;

        public override void OnEnter() {
            base.OnEnter();
            Transform modelTransform = GetModelTransform();
            ArmAimer aimer = modelTransform ? modelTransform.GetComponentInChildren<ArmAimer>() : null;
            if (!aimer)
                return;
            hullModel = aimer.transform;
            hullRest = hullModel.localRotation;
            // The body's forward direction at entry, expressed in the hull's parent space, serves
            // as the fixed roll axis.
            rollAxis = hullModel.parent.InverseTransformDirection(transform.forward);
        }

        public override void FixedUpdate() {
            base.FixedUpdate();
            // Replaces the move vector that PerformInputs set.
            if (isAuthority && move.HasValue && rigidbodyMotor)
                rigidbodyMotor.moveVector = move.Value;
            if (!rigidbodyDirection)
                return;
            // Flattened to horizontal; a direction close to straight up or down gives a near-zero
            // vector, so the previous facing is kept.
            Vector3 flat = Vector3.ProjectOnPlane(heading ?? GetAimRay().direction, Vector3.up);
            if (flat.sqrMagnitude > 0.0001f)
                rigidbodyDirection.aimDirection = flat.normalized;
        }

        public override void Update() {
            base.Update();
            if (!hullModel)
                return;
            // Frame-rate independent easing: each frame closes 1 − e^(−5·dt) of the gap, so about
            // 9.5% at dt 0.02.
            currentRoll = Mathf.Lerp(currentRoll, roll, 1f - Mathf.Exp(-RollSmoothing * Time.deltaTime));
            hullModel.localRotation = Quaternion.AngleAxis(currentRoll, rollAxis) * hullRest;
        }

        public override void OnExit() {
            // Returns the hull to its rest pose so the roll does not carry over into the next
            // state.
            if (hullModel)
                hullModel.localRotation = hullRest;
            base.OnExit();
        }
    }

    // Sinks toward the ground while above the hover height.
    public class RefereeFlyState : EntityStates.FlyState {
        private const float HoverHeight = 2.5f;
        private const float MaxGroundCheck = 60f;
        // Share of move speed used to sink.
        private const float SinkShare = 0.5f;

        public override void PerformInputs() {
            base.PerformInputs();
            if (!isAuthority || !rigidbodyMotor)
                return;
            // Sinking applies only when ground lies within MaxGroundCheck and is more than
            // HoverHeight below; with no ground in range, there is no sink.
            if (Physics.Raycast(transform.position, Vector3.down, out RaycastHit hit, MaxGroundCheck,
                LayerIndex.world.mask, QueryTriggerInteraction.Ignore) && hit.distance > HoverHeight) {
                // Adds to the input movement rather than replacing it; a moveSpeed of 10 adds 5
                // units downward.
                rigidbodyMotor.moveVector += Vector3.down * (characterBody.moveSpeed * SinkShare);
            }
        }
    }
}
