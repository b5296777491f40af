// Stand-in for RoR2's hurt/hit boxes and attacks (not the real game): blast, bullet, melee overlap and target search over live hurt boxes.
using System.Collections.Generic;
using System.Linq;
using RoR2.Audio;
using UnityEngine;

namespace RoR2;

// A body's damageable shape (its collider); belongs to the body's HealthComponent.
public class HurtBox : MonoBehaviour
{
    public static readonly List<HurtBox> instancesList = new List<HurtBox>();

    public bool isBullseye = true;
    HealthComponent _healthComponent;

    public HealthComponent healthComponent
    {
        get => _healthComponent ? _healthComponent : (_healthComponent = GetComponentInParent<HealthComponent>());
        set => _healthComponent = value;
    }

    public Collider collider => GetComponent<Collider>();
    public TeamIndex teamIndex
    {
        get
        {
            var body = healthComponent ? healthComponent.body : null;
            return body ? body.teamIndex : TeamIndex.None;
        }
    }

    // Live and hittable: in the list, and its collider (if any) enabled.
    public bool hittable { get { var c = collider; return !c || c.enabled; } }

    public Vector3 ClosestPoint(Vector3 position)
    {
        var c = collider;
        return c ? c.ClosestPoint(position) : transform.position;
    }

    public Vector3 center
    {
        get { var c = collider; return c ? c.bounds.center : transform.position; }
    }

    void OnEnable() { if (!instancesList.Contains(this)) instancesList.Add(this); }
    void OnDisable() => instancesList.Remove(this);

    // Live hurt boxes, one list copy per query.
    public static HurtBox[] Live() => instancesList.Where(h => h && h.hittable && h.healthComponent).ToArray();
}

// A melee hit volume: a unit cube in its transform's space.
public class HitBox : MonoBehaviour
{
    // True when the point lies inside the box grown by margin (world units).
    public bool Contains(Vector3 point, float margin = 0f)
    {
        var local = transform.InverseTransformPoint(point);
        var s = transform.lossyScale;
        return Inside(local.x, s.x, margin) && Inside(local.y, s.y, margin) && Inside(local.z, s.z, margin);
    }

    static bool Inside(float local, float scale, float margin) =>
        Mathf.Abs(local) <= 0.5f + (Mathf.Abs(scale) > 1e-6f ? margin / Mathf.Abs(scale) : 0f);
}

public class HitBoxGroup : MonoBehaviour
{
    public string groupName;
    public HitBox[] hitBoxes = new HitBox[0];
}

// Shared rules of the attacks: who may hit whom, and the on-hit steps.
public static class AttackRules
{
    public static bool IsHostile(TeamIndex attackerTeam, TeamIndex victimTeam) =>
        attackerTeam == TeamIndex.None || victimTeam == TeamIndex.None || attackerTeam != victimTeam;

    public static TeamIndex TeamOf(GameObject attacker)
    {
        var body = attacker ? attacker.GetComponent<CharacterBody>() : null;
        return body ? body.teamIndex : TeamIndex.None;
    }

    public static void Deal(DamageInfo damageInfo, HealthComponent victim, GameObject hitObject)
    {
        victim.TakeDamage(damageInfo);
        GlobalEventManager.instance.OnHitEnemy(damageInfo, victim.gameObject);
        GlobalEventManager.instance.OnHitAll(damageInfo, hitObject);
    }
}

public class BlastAttack
{
    public enum FalloffModel { None, Linear, SweetSpot }

    public struct HitPoint
    {
        public HurtBox hurtBox;
        public Vector3 hitPosition;
        public float distance;
    }

    public struct Result
    {
        public int hitCount;
        public HitPoint[] hitPoints;
    }

    public GameObject attacker;
    public GameObject inflictor;
    public TeamIndex teamIndex = TeamIndex.None;
    public Vector3 position;
    public float radius;
    public float baseDamage;
    public float baseForce;
    public Vector3 bonusForce;
    public float procCoefficient = 1f;
    public bool crit;
    public FalloffModel falloffModel = FalloffModel.Linear;
    public DamageTypeCombo damageType;
    public DamageColorIndex damageColorIndex;
    public AttackerFiltering attackerFiltering;
    public ProcChainMask procChainMask;

