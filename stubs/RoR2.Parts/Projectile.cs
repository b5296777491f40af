// Stand-in for the game's RoR2.Projectile (not the real game): plain projectiles that fly, home, hit, stick, explode and return.
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Events;

namespace RoR2.Projectile;

/// <summary>
/// Fires projectile prefabs and then moves and resolves them locally. FireProjectile instantiates
/// the prefab and writes the owner, target, proc mask, team, damage values and any speed override
/// onto its components. Each component reads those values later, in its own Start or FixedUpdate:
/// movers fly straight, home in or return to the owner, and the impact, stick and explosion
/// components sweep the path travelled since the previous physics step through SweepForImpact. The
/// team is therefore decided once, at fire time, from the owner's TeamComponent or AttackRules, and
/// the later hit tests rely on it.
/// </summary>
public struct FireProjectileInfo
{
    public GameObject projectilePrefab;
    public Vector3 position;
    public Quaternion rotation;
    public GameObject owner;
    public GameObject target;
    public float damage;
    public float force;
    public bool crit;
    public DamageColorIndex damageColorIndex;
    public ProcChainMask procChainMask;
    public DamageTypeCombo? damageTypeOverride;
    public bool useSpeedOverride;
    float _speedOverride;

    // Left unset, the prefab's own speed is used.
    public float speedOverride
    {
        get => _speedOverride;
        set { _speedOverride = value; useSpeedOverride = true; }
    }
}

public class ProjectileManager : MonoBehaviour
{
    static ProjectileManager _instance;

    // Made on first use, so states can always fire.
    public static ProjectileManager instance
    {
        get
        {
            if (!_instance) _instance = new GameObject("ProjectileManager").AddComponent<ProjectileManager>();
            return _instance;
        }
    }

    void Awake()
    {
        if (!_instance) _instance = this;
    }

    public void FireProjectile(GameObject prefab, Vector3 position, Quaternion rotation, GameObject owner, float damage, float force, bool crit,
        DamageColorIndex damageColorIndex = DamageColorIndex.Default, GameObject target = null, float speedOverride = -1f, DamageTypeCombo? damageTypeOverride = null)
    {
        var info = new FireProjectileInfo
        {
            projectilePrefab = prefab, position = position, rotation = rotation, owner = owner, damage = damage, force = force,
            crit = crit, damageColorIndex = damageColorIndex, target = target, damageTypeOverride = damageTypeOverride,
        };
        if (speedOverride != -1f) info.speedOverride = speedOverride;
        FireProjectile(info);
    }

    // Spawns the projectile with the owner, its team, damage and speed; the stand-in host is the server.
    public void FireProjectile(FireProjectileInfo fireProjectileInfo)
    {
        var prefab = fireProjectileInfo.projectilePrefab;
        if (!prefab) return;
        var rotation = fireProjectileInfo.rotation;
        if (rotation.x == 0f && rotation.y == 0f && rotation.z == 0f && rotation.w == 0f) rotation = Quaternion.identity;
        var projectile = Instantiate(prefab, fireProjectileInfo.position, rotation);

        var controller = projectile.GetComponent<ProjectileController>();
        if (controller)
        {
            controller.owner = fireProjectileInfo.owner;
            controller.target = fireProjectileInfo.target;
            controller.procChainMask = fireProjectileInfo.procChainMask;
        }
        var owner = fireProjectileInfo.owner;
        var ownerTeam = owner ? owner.GetComponent<TeamComponent>() : null;
        var filter = projectile.GetComponent<TeamFilter>();
        if (!filter) filter = projectile.AddComponent<TeamFilter>();
        filter.teamIndex = ownerTeam ? ownerTeam.teamIndex : AttackRules.TeamOf(owner);

        var damage = projectile.GetComponent<ProjectileDamage>();
        if (damage)
        {
            damage.damage = fireProjectileInfo.damage;
            damage.crit = fireProjectileInfo.crit;
            damage.force = fireProjectileInfo.force;
            damage.damageColorIndex = fireProjectileInfo.damageColorIndex;
            if (fireProjectileInfo.damageTypeOverride.HasValue) damage.damageType = fireProjectileInfo.damageTypeOverride.Value;
        }
        if (fireProjectileInfo.useSpeedOverride)
        {
            var simple = projectile.GetComponent<ProjectileSimple>();
            if (simple) simple.desiredForwardSpeed = fireProjectileInfo.speedOverride;
        }
    }
}

