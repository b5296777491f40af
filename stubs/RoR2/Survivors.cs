// Stand-in for RoR2's survivors (not the real game): survivor defs and the survivor catalog.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2;

public enum SurvivorIndex { None = -1 }

public class SurvivorDef : ScriptableObject
{
    public SurvivorIndex survivorIndex = SurvivorIndex.None;
    public GameObject bodyPrefab;
    public GameObject displayPrefab;
    public string displayNameToken;
    public string descriptionToken;
    public string outroFlavorToken;
    public string mainEndingEscapeFailureFlavorToken;
    public Color primaryColor;
    public float desiredSortPosition;
    public bool hidden;
}

public static class SurvivorCatalog
{
    static SurvivorDef[] survivorDefs = new SurvivorDef[0];

    public static IEnumerable<SurvivorDef> allSurvivorDefs => survivorDefs;

    // Stand-in only (the game's load builds it): gives each def its index in order.
    public static void SetSurvivorDefs(IEnumerable<SurvivorDef> defs)
    {
        var list = new List<SurvivorDef>();
        foreach (var def in defs) if (def && !list.Contains(def)) list.Add(def);
        survivorDefs = list.ToArray();
        for (var i = 0; i < survivorDefs.Length; i++) survivorDefs[i].survivorIndex = (SurvivorIndex)i;
    }
}