    // Every hostile hurt box within the radius, the nearest per entity, each entity hit once.
    public Result Fire()
    {
        var attackerHealth = attacker ? attacker.GetComponent<HealthComponent>() : null;
        var nearest = new Dictionary<HealthComponent, HitPoint>();
        foreach (var box in HurtBox.Live())
        {
            var victim = box.healthComponent;
            var self = victim == attackerHealth && attackerHealth;
            if (self && (attackerFiltering == AttackerFiltering.NeverHitSelf || attackerFiltering == AttackerFiltering.Default)) continue;
            if (!self && attackerFiltering != AttackerFiltering.AlwaysHit && !AttackRules.IsHostile(teamIndex, box.teamIndex)) continue;
            var point = box.ClosestPoint(position);
            var distance = Vector3.Distance(point, position);
            if (distance > radius) continue;
            if (!nearest.TryGetValue(victim, out var best) || distance < best.distance)
                nearest[victim] = new HitPoint { hurtBox = box, hitPosition = point, distance = distance };
        }
        var hits = nearest.Values.OrderBy(h => h.distance).ToArray();
        foreach (var hit in hits)
        {
            var victim = hit.hurtBox.healthComponent;
            if (!victim || !victim.alive) continue;
            var falloff = Falloff(hit.distance);
            var away = (hit.hurtBox.center - position).normalized;
            AttackRules.Deal(new DamageInfo
            {
                attacker = attacker,
                inflictor = inflictor,
                damage = baseDamage * falloff,
                crit = crit,
                position = hit.hitPosition,
                force = away * (baseForce * falloff) + bonusForce,
                procCoefficient = procCoefficient,
                damageType = damageType,
                damageColorIndex = damageColorIndex,
                procChainMask = procChainMask,
            }, victim, hit.hurtBox.gameObject);
        }
        return new Result { hitCount = hits.Length, hitPoints = hits };
    }

    float Falloff(float distance)
    {
        var t = radius > 0f ? Mathf.Clamp01(distance / radius) : 0f;
        return falloffModel switch
        {
            FalloffModel.Linear => 1f - t * 0.5f,
            FalloffModel.SweetSpot => t < 0.25f ? 1f : 0.5f,
            _ => 1f,
        };
    }
}

public class BulletAttack
{
    public enum FalloffModel { None, DefaultBullet, Buckshot }

    public GameObject owner;
    public GameObject weapon;
    public Vector3 origin;
    public Vector3 aimVector;
    public string muzzleName;
    public float damage = 1f;
    public float force;
    public float radius;
    public float maxDistance = 200f;
    public float minSpread;
    public float maxSpread;
    public uint bulletCount = 1;
    public float procCoefficient = 1f;
    public LayerMask stopperMask = LayerIndex.CommonMasks.bullet;
    public FalloffModel falloffModel = FalloffModel.DefaultBullet;
    public bool smartCollision;
    public bool isCrit;
    public GameObject tracerEffectPrefab;
    public GameObject hitEffectPrefab;
    public DamageTypeCombo damageType;
    public DamageColorIndex damageColorIndex;
    public ProcChainMask procChainMask;

    public void Fire()
    {
        if (aimVector.sqrMagnitude < 1e-8f) return;
        var tracerStart = MuzzlePosition();
        for (var i = 0u; i < bulletCount; i++) FireSingle(Spread(aimVector.normalized), tracerStart);
    }

    Vector3 MuzzlePosition()
    {
        var source = weapon ? weapon : owner;
        if (source && !string.IsNullOrEmpty(muzzleName))
        {
            var locator = source.GetComponent<ModelLocator>();
            var model = locator ? locator.modelTransform : null;
            var children = model ? model.GetComponent<ChildLocator>() : null;
            var muzzle = children ? children.FindChild(muzzleName) : null;
            if (muzzle) return muzzle.position;
        }
        return origin;
    }

    Vector3 Spread(Vector3 direction)
    {
        if (maxSpread <= 0f && minSpread <= 0f) return direction;
        var angle = Mathf.Lerp(minSpread, maxSpread, Random.value);
        var side = Vector3.Cross(direction, Mathf.Abs(direction.y) > 0.99f ? Vector3.right : Vector3.up).normalized;
        var tilted = Quaternion.AngleAxis(angle, side) * direction;
        return (Quaternion.AngleAxis(Random.value * 360f, direction) * tilted).normalized;
    }

