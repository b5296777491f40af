// Stand-in for UnityEngine's Collider, SphereCollider, CapsuleCollider and BoxCollider (not the real engine): analytic shapes.
using System;
using System.Collections.Generic;

namespace UnityEngine;

/// <summary>
/// Collider shapes are plain spheres, capsules and boxes tested analytically, and a moving body is
/// represented by a set of spheres that stand in for its shape.
/// </summary>
public abstract class Collider : Component
{
    private bool m_Enabled = true;

    public bool enabled { get => m_Enabled; set => m_Enabled = value; }
    public bool isTrigger { get; set; }
    public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);

    // World-space axis-aligned box around the shape.
    public Bounds bounds => WorldBounds();

    // Seen by physics: enabled, alive, active and not part of a prefab.
    internal bool InScene => Alive(this) && m_Enabled && m_GameObject.IsLive;

    internal virtual Bounds WorldBounds() => new(transform.position, Vector3.zero);

    // Signed distance from p to the surface (negative inside) and the outward normal there.
    internal virtual float Separation(Vector3 p, out Vector3 normal)
    {
        Vector3 v = p - transform.position;
        normal = v.magnitude > 1e-6f ? v.normalized : Vector3.up;
        return v.magnitude;
    }

    // First hit of a ray (unit dir) against the shape grown by `inflate`; the origin is outside the grown shape.
    internal virtual bool Cast(Vector3 origin, Vector3 dir, float inflate, out float t, out Vector3 normal)
    {
        // A collider type that does not override this is never hit by a ray or cast in this stub,
        // while every Unity collider shape can be hit.
        t = 0f;
        normal = Vector3.zero;
        return false;
    }

    // Spheres that together stand in for this shape when it moves (rigidbody sweeps).
    internal virtual void SweepSpheres(List<(Vector3 center, float radius)> into) => into.Add((transform.position, 0f));

    // The point of the collider closest to position (position itself when inside).
    public Vector3 ClosestPoint(Vector3 position)
    {
        float d = Separation(position, out Vector3 n);
        return d <= 0f ? position : position - n * d;
    }

    public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
    {
        hitInfo = default;
        if (Separation(ray.origin, out _) <= 0f || !Cast(ray.origin, ray.direction, 0f, out float t, out Vector3 n) || t > maxDistance)
            return false;
        hitInfo = new RaycastHit { point = ray.GetPoint(t), normal = n, distance = t, collider = this };
        return true;
    }

    internal static float MaxAbs(Vector3 v) => Math.Max(Math.Abs(v.x), Math.Max(Math.Abs(v.y), Math.Abs(v.z)));
}

public class SphereCollider : Collider
{
    public Vector3 center { get; set; }
    public float radius { get; set; } = 0.5f;

    internal Vector3 WorldCenter => transform.TransformPoint(center);
    internal float WorldRadius => radius * MaxAbs(transform.lossyScale);

    internal override Bounds WorldBounds() => new(WorldCenter, Vector3.one * (2f * WorldRadius));

    internal override float Separation(Vector3 p, out Vector3 normal) => Geometry.SphereSeparation(p, WorldCenter, WorldRadius, out normal);

    internal override bool Cast(Vector3 origin, Vector3 dir, float inflate, out float t, out Vector3 normal) =>
        Geometry.RaySphere(origin, dir, WorldCenter, WorldRadius + inflate, out t, out normal);

    internal override void SweepSpheres(List<(Vector3 center, float radius)> into) => into.Add((WorldCenter, WorldRadius));
}

public class CapsuleCollider : Collider
{
    public Vector3 center { get; set; }
    public float radius { get; set; } = 0.5f;
    public float height { get; set; } = 2f;
    // 0 = X, 1 = Y, 2 = Z.
    public int direction { get; set; } = 1;

    // The segment between the two cap centres and the radius, in world space.
    internal void WorldShape(out Vector3 a, out Vector3 b, out float r)
    {
        Vector3 scale = transform.lossyScale;
        int axis = Mathf.Clamp(direction, 0, 2);
        var local = new Vector3 { [axis] = 1f };
        r = radius * Math.Max(Math.Abs(scale[(axis + 1) % 3]), Math.Abs(scale[(axis + 2) % 3]));
        float half = Math.Max(height * 0.5f * Math.Abs(scale[axis]), r) - r;
        Vector3 c = transform.TransformPoint(center);
        Vector3 along = (transform.rotation * local) * half;
        a = c - along;
        b = c + along;
    }