// Like the game's, it brings a TeamFilter with it.
[RequireComponent(typeof(TeamFilter))]
public class ProjectileController : MonoBehaviour
{
    public GameObject owner;
    public GameObject target;
    public GameObject ghostPrefab;
    public AssetReferenceT<GameObject> ghostPrefabAddress;
    public ProjectileGhostController ghost;
    public ProcChainMask procChainMask;
    public bool allowPrediction = true;
    public bool cannotBeDeleted;
    public bool CanBeParried = true;

    public GameObject Networkowner
    {
        get => owner;
        set => owner = value;
    }

    // The ghost comes from the address when it has one, else from ghostPrefab, and follows this projectile.
    void Start()
    {
        var prefab = ghostPrefab;
        var key = ghostPrefabAddress != null ? ghostPrefabAddress.AssetGUID : null;
        if (!string.IsNullOrEmpty(key))
        {
            var loaded = Addressables.LoadAssetAsync<GameObject>(ghostPrefabAddress).WaitForCompletion();
            if (loaded) prefab = loaded;
        }
        if (!prefab) return;
        var ghostObject = Instantiate(prefab, transform.position, transform.rotation);
        ghost = ghostObject.GetComponent<ProjectileGhostController>();
        if (!ghost) ghost = ghostObject.AddComponent<ProjectileGhostController>();
        ghost.authorityTransform = transform;
    }

    void OnDestroy()
    {
        if (ghost) Destroy(ghost.gameObject);
    }

    // Stand-in helper: the nearest world surface or hostile live hurt box swept (as a sphere) between two points.
    public static bool SweepForImpact(GameObject projectile, Vector3 from, Vector3 to, float radius, bool hitWorld, bool hitCharacters,
        out ProjectileImpactInfo impact, out HurtBox hurtBox)
    {
        impact = default;
        hurtBox = null;
        var step = to - from;
        var distance = step.magnitude;
        var direction = distance > 1e-5f ? step / distance : projectile.transform.forward;
        float best = float.PositiveInfinity;
        if (hitWorld)
        {
            foreach (var hit in Physics.SphereCastAll(from, radius, direction, distance, (int)LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                if (!hit.collider || hit.distance >= best) continue;
                best = hit.distance;
                impact = new ProjectileImpactInfo
                {
                    collider = hit.collider,
                    estimatedPointOfImpact = hit.distance > 0f ? hit.point : from,
                    estimatedImpactNormal = hit.distance > 0f ? hit.normal : -direction,
                };
            }
        }
        if (hitCharacters)
        {
            var controller = projectile.GetComponent<ProjectileController>();
            var owner = controller ? controller.owner : null;
            var filter = projectile.GetComponent<TeamFilter>();
            var team = filter ? filter.teamIndex : AttackRules.TeamOf(owner);
            foreach (var box in HurtBox.Live())
            {
                var health = box.healthComponent;
                if (!health.alive || (health.body && health.body.gameObject == owner)) continue;
                if (!AttackRules.IsHostile(team, box.teamIndex)) continue;
                var along = Mathf.Clamp(Vector3.Dot(box.center - from, direction), 0f, distance);
                var onPath = from + direction * along;
                var point = box.ClosestPoint(onPath);
                if (Vector3.Distance(point, onPath) > radius || along >= best) continue;
                best = along;
                hurtBox = box;
                impact = new ProjectileImpactInfo
                {
                    collider = box.collider,
                    estimatedPointOfImpact = point,
                    estimatedImpactNormal = (onPath - point).sqrMagnitude > 1e-8f ? (onPath - point).normalized : -direction,
                };
            }
        }
        return best < float.PositiveInfinity;
    }
}

public struct ProjectileImpactInfo
{
    public Collider collider;
    public Vector3 estimatedPointOfImpact;
    public Vector3 estimatedImpactNormal;
}

public class ProjectileDamage : MonoBehaviour
{
    public float damage;
    public bool crit;
    public float force;
    public DamageColorIndex damageColorIndex;
    public DamageTypeCombo damageType;
}

// Flies forward at desiredForwardSpeed and is destroyed after lifetime, spawning lifetimeExpiredEffect.
public class ProjectileSimple : MonoBehaviour
{
    public float desiredForwardSpeed;
    public float lifetime = 5f;
    public bool updateAfterFiring;
    public bool enableVelocityOverLifetime;
    public GameObject lifetimeExpiredEffect;
    public float stopwatch;
    Rigidbody rigid;

