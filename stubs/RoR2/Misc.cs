// Stand-in for RoR2's smaller body/world components (not the real game): camera, interaction, tracker, chests, sound event defs.
using RoR2.Audio;
using UnityEngine;

namespace RoR2;

public class CharacterCameraParams : ScriptableObject { }

public class CameraTargetParams : MonoBehaviour
{
    public CharacterCameraParams cameraParams;
}

public class Interactor : MonoBehaviour
{
    public float maxInteractionDistance = 1f;
}

public class InteractionDriver : MonoBehaviour { }

/// <summary>
/// Has no behaviour in this stub, unlike the game's EquipmentSlot, which holds and fires the body's
/// equipment.
/// </summary>
public class EquipmentSlot : MonoBehaviour { }

/// <summary>
/// Holds no cost and no purchase logic here, unlike the game's PurchaseInteraction, which charges
/// the interactor and raises its purchase event.
/// </summary>
public class PurchaseInteraction : MonoBehaviour { }

public class Highlight : MonoBehaviour { }

public class ChestBehavior : MonoBehaviour { }

public class BarrelInteraction : MonoBehaviour { }

public class OptionChestBehavior : MonoBehaviour { }

public class RouletteChestController : MonoBehaviour { }

// Lifts a rigidbody against gravity by the coefficient (1 = weightless).
public class AntiGravityForce : MonoBehaviour
{
    public Rigidbody rb;
    public float antiGravityCoefficient;

    void FixedUpdate()
    {
        if (!rb) rb = GetComponent<Rigidbody>();
        if (rb) rb.velocity -= Physics.gravity * (antiGravityCoefficient * Time.fixedDeltaTime);
    }
}

// Keeps as target the best enemy within distance and angle of the body's aim.
public class HuntressTracker : MonoBehaviour
{
    public float maxTrackingDistance = 60f;
    public float maxTrackingAngle = 30f;
    public float trackerUpdateFrequency = 10f;
    HurtBox trackingTarget;
    float stopwatch;

    public HurtBox GetTrackingTarget() => trackingTarget ? trackingTarget : null;

    void FixedUpdate()
    {
        stopwatch += Time.fixedDeltaTime;
        if (stopwatch < 1f / trackerUpdateFrequency) return;
        stopwatch = 0f;
        var body = GetComponent<CharacterBody>();
        var input = GetComponent<InputBankTest>();
        if (!body) { trackingTarget = null; return; }
        var ray = input ? input.GetAimRay() : new Ray(body.corePosition, transform.forward);
        var search = new BullseyeSearch
        {
            viewer = body,
            searchOrigin = ray.origin,
            searchDirection = ray.direction,
            maxDistanceFilter = maxTrackingDistance,
            maxAngleFilter = maxTrackingAngle,
            teamMaskFilter = TeamMask.GetEnemyTeams(body.teamIndex),
            filterByLoS = true,
            filterByDistinctEntity = true,
            sortMode = BullseyeSearch.SortMode.DistanceAndAngle,
        };
        search.RefreshCandidates();
        trackingTarget = null;
        foreach (var box in search.GetResults())
        {
            if (box.healthComponent && box.healthComponent.alive) { trackingTarget = box; break; }
        }
    }
}

// A networked sound event; `index` is its catalog index (Invalid = none).
public class NetworkSoundEventDef : ScriptableObject
{
    public NetworkSoundEventIndex index = NetworkSoundEventIndex.Invalid;
}
