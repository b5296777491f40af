// Stand-in helper for UnityEngine's physics queries (not the real engine): analytic ray and distance tests.
using System;

namespace UnityEngine;

/// <summary>
/// Analytic ray-entry and signed-distance tests for spheres, capsule segments and boxes centred at
/// the origin, used by the collider stubs and the physics queries.
/// </summary>
internal static class Geometry
{
    internal static Vector3 ClosestOnSegment(Vector3 p, Vector3 a, Vector3 b)
    {
        Vector3 ab = b - a;
        float l2 = Vector3.Dot(ab, ab);
        return l2 < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l2);
    }

    internal static float SphereSeparation(Vector3 p, Vector3 c, float r, out Vector3 normal)
    {
        Vector3 v = p - c;
        float m = v.magnitude;
        normal = m > 1e-6f ? v / m : Vector3.up;
        return m - r;
    }

    // Ray (unit dir) from outside a sphere: entry distance and normal.
    internal static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t, out Vector3 normal)
    {
        t = 0f;
        normal = Vector3.zero;
        Vector3 m = o - c;
        float b = Vector3.Dot(m, d), cc = Vector3.Dot(m, m) - r * r;
        if (cc > 0f && b > 0f)
            return false;
        float disc = b * b - cc;
        if (disc < 0f)
            return false;
        t = Math.Max(0f, -b - (float)Math.Sqrt(disc));
        normal = (o + d * t - c).normalized;
        return true;
    }

    // Ray (unit dir) from outside a capsule (segment a-b, radius r).
    internal static bool RayCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r, out float t, out Vector3 normal)
    {
        float best = float.PositiveInfinity;
        Vector3 bestNormal = Vector3.zero;
        Vector3 ba = b - a;
        float baba = Vector3.Dot(ba, ba);
        if (baba > 1e-12f)
        {
            Vector3 oa = o - a;
            float bard = Vector3.Dot(ba, d), baoa = Vector3.Dot(ba, oa), rdoa = Vector3.Dot(d, oa), oaoa = Vector3.Dot(oa, oa);
            float qa = baba - bard * bard, qb = baba * rdoa - baoa * bard, qc = baba * oaoa - baoa * baoa - r * r * baba;
            float h = qb * qb - qa * qc;
            if (qa > 1e-12f && h >= 0f)
            {
                float tc = (-qb - (float)Math.Sqrt(h)) / qa;
                float y = baoa + tc * bard;
                if (tc >= 0f && y >= 0f && y <= baba)
                {
                    best = tc;
                    bestNormal = (oa + d * tc - ba * (y / baba)).normalized;
                }
            }
        }
        if (RaySphere(o, d, a, r, out float ta, out Vector3 na) && ta < best)
        {
            best = ta;
            bestNormal = na;
        }
        if (RaySphere(o, d, b, r, out float tb, out Vector3 nb) && tb < best)
        {
            best = tb;
            bestNormal = nb;
        }
        t = best;
        normal = bestNormal;
        return best < float.PositiveInfinity;
    }

    // Ray (unit dir) from outside an axis-aligned box centred at the origin with half extents h.
    internal static bool RayBox(Vector3 o, Vector3 d, Vector3 h, out float t, out Vector3 normal)
    {
        t = 0f;
        normal = Vector3.zero;
        float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
        int axis = -1;
        float sign = 0f;
        for (int i = 0; i < 3; i++)
        {
            if (Math.Abs(d[i]) < 1e-9f)
            {
                if (o[i] < -h[i] || o[i] > h[i])
                    return false;
                continue;
            }
            float inv = 1f / d[i];
            float t1 = (-h[i] - o[i]) * inv, t2 = (h[i] - o[i]) * inv;
            float near = Math.Min(t1, t2), far = Math.Max(t1, t2);
            if (near > tmin)
            {
                tmin = near;
                axis = i;
                sign = d[i] > 0f ? -1f : 1f;
            }
            tmax = Math.Min(tmax, far);
            if (tmin > tmax)
                return false;
        }
        if (axis < 0 || tmin < 0f)
            return false;
        t = tmin;
        normal[axis] = sign;
        return true;
    }

    // Ray against a box grown by r with rounded edges: three face-grown boxes and twelve edge capsules.
    internal static bool RayRoundedBox(Vector3 o, Vector3 d, Vector3 h, float r, out float t, out Vector3 normal)
    {
        if (r <= 1e-7f)
            return RayBox(o, d, h, out t, out normal);
        t = float.PositiveInfinity;
        normal = Vector3.zero;
        for (int i = 0; i < 3; i++)
        {
            Vector3 grown = h;
            grown[i] += r;
            if (RayBox(o, d, grown, out float ti, out Vector3 ni) && ti < t)
            {
                t = ti;
                normal = ni;
            }
            int j = (i + 1) % 3, k = (i + 2) % 3;
            for (int s = 0; s < 4; s++)
            {
                var a = new Vector3();
                a[j] = (s & 1) == 0 ? -h[j] : h[j];
                a[k] = (s & 2) == 0 ? -h[k] : h[k];
                Vector3 b = a;
                a[i] = -h[i];
                b[i] = h[i];
                if (RayCapsule(o, d, a, b, r, out float tc, out Vector3 nc) && tc < t)
                {
                    t = tc;
                    normal = nc;
                }
            }
        }
        return t < float.PositiveInfinity;
    }

    // Signed distance and outward normal of the box at the origin (normal of the nearest face when inside).
    internal static float BoxSeparation(Vector3 p, Vector3 h, out Vector3 normal)
    {
        Vector3 clamped = Vector3.Min(Vector3.Max(p, -h), h);
        Vector3 v = p - clamped;
        float m = v.magnitude;
        if (m > 1e-7f)
        {
            normal = v / m;
            return m;
        }
        int axis = 0;
        float best = float.NegativeInfinity;
        for (int i = 0; i < 3; i++)
        {
            float q = Math.Abs(p[i]) - h[i];
            if (q > best)
            {
                best = q;
                axis = i;
            }
        }
        normal = Vector3.zero;
        normal[axis] = p[axis] < 0f ? -1f : 1f;
        return best;
    }
}
