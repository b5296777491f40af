// Stand-in for UnityEngine's Instantiate copy (not the real engine): deep clone with references re-pointed into the clone.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine;

internal sealed class Cloner
{
    private sealed class RefComparer : IEqualityComparer<object>
    {
        public static readonly RefComparer Instance = new();
        public new bool Equals(object a, object b) => ReferenceEquals(a, b);
        public int GetHashCode(object o) => RuntimeHelpers.GetHashCode(o);
    }

    private static readonly Dictionary<Type, FieldInfo[]> s_Fields = new();
    private static readonly Dictionary<Type, bool> s_PlainStruct = new();

    // Original -> clone, for the hierarchy's objects and for every plain object already copied (cycles).
    private readonly Dictionary<object, object> map = new(RefComparer.Instance);

    internal static Object Instantiate(Object original, Transform parent, bool worldStays, Vector3? position, Quaternion? rotation, bool awaken)
    {
        if (original is null || original.m_Destroyed)
            throw new ArgumentException("The Object you want to instantiate is null.");
        var cloner = new Cloner();
        if (original is not GameObject && original is not Component)
        {
            Object asset = original.ShallowCopy();
            cloner.map[original] = asset;
            cloner.CopyFields(original, asset, original.GetType(), typeof(Object));
            asset.name = original.name + "(Clone)";
            (asset as ScriptableObject)?.Wake();
            return asset;
        }

        GameObject source = original as GameObject ?? ((Component)original).gameObject;
        Transform src = source.transform;
        var pairs = new List<(Component from, Component to)>();
        GameObject root = cloner.CloneTree(source, pairs);
        root.name = source.name + "(Clone)";
        Transform t = root.transform;
        if (parent != null)
        {
            if (position.HasValue)
            {
                t.SetParentRaw(parent);
                t.position = position.Value;
                t.rotation = rotation.Value;
            }
            else
            {
                t.SetParentRaw(parent);
                if (worldStays)
                {
                    t.position = src.position;
                    t.rotation = src.rotation;
                }
            }
        }
        else
        {
            t.localPosition = position ?? src.position;
            t.localRotation = rotation ?? src.rotation;
        }
        foreach ((Component from, Component to) in pairs)
            cloner.CopyComponent(from, to);
        if (awaken)
            World.SyncTree(root);
        return original is GameObject ? root : (Object)cloner.map[original];
    }

    private GameObject CloneTree(GameObject source, List<(Component, Component)> pairs)
    {
        var copy = new GameObject(source.name) { layer = source.layer };
        copy.m_ActiveSelf = source.m_ActiveSelf;
        map[source] = copy;
        Transform s = source.transform, c = copy.transform;
        map[s] = c;
        c.m_LocalPosition = s.m_LocalPosition;
        c.m_LocalRotation = s.m_LocalRotation;
        c.m_LocalScale = s.m_LocalScale;
        foreach (Component component in source.m_Components)
        {
            if (component is Transform || component.m_Destroyed)
                continue;
            Component clone = copy.Attach(component.GetType());
            map[component] = clone;
            pairs.Add((component, clone));
        }
        foreach (Transform child in s.m_Children.ToArray())
        {
            GameObject childCopy = CloneTree(child.gameObject, pairs);
            childCopy.transform.SetParentRaw(c);
        }
        return copy;
    }

    private void CopyComponent(Component from, Component to)
    {
        if (from is Behaviour b)
            ((Behaviour)to).m_Enabled = b.m_Enabled;
        CopyFields(from, to, from.GetType(), null);
    }

    // Copies the fields declared below the engine's base classes (Object, Component, Behaviour, MonoBehaviour).
    private void CopyFields(object from, object to, Type type, Type stopAt)
    {
        for (Type k = type; k != null && k != stopAt && !IsEngineBase(k); k = k.BaseType)
        {
            // Every instance field is copied, including private, readonly and NonSerialized ones,
            // whereas Unity's Instantiate copies only the fields its serializer keeps and leaves
            // the rest at their initializers.
            foreach (FieldInfo f in FieldsOf(k))
                f.SetValue(to, Value(f.GetValue(from)));
        }
    }

    private static bool IsEngineBase(Type k) =>
        k == typeof(object) || k == typeof(Object) || k == typeof(Component) || k == typeof(Behaviour) || k == typeof(MonoBehaviour)
        || k == typeof(ScriptableObject) || k == typeof(Transform);

