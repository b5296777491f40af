// Stand-in for UnityEngine's GameObject, Component, Behaviour and MonoBehaviour (not the real engine): plain lifecycle.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

/// <summary>
/// GameObjects keep their components in a list and walk parent transforms to work out their
/// activity and prefab state. They hand component adds, state changes and destroys to World.
/// </summary>
public sealed class GameObject : Object
{
    internal readonly List<Component> m_Components = new();
    internal bool m_ActiveSelf = true;
    internal bool m_IsPrefab;
    private readonly Transform m_Transform;

    public GameObject() : this("New Game Object") { }

    public GameObject(string name)
    {
        this.name = name;
        m_Transform = (Transform)Attach(typeof(Transform));
        World.RegisterObject(this);
    }

    public GameObject(string name, params Type[] components) : this(name)
    {
        foreach (Type type in components)
            AddComponent(type);
    }

    public Transform transform => m_Transform;
    /// <summary>
    /// Any int is kept here, while Unity rejects layers outside 0 to 31; Physics shifts 1 by this
    /// value when it matches layer masks.
    /// </summary>
    public int layer { get; set; }

    public bool activeInHierarchy
    {
        get
        {
            for (Transform t = m_Transform; t != null; t = t.m_Parent)
            {
                if (!t.gameObject.m_ActiveSelf)
                    return false;
            }
            return true;
        }
    }

    // Under a root marked with World.MakePrefab: no messages, not seen by physics.
    internal bool IsDormant
    {
        get
        {
            for (Transform t = m_Transform; t != null; t = t.m_Parent)
            {
                if (t.gameObject.m_IsPrefab)
                    return true;
            }
            return false;
        }
    }

    // In the running scene: alive, active in the hierarchy and not part of a prefab.
    internal bool IsLive => !m_Destroyed && activeInHierarchy && !IsDormant;

    public void SetActive(bool value)
    {
        if (m_ActiveSelf == value)
            return;
        m_ActiveSelf = value;
        World.SyncTree(this);
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type componentType)
    {
        if (m_Destroyed || componentType == null || componentType.IsAbstract || !typeof(Component).IsAssignableFrom(componentType))
            return null;
        // Only renderers, rigidbodies and Transform are limited to one per object; the
        // DisallowMultipleComponent attribute that Unity honours is not checked.
        if (componentType == typeof(Transform) || (Unique(componentType) is Type unique && m_Components.Any(c => unique.IsInstanceOfType(c))))
        {
            World.Warn($"Can't add component '{componentType.Name}' to {name} because such a component is already added.");
            return null;
        }
        // Components a [RequireComponent] asks for are added first.
        foreach (RequireComponent require in componentType.GetCustomAttributes(typeof(RequireComponent), true))
        {
            foreach (Type needed in new[] { require.m_Type0, require.m_Type1, require.m_Type2 })
            {
                if (needed != null && GetComponent(needed) == null)
                    AddComponent(needed);
            }
        }
        Component component = Attach(componentType);
        World.Sync(component);
        return component;
    }

    // The engine allows one renderer, one rigidbody (and one transform) per object.
    private static Type Unique(Type t) =>
        typeof(Renderer).IsAssignableFrom(t) ? typeof(Renderer) : typeof(Rigidbody).IsAssignableFrom(t) ? typeof(Rigidbody) : null;

    // Adds a component without messages (used by the constructor and by Instantiate).
    internal Component Attach(Type componentType)
    {
        var component = (Component)Activator.CreateInstance(componentType, true);
        component.m_GameObject = this;
        m_Components.Add(component);
        World.RegisterComponent(component);
        return component;
    }

    public T GetComponent<T>()
    {
        foreach (Component c in m_Components)
        {
            if (c is T t)
                return t;
        }
        return default;
    }

    public Component GetComponent(Type type)
    {
        foreach (Component c in m_Components)
        {
            if (type.IsInstanceOfType(c))
                return c;
        }
        return null;
    }

    public T[] GetComponents<T>()
    {
        var result = new List<T>();
        foreach (Component c in m_Components)
        {
            if (c is T t)
                result.Add(t);
        }
        return result.ToArray();
    }

    // The object itself first, then its descendants depth-first; inactive objects are skipped unless asked for.
    public T GetComponentInChildren<T>(bool includeInactive)
    {
        if (!includeInactive && !activeInHierarchy)
            return default;
        T own = GetComponent<T>();
        if (own != null)
            return own;
        foreach (Transform child in m_Transform.m_Children)
        {
            T found = child.gameObject.GetComponentInChildren<T>(includeInactive);
            if (found != null)
                return found;
        }
        return default;
    }

    public T[] GetComponentsInChildren<T>(bool includeInactive)
    {
        var result = new List<T>();
        Collect(this, includeInactive, result);
        return result.ToArray();
    }

    private static void Collect<T>(GameObject go, bool includeInactive, List<T> result)
    {
        if (!includeInactive && !go.activeInHierarchy)
            return;
        foreach (Component c in go.m_Components)
        {
            if (c is T t)
                result.Add(t);
        }
        foreach (Transform child in go.m_Transform.m_Children)
            Collect(child.gameObject, includeInactive, result);
    }

    // The object itself first, then its ancestors.
    public T GetComponentInParent<T>(bool includeInactive)
    {
        for (Transform t = m_Transform; t != null; t = t.m_Parent)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy)
                continue;
            T found = t.gameObject.GetComponent<T>();
            if (found != null)
                return found;
        }
        return default;
    }

    internal override void DestroyNow() => World.DestroyObject(this);
}

public class Component : Object
{
    internal GameObject m_GameObject;

    public GameObject gameObject => m_GameObject;
    public Transform transform => m_GameObject?.transform;

    public override string name
    {
        get => m_GameObject != null ? m_GameObject.name : base.name;
        set
        {
            if (m_GameObject != null)
                m_GameObject.name = value;
            else
                base.name = value;
        }
    }

    public T GetComponent<T>() => m_GameObject.GetComponent<T>();
    public Component GetComponent(Type type) => m_GameObject.GetComponent(type);
    public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
    public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>(false);
    public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>(false);
    public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>(false);
    public T GetComponentInParent<T>(bool includeInactive) => m_GameObject.GetComponentInParent<T>(includeInactive);

    internal override void DestroyNow() => World.DestroyComponent(this);
}

public class Behaviour : Component
{
    internal bool m_Enabled = true;

    // A disabled behaviour gets no updates; switching calls OnDisable / OnEnable.
    public bool enabled
    {
        get => m_Enabled;
        set
        {
            if (m_Enabled == value)
                return;
            m_Enabled = value;
            World.Sync(this);
        }
    }
}

// Messages (Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnDisable, OnDestroy) are found by name.
public class MonoBehaviour : Behaviour
{
    internal bool m_Awoken, m_Started, m_OnEnabled;
}

[AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = true)]
public sealed class RequireComponent : Attribute
{
    public Type m_Type0, m_Type1, m_Type2;

    /// <summary>
    /// Only the one-type constructor exists, so m_Type1 and m_Type2 stay null unless set directly;
    /// Unity also has two- and three-type constructors.
    /// </summary>
    public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
}
