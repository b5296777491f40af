// Stand-in for UnityEngine's small value types (not the real engine): Color, Rect, Bounds, Ray, LayerMask, Random.
using System;

namespace UnityEngine;

public struct Color : IEquatable<Color>
{
    public float r, g, b, a;

    public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    public Color(float r, float g, float b) : this(r, g, b, 1f) { }

    public static Color white => new(1f, 1f, 1f, 1f);
    public static Color black => new(0f, 0f, 0f, 1f);

    public static Color Lerp(Color a, Color b, float t)
    {
        t = Mathf.Clamp01(t);
        return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
    }

    public static Color operator *(Color c, float d) => new(c.r * d, c.g * d, c.b * d, c.a * d);

    /// <summary>
    /// Compares each channel within 1e-5, unlike Unity's Color.Equals, which compares the floats
    /// exactly.
    /// </summary>
    public bool Equals(Color o) => Math.Abs(r - o.r) < 1e-5f && Math.Abs(g - o.g) < 1e-5f && Math.Abs(b - o.b) < 1e-5f && Math.Abs(a - o.a) < 1e-5f;
    public override bool Equals(object obj) => obj is Color c && Equals(c);
    public override int GetHashCode() => r.GetHashCode() ^ (g.GetHashCode() << 2) ^ (b.GetHashCode() >> 2) ^ (a.GetHashCode() >> 1);
    public override string ToString() => FormattableString.Invariant($"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})");
}

public struct Rect
{
    public float x, y, width, height;

    public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }

    public override string ToString() => FormattableString.Invariant($"(x:{x:F2}, y:{y:F2}, width:{width:F2}, height:{height:F2})");
}

// An axis-aligned box: a mutable struct.
public struct Bounds
{
    private Vector3 m_Center, m_Extents;

    public Bounds(Vector3 center, Vector3 size) { m_Center = center; m_Extents = size * 0.5f; }

    public Vector3 center { get => m_Center; set => m_Center = value; }
    public Vector3 extents { get => m_Extents; set => m_Extents = value; }
    public Vector3 size { get => m_Extents * 2f; set => m_Extents = value * 0.5f; }
    public Vector3 min { get => m_Center - m_Extents; set => SetMinMax(value, max); }
    public Vector3 max { get => m_Center + m_Extents; set => SetMinMax(min, value); }

    public void SetMinMax(Vector3 min, Vector3 max)
    {
        m_Extents = (max - min) * 0.5f;
        m_Center = min + m_Extents;
    }

    public void Encapsulate(Vector3 point) => SetMinMax(Vector3.Min(min, point), Vector3.Max(max, point));

    public void Encapsulate(Bounds bounds)
    {
        Encapsulate(bounds.min);
        Encapsulate(bounds.max);
    }

    public override string ToString() => FormattableString.Invariant($"Center: {m_Center}, Extents: {m_Extents}");
}

public struct Ray
{
    private Vector3 m_Origin, m_Direction;

    public Ray(Vector3 origin, Vector3 direction) { m_Origin = origin; m_Direction = direction.normalized; }

    public Vector3 origin { get => m_Origin; set => m_Origin = value; }
    public Vector3 direction { get => m_Direction; set => m_Direction = value.normalized; }
    public Vector3 GetPoint(float distance) => m_Origin + m_Direction * distance;
    public override string ToString() => FormattableString.Invariant($"Origin: {m_Origin}, Dir: {m_Direction}");
}

// A bit mask where bit n stands for layer n.
public struct LayerMask
{
    private int m_Mask;

    public static implicit operator int(LayerMask mask) => mask.m_Mask;
    public static implicit operator LayerMask(int mask) => new() { m_Mask = mask };
    public override string ToString() => m_Mask.ToString();
}

// Random numbers from one seeded generator; World.Reset reseeds it.
public static class Random
{
    /// <summary>
    /// Starts from seed 0, so every run draws the same numbers; Unity seeds its generator from an
    /// arbitrary value at startup.
    /// </summary>
    private static System.Random rng = new(0);

    public static void InitState(int seed) => rng = new System.Random(seed);

    /// <summary>
    /// Never returns 1, since NextDouble stays below 1, unlike Unity's Random.value, which can
    /// return 1.
    /// </summary>
    public static float value => (float)rng.NextDouble();

    /// <summary>
    /// Never returns max exactly, unlike Unity's float Range, which includes max.
    /// </summary>
    public static float Range(float min, float max) => min + (max - min) * (float)rng.NextDouble();

    public static Vector3 onUnitSphere
    {
        get
        {
            // Uniform on the sphere: a uniform height and a uniform angle around it.
            float z = Range(-1f, 1f);
            float angle = Range(0f, 2f * Mathf.PI);
            float s = (float)Math.Sqrt(1f - z * z);
            return new Vector3(s * (float)Math.Cos(angle), s * (float)Math.Sin(angle), z);
        }
    }

    public static Vector3 insideUnitSphere => onUnitSphere * (float)Math.Pow(rng.NextDouble(), 1.0 / 3.0);
}