    private static FieldInfo[] FieldsOf(Type k)
    {
        lock (s_Fields)
        {
            if (!s_Fields.TryGetValue(k, out FieldInfo[] fields))
            {
                var list = new List<FieldInfo>();
                foreach (FieldInfo f in k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!f.IsLiteral && !f.FieldType.IsPointer)
                        list.Add(f);
                }
                s_Fields[k] = fields = list.ToArray();
            }
            return fields;
        }
    }

    // A value as the clone should hold it: hierarchy objects re-pointed, containers and plain objects copied.
    private object Value(object v)
    {
        if (v == null)
            return null;
        if (v is Object u)
            return map.TryGetValue(u, out object mapped) ? mapped : u;
        Type t = v.GetType();
        if (t.IsPrimitive || t.IsEnum || v is string || v is Type || v is MemberInfo)
            return v;
        // Delegates and events are carried over and re-bound to the clone, whereas Unity does not
        // serialize C# delegates, so Instantiate leaves them at their initializers.
        if (v is Delegate del)
            return Repoint(del);
        if (t.IsValueType)
        {
            if (IsPlainStruct(t))
                return v;
            object box = RuntimeHelpers.GetObjectValue(v);
            CopyFields(v, box, t, null);
            return box;
        }
        if (map.TryGetValue(v, out object done))
            return done;
        if (v is Array array)
        {
            var copy = (Array)array.Clone();
            map[v] = copy;
            Type element = t.GetElementType();
            if (array.Rank == 1 && !(element.IsValueType && IsPlainStruct(element)) && element != typeof(string))
            {
                for (int i = 0; i < array.Length; i++)
                    copy.SetValue(Value(array.GetValue(i)), i);
            }
            return copy;
        }
        if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
        {
            var list = (IList)v;
            var copy = (IList)Activator.CreateInstance(t, list.Count);
            map[v] = copy;
            foreach (object item in list)
                copy.Add(Value(item));
            return copy;
        }
        // Dictionaries are copied entry by entry with their comparer, whereas Unity does not
        // serialize Dictionary fields, so Instantiate leaves them at their initializers.
        if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Dictionary<,>))
        {
            object comparer = t.GetProperty("Comparer").GetValue(v);
            var copy = (IDictionary)Activator.CreateInstance(t, comparer);
            map[v] = copy;
            foreach (DictionaryEntry e in (IDictionary)v)
                copy[Value(e.Key)] = Value(e.Value);
            return copy;
        }
        // Library objects (collections, builders, tasks...) are shared; the game's own plain classes are copied.
        string ns = t.Namespace ?? "";
        if (t.Assembly == typeof(object).Assembly || ns.StartsWith("System") || ns.StartsWith("Microsoft") || t.IsCOMObject)
            return v;
        // Any other class outside System is deep-copied whether or not it is Serializable, and the
        // map keeps shared references and cycles, whereas Unity copies only serializable classes
        // and inlines each reference separately.
        object plain = RuntimeHelpers.GetUninitializedObject(t);
        map[v] = plain;
        CopyFields(v, plain, t, null);
        return plain;
    }

    // Delegates are shared, except that calls bound to an object of the hierarchy are re-bound to its clone.
    private Delegate Repoint(Delegate del)
    {
        Delegate[] calls = del.GetInvocationList();
        bool changed = false;
        for (int i = 0; i < calls.Length; i++)
        {
            if (calls[i].Target is Object target && map.TryGetValue(target, out object clone))
            {
                calls[i] = Delegate.CreateDelegate(calls[i].GetType(), clone, calls[i].Method);
                changed = true;
            }
        }
        return changed ? Delegate.Combine(calls) : del;
    }

    // True for structs that hold no references anywhere (Vector3, Color...), which copy as they are.
    private static bool IsPlainStruct(Type t)
    {
        if (t.IsPrimitive || t.IsEnum)
            return true;
        lock (s_PlainStruct)
        {
            if (s_PlainStruct.TryGetValue(t, out bool plain))
                return plain;
            s_PlainStruct[t] = true;
            plain = true;
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (!f.FieldType.IsValueType || !IsPlainStruct(f.FieldType))
                {
                    plain = false;
                    break;
                }
            }
            s_PlainStruct[t] = plain;
            return plain;
        }
    }
}