    internal override Bounds WorldBounds()
    {
        WorldShape(out Vector3 a, out Vector3 b, out float r);
        var box = new Bounds(a, Vector3.one * (2f * r));
        box.Encapsulate(new Bounds(b, Vector3.one * (2f * r)));
        return box;
    }

    internal override float Separation(Vector3 p, out Vector3 normal)
    {
        WorldShape(out Vector3 a, out Vector3 b, out float r);
        return Geometry.SphereSeparation(p, Geometry.ClosestOnSegment(p, a, b), r, out normal);
    }

    internal override bool Cast(Vector3 origin, Vector3 dir, float inflate, out float t, out Vector3 normal)
    {
        WorldShape(out Vector3 a, out Vector3 b, out float r);
        return Geometry.RayCapsule(origin, dir, a, b, r + inflate, out t, out normal);
    }

    /// <summary>
    /// Unity sweeps the exact capsule; here a row of at most eight spheres along the segment stands
    /// in for it, so the shape is a little thinner between the spheres.
    /// </summary>
    internal override void SweepSpheres(List<(Vector3 center, float radius)> into)
    {
        WorldShape(out Vector3 a, out Vector3 b, out float r);
        float length = (b - a).magnitude;
        int count = r > 1e-4f ? Mathf.Clamp(Mathf.CeilToInt(length / r) + 1, 2, 8) : 2;
        if (length < 1e-4f)
            count = 1;
        for (int i = 0; i < count; i++)
            into.Add((count == 1 ? a : Vector3.Lerp(a, b, i / (float)(count - 1)), r));
    }
}

public class BoxCollider : Collider
{
    public Vector3 center { get; set; }
    public Vector3 size { get; set; } = Vector3.one;

    internal Vector3 WorldCenter => transform.TransformPoint(center);
    internal Vector3 WorldHalf => Vector3.Scale(size * 0.5f, Abs(transform.lossyScale));

    private static Vector3 Abs(Vector3 v) => new(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));

    internal override Bounds WorldBounds()
    {
        Quaternion q = transform.rotation;
        Vector3 h = WorldHalf;
        Vector3 extents = Abs(q * Vector3.right) * h.x + Abs(q * Vector3.up) * h.y + Abs(q * Vector3.forward) * h.z;
        return new Bounds(WorldCenter, extents * 2f);
    }

    internal override float Separation(Vector3 p, out Vector3 normal)
    {
        Quaternion q = transform.rotation;
        float d = Geometry.BoxSeparation(Quaternion.Inverse(q) * (p - WorldCenter), WorldHalf, out Vector3 local);
        normal = q * local;
        return d;
    }

    internal override bool Cast(Vector3 origin, Vector3 dir, float inflate, out float t, out Vector3 normal)
    {
        Quaternion q = transform.rotation, inv = Quaternion.Inverse(q);
        bool hit = Geometry.RayRoundedBox(inv * (origin - WorldCenter), inv * dir, WorldHalf, inflate, out t, out Vector3 local);
        normal = q * local;
        return hit;
    }

    /// <summary>
    /// Unity sweeps the box itself; this stub sweeps spheres as wide as the smallest half extent,
    /// so a moving box has rounded edges and corners and can pass closer to a surface there.
    /// </summary>
    internal override void SweepSpheres(List<(Vector3 center, float radius)> into)
    {
        // Spheres of the smallest half extent, spread over the two larger axes.
        Vector3 h = WorldHalf, c = WorldCenter;
        Quaternion q = transform.rotation;
        int small = h.x <= h.y && h.x <= h.z ? 0 : h.y <= h.z ? 1 : 2;
        int u = (small + 1) % 3, v = (small + 2) % 3;
        float r = h[small];
        int nu = r > 1e-4f ? Mathf.Clamp(Mathf.CeilToInt((h[u] - r) / r) + 1, 1, 4) : 2;
        int nv = r > 1e-4f ? Mathf.Clamp(Mathf.CeilToInt((h[v] - r) / r) + 1, 1, 4) : 2;
        for (int i = 0; i < nu; i++)
        {
            for (int j = 0; j < nv; j++)
            {
                var local = new Vector3
                {
                    [u] = nu == 1 ? 0f : Mathf.Lerp(-(h[u] - r), h[u] - r, i / (float)(nu - 1)),
                    [v] = nv == 1 ? 0f : Mathf.Lerp(-(h[v] - r), h[v] - r, j / (float)(nv - 1)),
                };
                into.Add((c + q * local, r));
            }
        }
    }
}
