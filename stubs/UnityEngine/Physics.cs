// Stand-in for UnityEngine's Physics, Rigidbody and RaycastHit (not the real engine): plain queries and velocity integration.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

/// <summary>
/// Queries test every registered collider in turn. Each step moves live, non-kinematic rigidbodies
/// by their velocity and slides them along world-layer surfaces found by sphere sweeps.
/// </summary>
public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

public enum CollisionDetectionMode { Discrete = 0, Continuous = 1, ContinuousDynamic = 2, ContinuousSpeculative = 3 }

public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }

public struct RaycastHit
{
    public Vector3 point { get; set; }
    public Vector3 normal { get; set; }
    public float distance { get; set; }
    public Collider collider { get; set; }
}

public static class Physics
{
    public const int IgnoreRaycastLayer = 1 << 2;
    public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
    public const int AllLayers = ~0;
    // The layer rigidbodies collide with when they move (RoR2's world layer).
    internal const int WorldLayer = 11;
    // Gap kept between a moving body and the surface that stopped it; touching tolerance for overlaps.
    private const float Skin = 1e-3f, Touch = 1e-4f;

    public static Vector3 gravity { get; set; } = new(0f, -9.81f, 0f);
    public static bool queriesHitTriggers { get; set; } = true;

    internal static readonly HashSet<(int, int)> s_Ignored = new();

    private static (int, int) Pair(Collider a, Collider b)
    {
        int x = a.GetInstanceID(), y = b.GetInstanceID();
        return x < y ? (x, y) : (y, x);
    }

    // Turns contacts between the pair off (or back on).
    public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
    {
        if (collider1 is null || collider2 is null)
            return;
        if (ignore)
            s_Ignored.Add(Pair(collider1, collider2));
        else
            s_Ignored.Remove(Pair(collider1, collider2));
    }