    void Start()
    {
        rigid = GetComponent<Rigidbody>();
        SetForwardSpeed(desiredForwardSpeed);
    }

    public void SetForwardSpeed(float speed)
    {
        if (rigid) rigid.velocity = transform.forward * speed;
    }

    void FixedUpdate()
    {
        if (updateAfterFiring) SetForwardSpeed(desiredForwardSpeed);
        if (!rigid) transform.position += transform.forward * (desiredForwardSpeed * Time.fixedDeltaTime);
        stopwatch += Time.fixedDeltaTime;
        if (stopwatch < lifetime) return;
        if (lifetimeExpiredEffect) EffectManager.SimpleEffect(lifetimeExpiredEffect, transform.position, transform.rotation, true);
        Destroy(gameObject);
    }
}

// Homing: flies straight on for delayTimer, then turns at turnRate (degrees a second) toward its target, the
// ProjectileController's or else the nearest live enemy within maxSeekDistance; always at maxVelocity.
public class MissileController : MonoBehaviour
{
    public float maxVelocity = 25f;
    public float delayTimer = 0.1f;
    public float turnRate = 720f;
    public float maxSeekDistance = 100f;
    public HurtBox target;
    float timer;

    void Start()
    {
        var controller = GetComponent<ProjectileController>();
        var body = controller && controller.target ? controller.target.GetComponent<CharacterBody>() : null;
        if (body) target = body.mainHurtBox;
    }

    void FixedUpdate()
    {
        timer += Time.fixedDeltaTime;
        if (timer >= delayTimer)
        {
            if (!target || !target.healthComponent || !target.healthComponent.alive) target = FindTarget();
            if (target)
            {
                var to = target.center - transform.position;
                var turn = turnRate * Mathf.Deg2Rad * Time.fixedDeltaTime;
                transform.rotation = Util.QuaternionSafeLookRotation(Vector3.RotateTowards(transform.forward, to.normalized, turn, 0f));
            }
        }
        var rigid = GetComponent<Rigidbody>();
        if (rigid) rigid.velocity = transform.forward * maxVelocity;
        else transform.position += transform.forward * (maxVelocity * Time.fixedDeltaTime);
    }

    HurtBox FindTarget()
    {
        var filter = GetComponent<TeamFilter>();
        var team = filter ? filter.teamIndex : TeamIndex.None;
        HurtBox best = null;
        var bestDistance = maxSeekDistance;
        foreach (var box in HurtBox.Live())
        {
            if (!box.healthComponent.alive || !AttackRules.IsHostile(team, box.teamIndex)) continue;
            var distance = Vector3.Distance(box.center, transform.position);
            if (distance <= bestDistance) { best = box; bestDistance = distance; }
        }
        return best;
    }
}

public class ProjectileExplosion : MonoBehaviour
{
    public float blastRadius;
    public float blastDamageCoefficient = 1f;
    public float blastProcCoefficient = 1f;
    public bool fireChildren;
    public GameObject explosionEffect;
    public bool alive = true;

    // Blast for blastDamageCoefficient x the projectile's damage around it, then the projectile is gone.
    public void Detonate()
    {
        if (!alive) return;
        alive = false;
        var damage = GetComponent<ProjectileDamage>();
        var controller = GetComponent<ProjectileController>();
        var filter = GetComponent<TeamFilter>();
        var position = transform.position;
        if (blastRadius > 0f && damage)
        {
            var blast = new BlastAttack
            {
                attacker = controller ? controller.owner : null,
                inflictor = gameObject,
                position = position,
                radius = blastRadius,
                baseDamage = damage.damage * blastDamageCoefficient,
                baseForce = damage.force,
                crit = damage.crit,
                procCoefficient = blastProcCoefficient,
                falloffModel = BlastAttack.FalloffModel.None,
                damageType = damage.damageType,
            };
            if (filter) blast.teamIndex = filter.teamIndex;
            blast.Fire();
        }
        if (explosionEffect) EffectManager.SpawnEffect(explosionEffect, new EffectData { origin = position, scale = blastRadius }, true);
        Destroy(gameObject);
    }
}

// Explodes on hitting the world (destroyOnWorld) or an enemy (detonateOnEnemy), or when its fuse (lifetime) runs out.
public class ProjectileImpactExplosion : ProjectileExplosion
{
    public bool destroyOnWorld;
    public bool destroyOnEnemy = true;
    public bool detonateOnEnemy;
    public float lifetime;
    public float impactRadius = 0.25f;
    public float stopwatch;
    public bool hasImpact;
    Vector3 lastPosition;

