using System.Linq;
using RoR2;
using UnityEngine;

namespace CommandoDrone;

/// <summary>
/// Swings a ship's sail, or its flag, towards the direction it's moving -
/// the yaw of each pivot made on the ship's model.
/// </summary>
internal sealed class SailSway : MonoBehaviour
{
    private const float TurnSpeed = 4f;
    private const float MinSpeed = 1f;

    private Pivot[] pivots;
    private Transform body;
    private Vector3 lastPosition;

    private void Start()
    {
        // Follows the character's body where there is one, else this object.
        var model = GetComponentInParent<CharacterModel>();
        body = model && model.body ? model.body.transform : transform;
        lastPosition = body.position;
        pivots = GetComponentsInChildren<Transform>(true)
            .Where(t => t.name.StartsWith("SailPivot") || t.name.StartsWith("FlagPivot"))
            .Select(t => new Pivot { transform = t, rest = t.localRotation, symmetric = t.name.StartsWith("Sail") })
            .ToArray();
        // With no pivots found, LateUpdate is switched off for good.
        enabled = pivots.Length > 0;
    }

    private void LateUpdate()
    {
        // Velocity comes from the distance moved since the last frame; a paused frame gives zero
        // rather than a division by zero.
        var velocity = Time.deltaTime > 0 ? (body.position - lastPosition) / Time.deltaTime : Vector3.zero;
        lastPosition = body.position;

        var flat = Vector3.ProjectOnPlane(velocity, Vector3.up);
        var heading = Vector3.ProjectOnPlane(body.forward, Vector3.up);
        // Below MinSpeed the pivots ease back to rest instead of chasing jitter.
        var yaw = flat.magnitude > MinSpeed ? Vector3.SignedAngle(heading, flat, Vector3.up) : 0f;
        // Frame-rate independent easing: at 60 fps each frame covers about 6.4% of the gap.
        var blend = 1f - Mathf.Exp(-TurnSpeed * Time.deltaTime);

        foreach (var pivot in pivots)
        {
            // Sails use half the doubled, wrapped angle, so a ship going backwards (yaw 180)
            // leaves them square instead of swung round.
            var angle = pivot.symmetric ? Mathf.DeltaAngle(0f, yaw * 2f) / 2f : yaw;
            // Towards the target, the short way round - so it isn't snapping
            // between +180° and -180° every time it straightens out.
            pivot.yaw = Mathf.LerpAngle(pivot.yaw, angle, blend);
            // Restoring the rest rotation first keeps the yaw from building up frame after frame.
            pivot.transform.localRotation = pivot.rest;
            pivot.transform.rotation = Quaternion.AngleAxis(pivot.yaw, Vector3.up) * pivot.transform.rotation;
        }
    }

    private sealed class Pivot
    {
        internal Transform transform;
        internal Quaternion rest;
        internal bool symmetric;
        internal float yaw;
    }
}
