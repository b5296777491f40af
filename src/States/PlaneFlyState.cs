using RoR2;
using RoR2.CharacterAI;
using UnityEngine;

namespace CommandoDrone.States {
    // Always-moving plane flight. When the AI's dominant skill driver chases the current enemy, the plane flies
    // attack runs itself: guns inside the gun cone, rockets in a narrower cone, afterburner when far away, and a
    // climbing break-off when too close or when a run takes too long. Steers away from terrain and banks the model.
    public class PlaneFlyState : EntityStates.FlyState {
        public const float TurnDegreesPerSecond = 65f;
        public const float FireAngle = 15f;
        public const float GunSwivel = 30f;
        // Faster turning close to the aim line.
        private const float FineAimAngle = 45f;
        private const float FineAimTurnMultiplier = 2f;
        private const float GunRange = 60f;
        private const float RocketRange = 70f;
        private const float AfterburnerDistance = 50f;
        private const float BreakOffDistance = 15f;
        private const float ReengageDistance = 55f;
        private const float MaxExtendTime = 3f;
        private const float AttackTimeout = 4f;
        private const float ExtendClimb = 0.35f;
        private const float LookAheadSeconds = 1.2f;
        private const float ProbeRadius = 1.5f;
        private const float AvoidTurnMultiplier = 3f;
        private const float MinAltitude = 6f;
        private const float StuckSpeedFraction = 0.3f;
        private const float MaxBank = 70f;
        private const float BankPerTurnDegree = 1.1f;
        private const float BankSmoothing = 4f;
        private BaseAI ai;
        private Vector3 heading;
        private bool extending;
        private float modeTimer;
        private Vector3 extendDirection;
        private bool fineAim;
        private Vector3 lastForward;
        private Transform bankModel;
        private Quaternion bankRest;
        private Vector3 bankAxis;
        private float bank;

        public override void OnEnter() {
            base.OnEnter();
            heading = lastForward = transform.forward;
            ai = characterBody.master ? characterBody.master.GetComponent<BaseAI>() : null;
            // Banks the arm aimer's transform around the forward axis.
            Transform modelTransform = GetModelTransform();
            ArmAimer aimer = modelTransform ? modelTransform.GetComponentInChildren<ArmAimer>() : null;
            if (aimer) {
                bankModel = aimer.transform;
                bankRest = bankModel.localRotation;
                bankAxis = bankModel.parent.InverseTransformDirection(transform.forward);
            }
        }

        public override void PerformInputs() {
            base.PerformInputs();
            if (!isAuthority || !inputBank || !rigidbodyMotor)
                return;

            float dt = GetDeltaTime();
            CharacterBody enemy = AttackTarget();
            fineAim = false;
            // With no attack target, player or AI input steers the plane.
            Vector3 wanted = enemy ? AttackRun(enemy, dt) : inputBank.moveVector;
            // The plane never stops; with no input it turns sideways to the heading and keeps
            // circling.
            if (wanted.sqrMagnitude < 0.01f)
                wanted = Vector3.Cross(Vector3.up, heading);
            wanted.Normalize();

            float turnRate = fineAim ? TurnDegreesPerSecond * FineAimTurnMultiplier : TurnDegreesPerSecond;
            // Terrain avoidance overrides the attack run and turns three times as fast.
            if (AvoidTerrain(ref wanted))
                turnRate *= AvoidTurnMultiplier;
            // Heading turns by at most turnRate degrees per step, e.g. 65 deg/s times 0.02 s gives
            // 1.3 degrees.
            heading = Vector3.RotateTowards(heading, wanted, turnRate * Mathf.Deg2Rad * dt, 0f).normalized;
            // Always full move speed along the heading, never slower.
            rigidbodyMotor.moveVector = heading * characterBody.moveSpeed;
            if (rigidbodyDirection)
                rigidbodyDirection.aimDirection = heading;
        }

        // AI-controlled only: the living current enemy the dominant skill driver moves toward.
        private CharacterBody AttackTarget() {
            if (!ai || characterBody.isPlayerControlled)
                return null;
            BaseAI.SkillDriverEvaluation evaluation = ai.skillDriverEvaluation;
            // Only a driver that moves toward the current enemy triggers attack runs; other
            // drivers leave the controls to normal input.
            if (!evaluation.dominantSkillDriver || evaluation.dominantSkillDriver.moveTargetType != AISkillDriver.TargetType.CurrentEnemy)
                return null;
            CharacterBody body = evaluation.target?.characterBody;
            return body && body.healthComponent && body.healthComponent.alive ? body : null;
        }

