// Stand-in world step (not Unity API) and UnityEngine.Time: advances the clock and sends MonoBehaviour messages in Unity's order.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace UnityEngine;

public static class Time
{
    public static float time { get; internal set; }
    public static float deltaTime { get; internal set; } = 0.02f;
    public static float fixedTime { get; internal set; }
    public static float fixedDeltaTime { get; set; } = 0.02f;
    public static int frameCount { get; internal set; }
}

public static class World
{
    private static readonly List<GameObject> s_Objects = new();
    private static readonly List<MonoBehaviour> s_Behaviours = new();
    internal static readonly List<Collider> s_Colliders = new();
    internal static readonly List<Rigidbody> s_Bodies = new();
    private static readonly List<(Object obj, float time)> s_PendingDestroy = new();
    private static double s_Clock;

    // Exceptions thrown by messages (logged and skipped, as the engine does) and engine warnings.
    public static readonly List<Exception> Errors = new();
    public static readonly List<string> Warnings = new();

    // One fixed step (Time.fixedDeltaTime) and one frame: Start, FixedUpdate, Rigidbody integration, Update, LateUpdate, then deferred Destroy.
    public static void Step()
    {
        // Objects destroyed outside a step (during load, between steps) go before the new step begins.
        ProcessDestroys();
        float dt = Time.fixedDeltaTime;
        s_Clock += dt;
        Time.fixedTime = (float)s_Clock;
        // Time.time always equals fixedTime here, and there is exactly one fixed step per frame,
        // so deltaTime always equals fixedDeltaTime and Update runs once per FixedUpdate. In
        // Unity, Time.time in Update is frame time, and a frame can hold zero or several fixed
        // steps.
        Time.time = Time.fixedTime;
        Time.deltaTime = dt;
        Time.frameCount++;
        foreach (MonoBehaviour b in Snapshot())
            StartIfDue(b);
        Pass(Message.FixedUpdate);
        Physics.Simulate(dt);
        Pass(Message.Update);
        Pass(Message.LateUpdate);
        ProcessDestroys();
    }

    public static void Run(float seconds)
    {
        int steps = (int)Math.Round(seconds / Time.fixedDeltaTime);
        for (int i = 0; i < steps; i++)
            Step();
    }

    // Destroys every object in the scene (prefabs and assets stay) and zeroes the clock.
    public static void Reset()
    {
        foreach (GameObject go in s_Objects.ToArray())
        {
            if (!go.m_Destroyed && go.transform.m_Parent == null && !go.m_IsPrefab)
                DestroyObject(go);
        }
        foreach ((Object obj, _) in s_PendingDestroy.ToArray())
            Object.DestroyImmediate(obj);
        s_PendingDestroy.Clear();
        Physics.s_Ignored.Clear();
        Errors.Clear();
        Warnings.Clear();
        s_Clock = 0;
        Time.time = Time.fixedTime = 0f;
        Time.deltaTime = Time.fixedDeltaTime;
        Time.frameCount = 0;
        Random.InitState(0);
    }

    // Marks a root as a prefab: dormant (no messages, invisible to physics), as are objects parented under it later.
    public static GameObject MakePrefab(GameObject go)
    {
        go.m_IsPrefab = true;
        SyncTree(go);
        return go;
    }

    // A dormant copy of an object (no messages run at all), marked as a prefab: for PrefabAPI-like clones.
    public static GameObject ClonePrefab(GameObject original, string name)
    {
        var clone = (GameObject)Cloner.Instantiate(original, null, false, null, null, false);
        clone.name = name;
        return MakePrefab(clone);
    }

    // A flat ground at y = 0 on the world layer (11): a wide box whose top face is the plane.
    public static GameObject AddGround(float size = 1000f)
    {
        var ground = new GameObject("Ground") { layer = 11 };
        var box = ground.AddComponent<BoxCollider>();
        box.size = new Vector3(size, 1f, size);
        box.center = new Vector3(0f, -0.5f, 0f);
        return ground;
    }

