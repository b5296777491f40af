// Stand-in for RoR2's body, pickup and viewables catalogs (not the real game): indices handed out at the game's load.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2;

public enum BodyIndex { None = -1 }

// Bodies are keyed by name; a body not registered at load (a game asset, or a clone named "X(Clone)") gets its
// index on first look-up, so the prefab and its instances share one index.
public static class BodyCatalog
{
    static readonly Dictionary<string, BodyIndex> indexByName = new Dictionary<string, BodyIndex>();

    // Stand-in only (the game's load builds it).
    public static void SetBodyPrefabs(IEnumerable<GameObject> prefabs)
    {
        indexByName.Clear();
        foreach (var prefab in prefabs) Register(prefab);
    }

    static BodyIndex Register(GameObject prefab)
    {
        if (!prefab || !prefab.GetComponent<CharacterBody>()) return BodyIndex.None;
        var key = StripClone(prefab.name);
        if (indexByName.TryGetValue(key, out var existing)) return existing;
        var index = (BodyIndex)indexByName.Count;
        indexByName[key] = index;
        return index;
    }

    public static string StripClone(string name)
    {
        while (name != null && name.EndsWith("(Clone)")) name = name.Substring(0, name.Length - "(Clone)".Length);
        return name;
    }

    public static BodyIndex FindBodyIndex(GameObject bodyObject)
    {
        if (!bodyObject) return BodyIndex.None;
        return indexByName.TryGetValue(StripClone(bodyObject.name), out var index) ? index : Register(bodyObject);
    }
}

public struct PickupIndex : System.IEquatable<PickupIndex>
{
    public int value;

    public PickupIndex(int value) { this.value = value; }

    public static readonly PickupIndex none = new PickupIndex(-1);
    public bool isValid => value >= 0;

    public bool Equals(PickupIndex other) => value == other.value;
    public override bool Equals(object obj) => obj is PickupIndex other && Equals(other);
    public override int GetHashCode() => value;
    public override string ToString() => "PickupIndex(" + value + ")";
}

// Pickups are items first, then drones, in catalog order.
public static class PickupCatalog
{
    public static PickupIndex FindPickupIndex(DroneIndex droneIndex) =>
        droneIndex >= 0 && (int)droneIndex < DroneCatalog.droneCount ? new PickupIndex(ItemCatalog.itemCount + (int)droneIndex) : PickupIndex.none;
}

public static class ViewablesCatalog
{
    public class Node
    {
        public readonly string name;
        public readonly bool isFolder;
        public Node parent { get; private set; }
        public readonly List<Node> children = new List<Node>();

        public Node(string name, bool isFolder, Node parent = null)
        {
            this.name = name;
            this.isFolder = isFolder;
            SetParent(parent);
        }

        public void SetParent(Node newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            parent?.children.Add(this);
        }
    }
}
