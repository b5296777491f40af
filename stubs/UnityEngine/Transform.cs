// Stand-in for UnityEngine's Transform (not the real engine): plain TRS hierarchy, world = parent world * local.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine;

public class Transform : Component, IEnumerable
{
    internal Vector3 m_LocalPosition;
    internal Quaternion m_LocalRotation = Quaternion.identity;
    internal Vector3 m_LocalScale = Vector3.one;
    internal Transform m_Parent;
    internal readonly List<Transform> m_Children = new();

    protected Transform() { }

    public Vector3 localPosition { get => m_LocalPosition; set => m_LocalPosition = value; }
    public Quaternion localRotation { get => m_LocalRotation; set => m_LocalRotation = value.normalized; }
    public Vector3 localScale { get => m_LocalScale; set => m_LocalScale = value; }

    public Vector3 position
    {
        get => m_Parent == null ? m_LocalPosition : m_Parent.TransformPoint(m_LocalPosition);
        set => m_LocalPosition = m_Parent == null ? value : m_Parent.InverseTransformPoint(value);
    }

    public Quaternion rotation
    {
        get => m_Parent == null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation;
        set => m_LocalRotation = (m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value).normalized;
    }

    public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }

    // The product of the scales up the chain.
    public Vector3 lossyScale => m_Parent == null ? m_LocalScale : Vector3.Scale(m_Parent.lossyScale, m_LocalScale);

    public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
    public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
    public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

    public Transform parent
    {
        get => m_Parent;
        set => SetParent(value, true);
    }

    public bool IsChildOf(Transform other)
    {
        for (Transform t = this; t != null; t = t.m_Parent)
        {
            if (t == other)
                return true;
        }
        return false;
    }

    // worldPositionStays keeps the world pose and recomputes the local values; otherwise the local values are kept.
    public void SetParent(Transform p, bool worldPositionStays)
    {
        if (p is not null && (p.m_Destroyed || p.IsChildOf(this)))
            return;
        Vector3 worldPosition = position, worldScale = lossyScale;
        Quaternion worldRotation = rotation;
        SetParentRaw(p);
        if (worldPositionStays)
        {
            rotation = worldRotation;
            position = worldPosition;
            m_LocalScale = p == null ? worldScale : Divide(worldScale, p.lossyScale);
        }
        World.SyncTree(gameObject);
    }

    internal void SetParentRaw(Transform p)
    {
        m_Parent?.m_Children.Remove(this);
        m_Parent = p;
        p?.m_Children.Add(this);
    }

    private static Vector3 Divide(Vector3 a, Vector3 b) => new(b.x != 0f ? a.x / b.x : a.x, b.y != 0f ? a.y / b.y : a.y, b.z != 0f ? a.z / b.z : a.z);

    public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
    {
        this.rotation = rotation;
        this.position = position;
    }

    // Turns in local space: rotation = rotation * AngleAxis(angle, axis).
    public void Rotate(Vector3 axis, float angle) => rotation = rotation * Quaternion.AngleAxis(angle, axis);

    public Vector3 TransformPoint(Vector3 p)
    {
        Vector3 local = m_LocalPosition + m_LocalRotation * Vector3.Scale(m_LocalScale, p);
        return m_Parent == null ? local : m_Parent.TransformPoint(local);
    }

    public Vector3 InverseTransformPoint(Vector3 p)
    {
        Vector3 inParent = m_Parent == null ? p : m_Parent.InverseTransformPoint(p);
        return Divide0(Quaternion.Inverse(m_LocalRotation) * (inParent - m_LocalPosition), m_LocalScale);
    }

    // Rotation and scale, no translation.
    public Vector3 TransformVector(Vector3 v)
    {
        Vector3 local = m_LocalRotation * Vector3.Scale(m_LocalScale, v);
        return m_Parent == null ? local : m_Parent.TransformVector(local);
    }

    public Vector3 InverseTransformVector(Vector3 v)
    {
        Vector3 inParent = m_Parent == null ? v : m_Parent.InverseTransformVector(v);
        return Divide0(Quaternion.Inverse(m_LocalRotation) * inParent, m_LocalScale);
    }

    // Rotation only, no scale.
    public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

    private static Vector3 Divide0(Vector3 a, Vector3 b) => new(b.x != 0f ? a.x / b.x : 0f, b.y != 0f ? a.y / b.y : 0f, b.z != 0f ? a.z / b.z : 0f);

    // Enumerates the direct children.
    public IEnumerator GetEnumerator() => m_Children.ToArray().GetEnumerator();
}
