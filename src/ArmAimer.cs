/*
 * Poses a character model's arms, gun, whistle and muzzles after animation each frame so they
 * follow the body's aim. Start finds named bones under the model and stores each one's rest
 * rotation relative to this object's rotation. LateUpdate rebuilds every pose from those rests, so
 * no turn accumulates across frames. Other code drives it through Recoil, the lunging and blowing
 * flags, gunKickAngle and ShowHeld, and each effect eases in and out with a frame-rate independent
 * blend.
 */
using System.Linq;
using UnityEngine;

namespace CommandoDrone
{
    // Each arm turns toward the aim, clamped at maxAimAngle: the shoulder takes a share of that turn and the
    // elbow takes all of it.
    internal sealed class ArmAimer : MonoBehaviour
    {
        private const float MaxAimAngle = 70f;

        /// <summary>
        /// Caps the aim turn in degrees for arms and gun: an aim 100° off the body's forward is
        /// followed only 70°.
        /// </summary>
        internal float maxAimAngle = MaxAimAngle;

        private sealed class Arm
        {
            internal Transform shoulder;
            internal Transform elbow;
            internal Quaternion shoulderRest;
            internal Quaternion elbowRest;
            /// <summary>
            /// Restored each frame before the recoil offset is applied, so the elbow's kickback
            /// never drifts.
            /// </summary>
            internal Vector3 elbowRestPosition;
        }

        private RoR2.CharacterBody body;
        private Arm gripper;          // gun arm — kicks back at the elbow on recoil
        private Arm torch;            // off arm — swings forward at the shoulder on a lunge
        private Transform gun;
        private Transform gunMuzzle;
        private Transform flameMuzzle;
        private Quaternion gunRest;
        private float recoil;
        internal float gunKickAngle;

        private const float ShoulderShare = 0.4f;
        private const float RecoilDistance = 0.05f;
        private const float RecoilRecovery = 14f;
        internal float lungeAngle = LungeAngle;
        internal bool lunging;
        internal bool blowing;
        private const float LungeAngle = 75f;
        private const float LungeInward = 15f;
        private const float LungeSpeed = 25f;
        private Transform whistle;
        private Transform whistleMouth;
        private Vector3 whistleRestPosition;
        private Quaternion whistleRestRotation;
        private float blow;
        /// <summary>
        /// Starts empty so ShowHeld does nothing before Start has found the held parts.
        /// </summary>
        private GameObject[] held = new GameObject[0];

        // The held blade and flag are shown or hidden together.
        internal void ShowHeld(bool shown)
        {
            foreach (GameObject h in held)
                h.SetActive(shown);
        }
        private float lunge;

        private void Start()
        {
            RoR2.CharacterModel model = GetComponentInParent<RoR2.CharacterModel>();
            body = model ? model.body : null;

            // Inactive children are included, so hidden parts such as the held blade and flag are
            // still found.
            Transform[] children = GetComponentsInChildren<Transform>(true);
            Transform Find(string name) => children.FirstOrDefault(t => t.name == name);

            gripper = MakeArm(Find("ArmPivotRight"), Find("ElbowPivotRight"));
            torch = MakeArm(Find("ArmPivotLeft"), Find("ElbowPivotLeft"));
            gun = Find("GunPivot");
            if (gun)
                gunRest = Quaternion.Inverse(transform.rotation) * gun.rotation;
            gunMuzzle = Find("Muzzle");
            flameMuzzle = Find("FlameMuzzle");
            held = children.Where(t => t.name == "FlagHeld" || t.name.StartsWith("BoardBlade"))
                .Select(t => t.gameObject).ToArray();
            whistle = Find("WhistlePivot");
            whistleMouth = Find("WhistleMouth");
            if (whistle)
            {
                whistleRestPosition = whistle.localPosition;
                whistleRestRotation = whistle.localRotation;
            }

            // With no body there is no aim to follow, and with no arm or gun there is nothing to
            // move, so LateUpdate is switched off; this also keeps it from reading a missing body.
            if (!body || (gripper == null && torch == null && !gun))
                enabled = false;
        }