    public static IEnumerable<GameObject> SceneObjects => s_Objects.Where(go => go.IsLive).ToArray();

    internal static void Warn(string message) => Warnings.Add(message);

    internal static void RegisterObject(GameObject go) => s_Objects.Add(go);

    internal static void RegisterComponent(Component c)
    {
        switch (c)
        {
            case MonoBehaviour b: s_Behaviours.Add(b); break;
            case Collider col: s_Colliders.Add(col); break;
            case Rigidbody body: s_Bodies.Add(body); break;
        }
    }

    private static void Unregister(Component c)
    {
        switch (c)
        {
            case MonoBehaviour b: s_Behaviours.Remove(b); break;
            case Collider col: s_Colliders.Remove(col); break;
            case Rigidbody body: s_Bodies.Remove(body); break;
        }
    }

    internal static void QueueDestroy(Object obj, float delay) => s_PendingDestroy.Add((obj, Time.time + Math.Max(0f, delay)));

    private static void ProcessDestroys()
    {
        var due = s_PendingDestroy.Where(p => p.time <= Time.time + 1e-6f).ToArray();
        s_PendingDestroy.RemoveAll(p => p.time <= Time.time + 1e-6f);
        foreach ((Object obj, _) in due)
            Object.DestroyImmediate(obj);
    }

    // Brings one component's messages in line with its state: Awake once live, OnEnable/OnDisable as it turns on or off.
    internal static void Sync(Component c)
    {
        if (c is not MonoBehaviour b || b.m_Destroyed)
            return;
        bool live = b.m_GameObject.IsLive;
        if (live && !b.m_Awoken)
        {
            b.m_Awoken = true;
            Send(b, Message.Awake);
            if (b.m_Destroyed)
                return;
            live = b.m_GameObject.IsLive;
        }
        bool on = live && b.m_Enabled && b.m_Awoken;
        if (on && !b.m_OnEnabled)
        {
            b.m_OnEnabled = true;
            Send(b, Message.OnEnable);
        }
        else if (!on && b.m_OnEnabled)
        {
            b.m_OnEnabled = false;
            Send(b, Message.OnDisable);
        }
    }

    // Parents before children, each object's components in the order they were added.
    internal static void SyncTree(GameObject go)
    {
        if (go.m_Destroyed)
            return;
        foreach (Component c in go.m_Components.ToArray())
            Sync(c);
        foreach (Transform child in go.transform.m_Children.ToArray())
            SyncTree(child.gameObject);
    }

    internal static void DestroyObject(GameObject go)
    {
        if (go.m_Destroyed)
            return;
        var tree = new List<GameObject>();
        Gather(go, tree);
        foreach (GameObject g in tree)
        {
            foreach (Component c in g.m_Components.ToArray())
            {
                if (c is MonoBehaviour { m_OnEnabled: true } b && !b.m_Destroyed)
                {
                    b.m_OnEnabled = false;
                    Send(b, Message.OnDisable);
                }
            }
        }
        foreach (GameObject g in tree)
        {
            foreach (Component c in g.m_Components.ToArray())
            {
                if (c is MonoBehaviour { m_Awoken: true } b && !b.m_Destroyed)
                    Send(b, Message.OnDestroy);
            }
        }
        go.transform.SetParentRaw(null);
        foreach (GameObject g in tree)
        {
            foreach (Component c in g.m_Components)
            {
                c.m_Destroyed = true;
                Unregister(c);
            }
            g.m_Components.Clear();
            g.m_Destroyed = true;
            s_Objects.Remove(g);
        }
    }

    private static void Gather(GameObject go, List<GameObject> tree)
    {
        tree.Add(go);
        foreach (Transform child in go.transform.m_Children)
            Gather(child.gameObject, tree);
    }