        private Vector3 AttackRun(CharacterBody enemy, float dt) {
            Vector3 toEnemy = enemy.corePosition - transform.position;
            float distance = toEnemy.magnitude;
            modeTimer += dt;

            // Fly the run out before re-engaging, or the runs blur back into one knot over the target.
            if (extending) {
                // The extension ends once the plane is 55 units out or 3 s have passed, whichever
                // comes first.
                if (distance < ReengageDistance && modeTimer < MaxExtendTime)
                    return extendDirection;
                extending = false;
                modeTimer = 0f;
            }

            // Pass through, climb away, come back; a run that cannot close breaks off too.
            if (distance < BreakOffDistance || modeTimer > AttackTimeout) {
                extending = true;
                modeTimer = 0f;
                // Level heading plus a 0.35 climb; left unnormalized, since the caller normalizes.
                extendDirection = Vector3.ProjectOnPlane(heading, Vector3.up).normalized + Vector3.up * ExtendClimb;
                return extendDirection;
            }

            // The angle is measured from the body's current forward, not from the turning heading.
            float angle = Vector3.Angle(transform.forward, toEnemy);
            fineAim = angle <= FineAimAngle;
            // Inside the gun cone the run counts as progressing.
            if (angle <= GunSwivel) {
                // Resets the timeout, so only time spent outside the 30 degree cone counts toward
                // breaking off.
                modeTimer = 0f;
                if (distance < GunRange)
                    skillLocator.primary?.ExecuteIfReady();
                // Rockets need the tighter 15 degree cone, which matches the aim clamp in
                // ForwardAim.
                if (angle <= FireAngle && distance < RocketRange)
                    skillLocator.secondary?.ExecuteIfReady();
            }

            if (distance > AfterburnerDistance)
                skillLocator.utility?.ExecuteIfReady();
            return toEnemy;
        }

        // Backs out when stuck, steers off surfaces ahead and climbs when close to the ground. True when it changed the heading.
        private bool AvoidTerrain(ref Vector3 wanted) {
            int worldMask = LayerIndex.world.mask;
            // Below 30% of move speed counts as stuck; the first second is skipped so the climb to
            // speed from entry is not mistaken for it.
            if (rigidbodyMotor.rigid.velocity.magnitude < characterBody.moveSpeed * StuckSpeedFraction && fixedAge > 1f) {
                wanted = (-heading + Vector3.up).normalized;
                return true;
            }
            // Probe distance is 1.2 s of travel plus the sphere's diameter, e.g. speed 20 gives 27
            // units.
            float ahead = characterBody.moveSpeed * LookAheadSeconds + ProbeRadius * 2f;
            if (Physics.SphereCast(transform.position, ProbeRadius, heading, out RaycastHit hit, ahead, worldMask, QueryTriggerInteraction.Ignore)) {
                // Slides along the surface that was hit and pushes off it along its normal.
                wanted = (Vector3.ProjectOnPlane(heading, hit.normal).normalized + hit.normal).normalized;
                return true;
            }
            // Within 6 units of the ground, forces a climb of at least the extend slope unless the
            // plane is already climbing that steeply.
            if (Physics.Raycast(transform.position, Vector3.down, MinAltitude, worldMask, QueryTriggerInteraction.Ignore) && wanted.y < ExtendClimb) {
                wanted = (Vector3.ProjectOnPlane(wanted, Vector3.up).normalized + Vector3.up * ExtendClimb).normalized;
                return true;
            }
            return false;
        }

        public override void Update() {
            base.Update();
            if (!bankModel || Time.deltaTime <= 0f)
                return;
            Vector3 thisForward = transform.forward;
            // Yaw rate in degrees per second from the frame-to-frame change in flat facing.
            float yawRate = Vector3.SignedAngle(Vector3.ProjectOnPlane(lastForward, Vector3.up), Vector3.ProjectOnPlane(thisForward, Vector3.up), Vector3.up) / Time.deltaTime;
            lastForward = thisForward;
            // Rolls against the turn direction, capped at ±70 degrees; e.g. 30 deg/s gives -33.
            float target = Mathf.Clamp(-yawRate * BankPerTurnDegree, -MaxBank, MaxBank);
            bank = Mathf.Lerp(bank, target, 1f - Mathf.Exp(-BankSmoothing * Time.deltaTime));
            bankModel.localRotation = Quaternion.AngleAxis(bank, bankAxis) * bankRest;
        }

        internal static Vector3 ForwardAim(EntityStates.BaseState state, Vector3 aim) =>
            Vector3.RotateTowards(state.transform.forward, aim, FireAngle * Mathf.Deg2Rad, 0f);
    }
}
