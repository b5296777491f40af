// Stand-in for RoR2's DLC3 drones (not the real game): drone defs, the drone catalog and the combiner's tables.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace RoR2;

public enum DroneIndex { None = -1 }

public class DroneDef : ScriptableObject
{
    public DroneIndex droneIndex = DroneIndex.None;
    public GameObject bodyPrefab;
    public string nameToken;
    public string skillDescriptionToken;
    // A spawn card asset in the game; any asset here.
    public ScriptableObject droneBrokenSpawnCard;
    public GameObject remoteOpBody;
    public bool canDrop = true;
    public bool canScrap = true;
    public bool canCombine = true;
    public Sprite iconSprite;
    public AssetReferenceT<Sprite> iconSpriteReference;
}

public static class DroneCatalog
{
    static DroneDef[] droneDefs = new DroneDef[0];

    public static int droneCount => droneDefs.Length;
    public static IReadOnlyList<DroneDef> allDroneDefs => droneDefs;

    // Stand-in only (the game's load builds it): gives each def its index in order.
    public static void SetDroneDefs(IEnumerable<DroneDef> defs)
    {
        var list = new List<DroneDef>();
        foreach (var def in defs) if (def && !list.Contains(def)) list.Add(def);
        droneDefs = list.ToArray();
        for (var i = 0; i < droneDefs.Length; i++) droneDefs[i].droneIndex = (DroneIndex)i;
    }

    // The drone whose bodyPrefab is this body (by body index).
    public static DroneIndex GetDroneIndexFromBodyIndex(BodyIndex bodyIndex)
    {
        if (bodyIndex == BodyIndex.None) return DroneIndex.None;
        foreach (var def in droneDefs)
            if (def.bodyPrefab && BodyCatalog.FindBodyIndex(def.bodyPrefab) == bodyIndex) return def.droneIndex;
        return DroneIndex.None;
    }
}

public class DroneCombinerController : MonoBehaviour
{
    // Bodies the combiner treats as another (vanilla) drone body.
    public static readonly Dictionary<BodyIndex, BodyIndex> droneCompatibilityLUT = new Dictionary<BodyIndex, BodyIndex>();
    // Bodies the combiner leaves alone.
    public static readonly HashSet<BodyIndex> doNotDestroy = new HashSet<BodyIndex>();
}