    private static bool Accepts(Collider c, int mask, QueryTriggerInteraction q) =>
        c.InScene && (mask & (1 << c.gameObject.layer)) != 0
        && (!c.isTrigger || q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers));

    // Every collider a sphere (radius 0 = ray) meets moving along direction; start overlaps have distance 0.
    private static List<RaycastHit> Cast(Vector3 origin, float radius, Vector3 direction, float maxDistance, int mask, QueryTriggerInteraction q, bool startOverlaps)
    {
        var hits = new List<RaycastHit>();
        float length = direction.magnitude;
        if (length < 1e-9f)
            return hits;
        Vector3 d = direction / length;
        foreach (Collider c in World.s_Colliders.ToArray())
        {
            if (!Accepts(c, mask, q))
                continue;
            if (c.Separation(origin, out _) <= radius + 1e-5f)
            {
                if (startOverlaps)
                    hits.Add(new RaycastHit { point = c.ClosestPoint(origin), normal = -d, distance = 0f, collider = c });
                continue;
            }
            if (c.Cast(origin, d, radius, out float t, out Vector3 n) && t <= maxDistance)
                hits.Add(new RaycastHit { point = origin + d * t - n * radius, normal = n, distance = t, collider = c });
        }
        return hits;
    }

    private static bool Nearest(List<RaycastHit> hits, out RaycastHit hit)
    {
        hit = default;
        if (hits.Count == 0)
            return false;
        hit = hits.OrderBy(h => h.distance).First();
        return true;
    }

    // Rays that start inside a collider do not hit it. direction need not be normalised.
    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Nearest(Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);

    public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

    // The nearest hit; colliders the sphere already overlaps at the start are not reported.
    public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Nearest(Cast(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);

    // Every hit, unsorted; overlaps at the start come back with distance 0.
    public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = Mathf.Infinity,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Cast(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true).ToArray();

    // A moving body's stand-in spheres, each with the collider it comes from.
    private static List<(Collider own, Vector3 center, float radius)> Proxies(Collider[] own)
    {
        var result = new List<(Collider, Vector3, float)>();
        var spheres = new List<(Vector3 center, float radius)>();
        foreach (Collider c in own)
        {
            spheres.Clear();
            c.SweepSpheres(spheres);
            foreach ((Vector3 center, float radius) in spheres)
                result.Add((c, center, radius));
        }
        return result;
    }

    private struct Contact
    {
        public Collider other;
        public bool overlap;
        public float distance, depth;
        public Vector3 normal, point;
    }

    // Sweeps the body's solid colliders along dir: the nearest contact per other collider (overlaps: distance 0, with depth).
    private static Dictionary<Collider, Contact> Sweep(Rigidbody body, Vector3 dir, float maxDistance, Func<Collider, bool> accept)
    {
        Collider[] own = body.OwnColliders();
        var proxies = Proxies(own);
        var result = new Dictionary<Collider, Contact>();
        if (proxies.Count == 0)
            return result;
        bool moving = dir.sqrMagnitude > 0.5f;
        foreach (Collider other in World.s_Colliders.ToArray())
        {
            if (!other.InScene || own.Contains(other) || other.attachedRigidbody == body || !accept(other))
                continue;
            foreach ((Collider mine, Vector3 center, float radius) in proxies)
            {
                if (s_Ignored.Contains(Pair(mine, other)))
                    continue;
                var contact = new Contact { other = other };
                float separation = other.Separation(center, out Vector3 n);
                if (separation <= radius + Touch)
                {
                    contact.overlap = true;
                    contact.depth = radius - separation;
                    contact.normal = n;
                    contact.point = center - n * radius;
                }
                else if (moving && other.Cast(center, dir, radius, out float t, out n) && t <= maxDistance)
                {
                    contact.distance = t;
                    contact.normal = n;
                    contact.point = center + dir * t - n * radius;
                }
                else
                {
                    continue;
                }
                if (!result.TryGetValue(other, out Contact known) || contact.distance < known.distance
                    || (contact.distance == known.distance && contact.depth > known.depth))
                    result[other] = contact;
            }
        }
        return result;
    }

    internal static RaycastHit[] SweepTestAll(Rigidbody body, Vector3 direction, float maxDistance, QueryTriggerInteraction q)
    {
        Vector3 dir = direction.normalized;
        if (dir == Vector3.zero)
            return new RaycastHit[0];
        return Sweep(body, dir, maxDistance, c => Accepts(c, AllLayers, q)).Values
            .Select(c => new RaycastHit { point = c.point, normal = c.normal, distance = c.distance, collider = c.other }).ToArray();
    }

    /// <summary>
    /// Rigidbodies are only stopped by non-trigger colliders on layer WorldLayer and pass through
    /// all others, whereas Unity chooses which layers collide from its collision matrix.
    /// </summary>
    private static bool Blocks(Collider c) => c.gameObject.layer == WorldLayer && !c.isTrigger;

    // One physics step for every live rigidbody: queued moves, gravity, drag, spin, then motion stopped by world-layer surfaces.
    internal static void Simulate(float dt)
    {
        foreach (Rigidbody body in World.s_Bodies.ToArray())
        {
            if (!Object.Alive(body) || !body.gameObject.IsLive)
                continue;
            Transform t = body.transform;
            if (body.m_MoveRotation.HasValue)
                t.rotation = body.m_MoveRotation.Value;
            else if (!body.isKinematic && body.angularVelocity.sqrMagnitude > 1e-12f)
                t.rotation = Quaternion.AngleAxis(body.angularVelocity.magnitude * dt * Mathf.Rad2Deg, body.angularVelocity) * t.rotation;
            body.m_MoveRotation = null;
            if (body.isKinematic)
                continue;
            Vector3 v = body.velocity;
            if (body.useGravity)
                v += gravity * dt;
            v *= Mathf.Clamp01(1f - body.drag * dt);
            body.angularVelocity *= Mathf.Clamp01(1f - body.angularDrag * dt);
            body.velocity = v;
            Move(body, v * dt);
        }
    }

    private static void Move(Rigidbody body, Vector3 remaining)
    {
        Transform t = body.transform;
        if (!body.detectCollisions)
        {
            t.position += remaining;
            return;
        }
        // Out of anything the body already sinks into; motion into touched surfaces is dropped.
        foreach (Contact c in Sweep(body, Vector3.zero, 0f, Blocks).Values)
        {
            if (c.depth > 0f)
                t.position += c.normal * (c.depth + Skin);
            Clip(body, ref remaining, c.normal);
        }
        for (int i = 0; i < 4; i++)
        {
            float distance = remaining.magnitude;
            if (distance < 1e-7f)
                return;
            Vector3 dir = remaining / distance;
            Contact? nearest = null;
            foreach (Contact c in Sweep(body, dir, distance + Skin, Blocks).Values)
            {
                if (!c.overlap && Vector3.Dot(c.normal, dir) < 0f && (nearest == null || c.distance < nearest.Value.distance))
                    nearest = c;
            }
            if (nearest == null)
            {
                t.position += remaining;
                return;
            }
            float move = Math.Min(distance, Math.Max(0f, nearest.Value.distance - Skin));
            t.position += dir * move;
            remaining = dir * (distance - move);
            Clip(body, ref remaining, nearest.Value.normal);
        }
    }

    /// <summary>
    /// Contacts only remove the part of the velocity and motion that points into the surface, so
    /// bodies slide with no friction or bounce and push nothing, unlike Unity's physic-material
    /// response.
    /// </summary>
    private static void Clip(Rigidbody body, ref Vector3 remaining, Vector3 normal)
    {
        float into = Vector3.Dot(body.velocity, normal);
        if (into < 0f)
            body.velocity -= normal * into;
        float rest = Vector3.Dot(remaining, normal);
        if (rest < 0f)
            remaining -= normal * rest;
    }
}

