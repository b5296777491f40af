// Stand-in for RoR2's effects (not the real game): effect spawning with EffectData and the effect-prefab components.
using UnityEngine;

namespace RoR2;

public class EffectData
{
    public Vector3 origin;
    public Quaternion rotation = Quaternion.identity;
    public float scale = 1f;
    public Vector3 start;
    public float genericFloat;
    public GameObject rootObject;
    public short modelChildIndex = -1;
    public HurtBox hurtBox;

    public void SetHurtBoxReference(HurtBox hurtBox) => this.hurtBox = hurtBox;
    public HurtBox ResolveHurtBoxReference() => hurtBox ? hurtBox : null;

    public EffectData Clone() => (EffectData)MemberwiseClone();
}

public static class EffectManager
{
    // Instantiates an effect prefab (one with an EffectComponent) at effectData.origin; nothing else is networked here.
    public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
    {
        if (!effectPrefab || effectData == null || !effectPrefab.GetComponent<EffectComponent>()) return;
        var instance = Object.Instantiate(effectPrefab, effectData.origin, effectData.rotation);
        var component = instance.GetComponent<EffectComponent>();
        component.effectData = effectData.Clone();
        if (component.applyScale) instance.transform.localScale = Vector3.one * effectData.scale;
    }

    public static void SimpleEffect(GameObject effectPrefab, Vector3 position, Quaternion rotation, bool transmit) =>
        SpawnEffect(effectPrefab, new EffectData { origin = position, rotation = rotation }, transmit);

    public static void SimpleImpactEffect(GameObject effectPrefab, Vector3 hitPos, Vector3 normal, bool transmit) =>
        SpawnEffect(effectPrefab, new EffectData { origin = hitPos, rotation = Util.QuaternionSafeLookRotation(normal) }, transmit);

    // Spawns the effect at the named child of the object's model (or the object itself), following it.
    public static void SimpleMuzzleFlash(GameObject effectPrefab, GameObject obj, string muzzleName, bool transmit)
    {
        if (!effectPrefab || !obj) return;
        var locator = obj.GetComponent<ModelLocator>();
        var model = locator ? locator.modelTransform : null;
        var children = model ? model.GetComponent<ChildLocator>() : null;
        var muzzle = children ? children.FindChild(muzzleName) : null;
        var at = muzzle ? muzzle : obj.transform;
        SpawnEffect(effectPrefab, new EffectData
        {
            origin = at.position,
            rotation = at.rotation,
            rootObject = obj,
            modelChildIndex = (short)(children ? children.FindChildIndex(muzzleName) : -1),
        }, transmit);
    }
}

// Marks a GameObject as an effect; holds the data it was spawned with.
public class EffectComponent : MonoBehaviour
{
    public EffectData effectData;
    public bool applyScale = true;
    public bool parentToReferencedTransform = true;
    public bool positionAtReferencedTransform = true;

    // Follows the muzzle it was spawned at, when asked to.
    void Start()
    {
        if (effectData == null || !effectData.rootObject || effectData.modelChildIndex < 0) return;
        var locator = effectData.rootObject.GetComponent<ModelLocator>();
        var model = locator ? locator.modelTransform : null;
        var children = model ? model.GetComponent<ChildLocator>() : null;
        var target = children ? children.FindChild(effectData.modelChildIndex) : null;
        if (!target) return;
        if (positionAtReferencedTransform) transform.SetPositionAndRotation(target.position, target.rotation);
        if (parentToReferencedTransform) transform.SetParent(target, true);
    }
}

public class VFXAttributes : MonoBehaviour
{
    public enum VFXPriority { Low, Medium, Always }

    public VFXPriority vfxPriority;
}

public class DestroyOnTimer : MonoBehaviour
{
    public float duration = 1f;
    public float age;

    void FixedUpdate()
    {
        age += Time.fixedDeltaTime;
        if (age >= duration) Destroy(gameObject);
    }
}

// Spins its transform by rotationSpeed degrees per second (local axes).
public class RotateObject : MonoBehaviour
{
    public Vector3 rotationSpeed;

    void Update()
    {
        var dt = Time.deltaTime;
        transform.localRotation = transform.localRotation * Quaternion.Euler(rotationSpeed.x * dt, rotationSpeed.y * dt, rotationSpeed.z * dt);
    }
}

// An aura shown on a body while a condition holds (R2API's TempVisualEffectAPI attaches it).
public class TemporaryVisualEffect : MonoBehaviour
{
    public enum VisualState { Enter, Exit }

    public Transform visualTransform;
    public float radius = 1f;
    public Transform parentTransform;
    public HealthComponent healthComponent;
    public VisualState visualState;
}

// An effect that flies from effectData.origin to the referenced hurt box in effectData.genericFloat seconds, then ends.
public class OrbEffect : MonoBehaviour
{
    public float duration;
    public float age;
    Vector3 startPosition;
    HurtBox target;
    Vector3 lastTargetPosition;

    void Start()
    {
        var data = GetComponent<EffectComponent>() ? GetComponent<EffectComponent>().effectData : null;
        startPosition = data != null ? data.origin : transform.position;
        duration = data != null ? data.genericFloat : duration;
        target = data?.ResolveHurtBoxReference();
        lastTargetPosition = target ? target.center : startPosition;
        transform.position = startPosition;
    }

    void Update()
    {
        age += Time.deltaTime;
        if (target) lastTargetPosition = target.center;
        var t = duration > 0f ? Mathf.Clamp01(age / duration) : 1f;
        transform.position = Vector3.Lerp(startPosition, lastTargetPosition, t);
        if (t >= 1f) Destroy(gameObject);
    }
}