    internal static void DestroyComponent(Component c)
    {
        if (c.m_Destroyed)
            return;
        GameObject go = c.m_GameObject;
        if (c is Transform)
        {
            Warn("Destroying the transform component is not permitted; destroy the GameObject instead.");
            return;
        }
        // A component another one still [RequireComponent]s cannot be removed while it is the only one of its kind.
        foreach (Component other in go.m_Components)
        {
            if (other == c)
                continue;
            foreach (RequireComponent r in other.GetType().GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (Type t in new[] { r.m_Type0, r.m_Type1, r.m_Type2 })
                {
                    if (t != null && t.IsInstanceOfType(c) && !go.m_Components.Any(x => x != c && t.IsInstanceOfType(x)))
                    {
                        Warn($"Can't remove {c.GetType().Name} because {other.GetType().Name} depends on it.");
                        return;
                    }
                }
            }
        }
        if (c is MonoBehaviour b)
        {
            if (b.m_OnEnabled)
            {
                b.m_OnEnabled = false;
                Send(b, Message.OnDisable);
            }
            if (b.m_Awoken && !b.m_Destroyed)
                Send(b, Message.OnDestroy);
        }
        c.m_Destroyed = true;
        go.m_Components.Remove(c);
        Unregister(c);
    }

    private static MonoBehaviour[] Snapshot() => s_Behaviours.ToArray();

    private static void StartIfDue(MonoBehaviour b)
    {
        if (b.m_OnEnabled && !b.m_Started && !b.m_Destroyed)
        {
            b.m_Started = true;
            Send(b, Message.Start);
        }
    }

    private static void Pass(Message message)
    {
        foreach (MonoBehaviour b in Snapshot())
        {
            if (!b.m_OnEnabled || b.m_Destroyed)
                continue;
            StartIfDue(b);
            if (b.m_OnEnabled && !b.m_Destroyed)
                Send(b, message);
        }
    }

    internal enum Message { Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnDisable, OnDestroy }

    private static readonly string[] s_MessageNames = Enum.GetNames(typeof(Message));
    private static readonly Dictionary<Type, Action<Object>[]> s_Handlers = new();

    internal static void Send(Object target, Message message)
    {
        Action<Object> handler = HandlersOf(target.GetType())[(int)message];
        if (handler == null)
            return;
        try
        {
            handler(target);
        }
        catch (Exception e)
        {
            Errors.Add(e);
            Console.Error.WriteLine($"[World] {message} of {target.GetType().Name} on '{target.name}' threw: {e}");
        }
    }

    // The parameterless method of each message name, most derived first, at any access level.
    private static Action<Object>[] HandlersOf(Type type)
    {
        lock (s_Handlers)
        {
            if (s_Handlers.TryGetValue(type, out Action<Object>[] handlers))
                return handlers;
            handlers = new Action<Object>[s_MessageNames.Length];
            for (int i = 0; i < s_MessageNames.Length; i++)
            {
                for (Type k = type; k != null && k != typeof(MonoBehaviour) && k != typeof(ScriptableObject) && k != typeof(Object); k = k.BaseType)
                {
                    MethodInfo m = k.GetMethod(s_MessageNames[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                    if (m == null || m.IsGenericMethodDefinition)
                        continue;
                    handlers[i] = Compile(m);
                    break;
                }
            }
            s_Handlers[type] = handlers;
            return handlers;
        }
    }

    private static Action<Object> Compile(MethodInfo m)
    {
        try
        {
            ParameterExpression p = Expression.Parameter(typeof(Object), "target");
            return Expression.Lambda<Action<Object>>(Expression.Call(Expression.Convert(p, m.DeclaringType), m), p).Compile();
        }
        catch (Exception)
        {
            return target =>
            {
                try
                {
                    m.Invoke(target, null);
                }
                catch (TargetInvocationException e) when (e.InnerException != null)
                {
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                }
            };
        }
    }
}