public class Rigidbody : Component
{
    internal Quaternion? m_MoveRotation;

    public Vector3 velocity { get; set; }
    public Vector3 angularVelocity { get; set; }
    public bool useGravity { get; set; } = true;
    public bool isKinematic { get; set; }
    public bool detectCollisions { get; set; } = true;
    /// <summary>
    /// Mass only scales AddForce here; contacts never pass momentum between bodies.
    /// </summary>
    public float mass { get; set; } = 1f;
    public float drag { get; set; }
    public float angularDrag { get; set; } = 0.05f;
    /// <summary>
    /// Stored only: every body moves by the same sweep whatever mode is set, so fast bodies are not
    /// handled differently as they are in Unity.
    /// </summary>
    public CollisionDetectionMode collisionDetectionMode { get; set; }

    // Setting position or rotation teleports the body (its transform).
    public Vector3 position { get => transform.position; set => transform.position = value; }
    public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

    // Applied on the next physics step.
    public void MoveRotation(Quaternion rot) => m_MoveRotation = rot;

    public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
    {
        if (isKinematic)
            return;
        float m = mass > 0f ? mass : 1f;
        // Unity queues forces and applies them in the next step; here velocity changes at once,
        // scaled by Time.fixedDeltaTime for Force and Acceleration.
        velocity += mode switch
        {
            ForceMode.Force => force / m * Time.fixedDeltaTime,
            ForceMode.Acceleration => force * Time.fixedDeltaTime,
            ForceMode.Impulse => force / m,
            _ => force,
        };
    }

    // The enabled solid colliders that belong to this body.
    internal Collider[] OwnColliders() =>
        GetComponentsInChildren<Collider>(true).Where(c => c.InScene && !c.isTrigger && c.attachedRigidbody == this).ToArray();

    // Sweeps all of the body's colliders; every hit, including those already touching (distance 0).
    public RaycastHit[] SweepTestAll(Vector3 direction, float maxDistance = Mathf.Infinity,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Physics.SweepTestAll(this, direction, maxDistance, queryTriggerInteraction);
}