    void Start() { lastPosition = transform.position; }

    void FixedUpdate()
    {
        stopwatch += Time.fixedDeltaTime;
        // Within Unity's default contact offset (0.01), so one the physics stopped on a surface has hit it.
        if (!hasImpact && ProjectileController.SweepForImpact(gameObject, lastPosition, transform.position, impactRadius + 0.01f, true, true, out var impact, out var hurtBox))
        {
            if (hurtBox ? detonateOnEnemy || destroyOnEnemy : destroyOnWorld || lifetime <= 0f)
            {
                transform.position = impact.estimatedPointOfImpact;
                Detonate();
                return;
            }
            // A fused projectile rests where it hit until the fuse runs out.
            hasImpact = true;
            transform.position = impact.estimatedPointOfImpact + impact.estimatedImpactNormal * impactRadius;
            var rigid = GetComponent<Rigidbody>();
            if (rigid) { rigid.velocity = Vector3.zero; rigid.useGravity = false; }
        }
        lastPosition = transform.position;
        if (lifetime > 0f && stopwatch >= lifetime) Detonate();
    }
}

// Hits what overlaps the projectile's hit boxes, each target once until reset (or every resetInterval).
public class ProjectileOverlapAttack : MonoBehaviour
{
    public float damageCoefficient = 1f;
    public GameObject impactEffect;
    public Vector3 forceVector;
    public float resetInterval = -1f;
    public UnityEvent onServerHit;
    public OverlapAttack attack;
    float resetTimer;

    void Start() { ResetOverlapAttack(); }

    public void ResetOverlapAttack()
    {
        var damage = GetComponent<ProjectileDamage>();
        var controller = GetComponent<ProjectileController>();
        var filter = GetComponent<TeamFilter>();
        attack = new OverlapAttack
        {
            attacker = controller ? controller.owner : null,
            inflictor = gameObject,
            damage = damage ? damage.damage * damageCoefficient : 0f,
            isCrit = damage && damage.crit,
            hitEffectPrefab = impactEffect,
            hitBoxGroup = GetComponent<HitBoxGroup>(),
            forceVector = forceVector,
        };
        if (damage) attack.damageType = damage.damageType;
        if (filter) attack.teamIndex = filter.teamIndex;
        resetTimer = resetInterval;
    }

    void FixedUpdate()
    {
        if (resetInterval > 0f)
        {
            resetTimer -= Time.fixedDeltaTime;
            if (resetTimer <= 0f) ResetOverlapAttack();
        }
        if (attack == null) ResetOverlapAttack();
        if (attack.Fire()) onServerHit?.Invoke();
    }
}

// Sticks the projectile to what it hits (the world and/or characters); stuck is true from then on.
public class ProjectileStickOnImpact : MonoBehaviour
{
    public bool ignoreCharacters;
    public bool ignoreWorld;
    public bool alignNormals = true;
    public float radius = 0.25f;
    public GameObject victim;
    public bool stuck { get; private set; }
    Transform stuckTo;
    Vector3 localPosition;
    Quaternion localRotation;
    Vector3 lastPosition;

    void Start() { lastPosition = transform.position; }