    // Stops at the first stopper-layer surface; hits hostile hurt boxes along the way (all of them when
    // characters are not in the stopper mask, else only the nearest).
    void FireSingle(Vector3 direction, Vector3 tracerStart)
    {
        var entityMask = (int)LayerIndex.entityPrecise.mask;
        var worldMask = (int)stopperMask & ~entityMask;
        var length = maxDistance;
        if (Physics.Raycast(origin, direction, out var wall, maxDistance, worldMask, QueryTriggerInteraction.Ignore)) length = wall.distance;
        var ownerHealth = owner ? owner.GetComponent<HealthComponent>() : null;
        var ownerTeam = AttackRules.TeamOf(owner);
        var ray = new Ray(origin, direction);
        var hits = new List<(HurtBox box, Vector3 point, float distance)>();
        foreach (var box in HurtBox.Live())
        {
            if (box.healthComponent == ownerHealth || !AttackRules.IsHostile(ownerTeam, box.teamIndex)) continue;
            if (TryHit(box, ray, length, out var point, out var distance)) hits.Add((box, point, distance));
        }
        hits.Sort((a, b) => a.distance.CompareTo(b.distance));
        var pierce = ((int)stopperMask & entityMask) == 0;
        var struck = new HashSet<HealthComponent>();
        var end = origin + direction * length;
        foreach (var hit in hits)
        {
            if (!struck.Add(hit.box.healthComponent)) continue;
            if (!pierce) end = hit.point;
            var falloff = Falloff(hit.distance);
            AttackRules.Deal(new DamageInfo
            {
                attacker = owner,
                inflictor = weapon ? weapon : owner,
                damage = damage * falloff,
                crit = isCrit,
                position = hit.point,
                force = direction * (force * falloff),
                procCoefficient = procCoefficient,
                damageType = damageType,
                damageColorIndex = damageColorIndex,
                procChainMask = procChainMask,
            }, hit.box.healthComponent, hit.box.gameObject);
            if (hitEffectPrefab) EffectManager.SpawnEffect(hitEffectPrefab, new EffectData { origin = hit.point, rotation = Util.QuaternionSafeLookRotation(-direction) }, true);
            if (!pierce) break;
        }
        if (hits.Count == 0 && length < maxDistance && hitEffectPrefab)
            EffectManager.SpawnEffect(hitEffectPrefab, new EffectData { origin = end, rotation = Util.QuaternionSafeLookRotation(wall.normal) }, true);
        if (tracerEffectPrefab) EffectManager.SpawnEffect(tracerEffectPrefab, new EffectData { origin = end, start = tracerStart }, true);
    }

    bool TryHit(HurtBox box, Ray ray, float length, out Vector3 point, out float distance)
    {
        var c = box.collider;
        if (c && c.Raycast(ray, out var hit, length)) { point = hit.point; distance = hit.distance; return true; }
        // Thick bullets (and boxes without a collider): the nearest approach of the ray to the box.
        var center = box.center;
        distance = Mathf.Clamp(Vector3.Dot(center - ray.origin, ray.direction), 0f, length);
        var onRay = ray.GetPoint(distance);
        point = box.ClosestPoint(onRay);
        return Vector3.Distance(point, onRay) <= Mathf.Max(radius, c ? 0f : 0.5f);
    }

    float Falloff(float distance) => falloffModel switch
    {
        FalloffModel.DefaultBullet => Mathf.Lerp(1f, 0.5f, (distance - 25f) / 35f),
        FalloffModel.Buckshot => Mathf.Lerp(1f, 0.25f, (distance - 10f) / 15f),
        _ => 1f,
    };
}

// A melee swing: every Fire hits hostile hurt boxes inside the group's hit boxes, each entity at most once per attack.
public class OverlapAttack
{
    public GameObject attacker;
    public GameObject inflictor;
    public TeamIndex teamIndex = TeamIndex.None;
    public AttackerFiltering attackerFiltering = AttackerFiltering.NeverHitSelf;
    public HitBoxGroup hitBoxGroup;
    public float damage = 1f;
    public float procCoefficient = 1f;
    public bool isCrit;
    public Vector3 forceVector;
    public float pushAwayForce;
    public GameObject hitEffectPrefab;
    public NetworkSoundEventIndex impactSound = NetworkSoundEventIndex.Invalid;
    public DamageTypeCombo damageType;
    public DamageColorIndex damageColorIndex;
    public ProcChainMask procChainMask;
    public readonly List<HealthComponent> ignoredHealthComponentList = new List<HealthComponent>();

