// Stand-in for UnityEngine.Object and ScriptableObject (not the real engine): names, Unity-null, Destroy, Instantiate.
using System;

namespace UnityEngine;

public class Object
{
    private static int s_NextId;
    private string m_Name = "";
    private int m_InstanceId = ++s_NextId;
    internal bool m_Destroyed;

    public virtual string name
    {
        get => m_Name;
        set => m_Name = value ?? "";
    }

    public int GetInstanceID() => m_InstanceId;

    internal static bool Alive(Object o) => o is not null && !o.m_Destroyed;

    // A destroyed object compares equal to null and converts to false.
    public static bool operator ==(Object a, Object b)
    {
        bool aNull = !Alive(a), bNull = !Alive(b);
        if (aNull || bNull)
            return aNull && bNull;
        return ReferenceEquals(a, b);
    }

    public static bool operator !=(Object a, Object b) => !(a == b);

    public static implicit operator bool(Object o) => Alive(o);

    public override bool Equals(object other) => ReferenceEquals(this, other);
    public override int GetHashCode() => m_InstanceId;
    public override string ToString() => m_Name + " (" + GetType().FullName + ")";

    // Deferred: the object lives on until the end of the current world step (or of the step t seconds later).
    public static void Destroy(Object obj) => Destroy(obj, 0f);

    public static void Destroy(Object obj, float t)
    {
        if (Alive(obj))
            World.QueueDestroy(obj, t);
    }

    public static void DestroyImmediate(Object obj)
    {
        if (Alive(obj))
            obj.DestroyNow();
    }

    internal virtual void DestroyNow() => m_Destroyed = true;

    public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Instantiate(original, null, false, null, null, true);

    public static T Instantiate<T>(T original, Transform parent) where T : Object =>
        (T)Cloner.Instantiate(original, parent, false, null, null, true);

    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
        (T)Cloner.Instantiate(original, null, true, position, rotation, true);

    // A field-by-field copy of a non-GameObject asset (used by Instantiate).
    internal Object ShallowCopy()
    {
        var copy = (Object)MemberwiseClone();
        copy.m_InstanceId = ++s_NextId;
        copy.m_Destroyed = false;
        return copy;
    }
}

public class ScriptableObject : Object
{
    public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

    // A fresh instance (field initialisers run, empty name) that gets Awake then OnEnable, as assets do.
    public static ScriptableObject CreateInstance(Type type)
    {
        var instance = (ScriptableObject)Activator.CreateInstance(type, true);
        instance.Wake();
        return instance;
    }

    internal void Wake()
    {
        World.Send(this, World.Message.Awake);
        World.Send(this, World.Message.OnEnable);
    }

    internal override void DestroyNow()
    {
        World.Send(this, World.Message.OnDisable);
        World.Send(this, World.Message.OnDestroy);
        base.DestroyNow();
    }
}