    void FixedUpdate()
    {
        if (stuck)
        {
            if (stuckTo)
            {
                transform.position = stuckTo.TransformPoint(localPosition);
                transform.rotation = stuckTo.rotation * localRotation;
            }
            return;
        }
        var sphere = GetComponent<SphereCollider>();
        var r = sphere ? sphere.radius : radius;
        // Contacts count within Unity's default contact offset (0.01), so a body the physics stopped on a surface sticks there.
        if (ProjectileController.SweepForImpact(gameObject, lastPosition, transform.position, r + 0.01f, !ignoreWorld, !ignoreCharacters, out var impact, out var hurtBox))
        {
            stuck = true;
            transform.position = impact.estimatedPointOfImpact + impact.estimatedImpactNormal * r;
            if (alignNormals) transform.rotation = Util.QuaternionSafeLookRotation(impact.estimatedImpactNormal);
            var rigid = GetComponent<Rigidbody>();
            if (rigid) { rigid.velocity = Vector3.zero; rigid.useGravity = false; rigid.isKinematic = true; }
            var simple = GetComponent<ProjectileSimple>();
            if (simple) simple.updateAfterFiring = false;
            victim = hurtBox && hurtBox.healthComponent ? hurtBox.healthComponent.gameObject : null;
            stuckTo = hurtBox ? hurtBox.transform : impact.collider ? impact.collider.transform : null;
            if (stuckTo)
            {
                localPosition = stuckTo.InverseTransformPoint(transform.position);
                localRotation = Quaternion.Inverse(stuckTo.rotation) * transform.rotation;
            }
        }
        lastPosition = transform.position;
    }
}

// The visible stand-in of a projectile; follows authorityTransform and goes when it goes.
public class ProjectileGhostController : MonoBehaviour
{
    public Transform authorityTransform;

    void Update()
    {
        if (!authorityTransform) { Destroy(gameObject); return; }
        transform.position = authorityTransform.position;
        transform.rotation = authorityTransform.rotation;
    }
}

/// <summary>
/// In this stub this is an empty component that does nothing. The game's version sends the
/// projectile's position and rotation over the network.
/// </summary>
public class ProjectileNetworkTransform : MonoBehaviour { }

// Flies out for charge x distanceMultiplier seconds, turns round over transitionDuration, returns to its owner.
public class BoomerangProjectile : MonoBehaviour
{
    public enum BoomerangState { FlyOut, Transition, FlyBack }

    public float travelSpeed = 40f;
    public float charge = 1f;
    public float distanceMultiplier = 1f;
    public float transitionDuration = 0.5f;
    public bool shouldChargeEffectDamage;
    public bool canHitWorld;
    public GameObject impactSpark;
    public UnityEvent onFlyBack;
    public BoomerangState boomerangState;
    public float stopwatch;
    public float returnDistance = 2f;
    Rigidbody rigid;

    void Start() { rigid = GetComponent<Rigidbody>(); }

    GameObject Owner()
    {
        var controller = GetComponent<ProjectileController>();
        return controller ? controller.owner : null;
    }

    void SetVelocity(Vector3 velocity)
    {
        if (rigid) rigid.velocity = velocity;
        else transform.position += velocity * Time.fixedDeltaTime;
    }

    void FixedUpdate()
    {
        stopwatch += Time.fixedDeltaTime;
        var owner = Owner();
        Vector3 toOwner = Vector3.zero;
        if (owner)
        {
            var body = owner.GetComponent<CharacterBody>();
            toOwner = (body ? body.corePosition : owner.transform.position) - transform.position;
        }
        switch (boomerangState)
        {
            case BoomerangState.FlyOut:
                SetVelocity(transform.forward * travelSpeed);
                if (stopwatch >= charge * distanceMultiplier) BeginTransition();
                break;
            case BoomerangState.Transition:
                var t = transitionDuration > 0f ? Mathf.Clamp01(stopwatch / transitionDuration) : 1f;
                SetVelocity(Vector3.Lerp(transform.forward * travelSpeed, toOwner.normalized * travelSpeed, t));
                if (t >= 1f) FlyBack();
                break;
            case BoomerangState.FlyBack:
                if (!owner || toOwner.magnitude <= returnDistance) { Destroy(gameObject); return; }
                SetVelocity(toOwner.normalized * travelSpeed);
                break;
        }
    }

    void BeginTransition()
    {
        boomerangState = BoomerangState.Transition;
        stopwatch = 0f;
    }

    void FlyBack()
    {
        boomerangState = BoomerangState.FlyBack;
        stopwatch = 0f;
        canHitWorld = false;
        onFlyBack?.Invoke();
    }

    // A wall hit before the return sends it straight back (no turn into the wall).
    public void OnProjectileImpact(ProjectileImpactInfo impactInfo)
    {
        if (!canHitWorld || boomerangState == BoomerangState.FlyBack) return;
        if (impactSpark) EffectManager.SimpleEffect(impactSpark, impactInfo.estimatedPointOfImpact, Util.QuaternionSafeLookRotation(impactInfo.estimatedImpactNormal), true);
        FlyBack();
    }
}