    public bool Fire(List<HurtBox> hitResults = null)
    {
        if (!hitBoxGroup || hitBoxGroup.hitBoxes == null) return false;
        var attackerHealth = attacker ? attacker.GetComponent<HealthComponent>() : null;
        var any = false;
        foreach (var box in HurtBox.Live())
        {
            var victim = box.healthComponent;
            if (ignoredHealthComponentList.Contains(victim)) continue;
            if (victim == attackerHealth && attackerFiltering != AttackerFiltering.AlwaysHitSelf) continue;
            if (victim != attackerHealth && !AttackRules.IsHostile(teamIndex, box.teamIndex)) continue;
            if (!Overlaps(box, out var point)) continue;
            ignoredHealthComponentList.Add(victim);
            if (!victim.alive) continue;
            any = true;
            hitResults?.Add(box);
            var away = attacker ? (box.center - attacker.transform.position).normalized : Vector3.zero;
            AttackRules.Deal(new DamageInfo
            {
                attacker = attacker,
                inflictor = inflictor,
                damage = damage,
                crit = isCrit,
                position = point,
                force = forceVector + away * pushAwayForce,
                procCoefficient = procCoefficient,
                damageType = damageType,
                damageColorIndex = damageColorIndex,
                procChainMask = procChainMask,
            }, victim, box.gameObject);
            // A melee hit's force shoves the victim's rigidbody (an impulse: a heavier body moves less).
            var rigid = victim.GetComponent<Rigidbody>();
            var force = forceVector + away * pushAwayForce;
            if (rigid && force != Vector3.zero) rigid.AddForce(force, ForceMode.Impulse);
            if (hitEffectPrefab) EffectManager.SimpleImpactEffect(hitEffectPrefab, point, away, true);
        }
        return any;
    }

    bool Overlaps(HurtBox box, out Vector3 point)
    {
        foreach (var hitBox in hitBoxGroup.hitBoxes)
        {
            if (!hitBox || !hitBox.gameObject.activeInHierarchy) continue;
            point = box.ClosestPoint(hitBox.transform.position);
            if (hitBox.Contains(point) || hitBox.Contains(box.center)) return true;
        }
        point = default;
        return false;
    }
}

// Finds hurt boxes by team, distance, angle and line of sight, then sorts them.
public class BullseyeSearch
{
    public enum SortMode { None, Distance, Angle, DistanceAndAngle }

    public CharacterBody viewer;
    public Vector3 searchOrigin;
    public Vector3 searchDirection;
    public float minDistanceFilter;
    public float maxDistanceFilter = float.PositiveInfinity;
    public float minAngleFilter;
    public float maxAngleFilter = 180f;
    public TeamMask teamMaskFilter = TeamMask.all;
    public bool filterByLoS = true;
    public bool filterByDistinctEntity;
    public SortMode sortMode = SortMode.Distance;

    List<(HurtBox box, float distance, float angle)> candidates = new List<(HurtBox, float, float)>();

    public void RefreshCandidates()
    {
        candidates = new List<(HurtBox, float, float)>();
        var hasDirection = searchDirection.sqrMagnitude > 1e-8f;
        // Every live hurt box with a health component is a candidate here, not only those with
        // isBullseye set. The game's search looks only at bullseye hurt boxes.
        foreach (var box in HurtBox.Live())
        {
            if (!teamMaskFilter.HasTeam(box.teamIndex)) continue;
            var body = box.healthComponent.body;
            if (viewer && body == viewer) continue;
            var point = box.center;
            var offset = point - searchOrigin;
            var distance = offset.magnitude;
            if (distance < minDistanceFilter || distance > maxDistanceFilter) continue;
            var angle = hasDirection ? Vector3.Angle(searchDirection, offset) : 0f;
            if (angle < minAngleFilter || angle > maxAngleFilter) continue;
            if (filterByLoS && distance > 0f &&
                Physics.Raycast(searchOrigin, offset / distance, distance, (int)LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
            candidates.Add((box, distance, angle));
        }
        candidates = (sortMode switch
        {
            SortMode.Distance => candidates.OrderBy(c => c.distance),
            SortMode.Angle => candidates.OrderBy(c => c.angle),
            SortMode.DistanceAndAngle => candidates.OrderBy(c => c.distance * (1f + c.angle / 30f)),
            _ => candidates.AsEnumerable(),
        }).ToList();
        if (filterByDistinctEntity)
        {
            var seen = new HashSet<HealthComponent>();
            candidates = candidates.Where(c => seen.Add(c.box.healthComponent)).ToList();
        }
    }

    public IEnumerable<HurtBox> GetResults() => candidates.Select(c => c.box).ToArray();
}