        /// <summary>
        /// Rests are stored relative to this object's rotation, so multiplying by
        /// transform.rotation later gives the rest pose wherever the model faces.
        /// </summary>
        private Arm MakeArm(Transform shoulder, Transform elbow)
        {
            if (!shoulder || !elbow)
                return null;
            return new Arm { shoulder = shoulder, elbow = elbow,
                shoulderRest = Quaternion.Inverse(transform.rotation) * shoulder.rotation,
                elbowRest = Quaternion.Inverse(transform.rotation) * elbow.rotation,
                elbowRestPosition = elbow.localPosition };
        }

        internal void Recoil()
        {
            // Sets rather than adds, so rapid shots restart the kick at full strength instead of
            // stacking past it.
            recoil = 1f;
        }

        private void LateUpdate()
        {
            if (!body.inputBank)
                return;

            Vector3 aim = body.inputBank.aimDirection;
            // Example: an aim 100° right of forward gives a 70° turn, and the shoulder takes 40%
            // of it, 28°. The elbow is set to the full 70° in world space, so the forearm ends up
            // aimed as far as the clamp allows.
            Quaternion aimTurn = Quaternion.RotateTowards(Quaternion.identity, Quaternion.FromToRotation(body.transform.forward, aim), maxAimAngle);
            Quaternion shoulderTurn = Quaternion.Slerp(Quaternion.identity, aimTurn, ShoulderShare);

            // Eases toward zero by 1 - e^(-14·dt) each frame, which removes about 21% per frame at
            // 60 fps.
            recoil = Mathf.Lerp(recoil, 0f, 1f - Mathf.Exp(-RecoilRecovery * Time.deltaTime));

            foreach (Arm arm in new[] { gripper, torch })
            {
                if (arm == null)
                    continue;

                // The shoulder carries only its share — the visible, shallow part of the turn.
                arm.shoulder.rotation = shoulderTurn * transform.rotation * arm.shoulderRest;
                // The elbow is put back in place and takes the full turn toward the aim.
                arm.elbow.localPosition = arm.elbowRestPosition;
                arm.elbow.rotation = aimTurn * transform.rotation * arm.elbowRest;
            }

            // Pulls the gun elbow back against the aim after its pose is set, 0.05 units at full
            // recoil.
            if (gripper != null)
                gripper.elbow.position -= aim * (recoil * RecoilDistance);

            lunge = Mathf.Lerp(lunge, lunging ? 1f : 0f, 1f - Mathf.Exp(-LungeSpeed * Time.deltaTime));
            if (torch != null && lunge > 0.001f)
            {
                // The lunge swing is added on top of the shoulder pose just set, about the aimed
                // right axis. The elbow is rebuilt from rest with a small inward twist about the
                // aimed up axis. Below 0.001 the lunge counts as over.
                torch.shoulder.rotation = Quaternion.AngleAxis(-lunge * lungeAngle, aimTurn * body.transform.right) * torch.shoulder.rotation;
                torch.elbow.rotation = Quaternion.AngleAxis(lunge * LungeInward, aimTurn * body.transform.up) * aimTurn * transform.rotation * torch.elbowRest;
            }

            if (gun)
                gun.rotation = Quaternion.AngleAxis(-recoil * gunKickAngle, aimTurn * body.transform.right) * aimTurn * transform.rotation * gunRest;

            if (whistle)
            {
                blow = Mathf.Lerp(blow, blowing ? 1f : 0f, 1f - Mathf.Exp(-LungeSpeed * Time.deltaTime));
                // Blends the whistle from its rest pose toward the WhistleMouth marker's local
                // pose, at the lunge's easing rate.
                whistle.localPosition = Vector3.Lerp(whistleRestPosition, whistleMouth.localPosition, blow);
                whistle.localRotation = Quaternion.Slerp(whistleRestRotation, whistleMouth.localRotation, blow);
            }

            // Both muzzles point along the aim, so shots leave wherever they are aimed.
            if (gunMuzzle)
                gunMuzzle.rotation = Quaternion.LookRotation(aim);
            if (flameMuzzle)
                flameMuzzle.rotation = Quaternion.LookRotation(aim);
        }
    }
}
