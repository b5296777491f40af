// Stand-in for RoR2's survivors (not the real game): survivor defs and the survivor catalog.
using System.Collections.Generic;
using System.Linq;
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

    public static int survivorCount => survivorDefs.Length;
    public static IEnumerable<SurvivorDef> allSurvivorDefs => survivorDefs;
    // The character-select list: visible survivors by desiredSortPosition.
    public static IEnumerable<SurvivorDef> orderedSurvivorDefs => survivorDefs.Where(s => !s.hidden).OrderBy(s => s.desiredSortPosition);

    // Stand-in only (the game's load builds it): gives each def its index in order.
    public static void SetSurvivorDefs(IEnumerable<SurvivorDef> defs)
    {
        var list = new List<SurvivorDef>();
        foreach (var def in defs) if (def && !list.Contains(def)) list.Add(def);
        survivorDefs = list.ToArray();
        for (var i = 0; i < survivorDefs.Length; i++) survivorDefs[i].survivorIndex = (SurvivorIndex)i;
    }

    public static SurvivorDef GetSurvivorDef(SurvivorIndex survivorIndex) =>
        survivorIndex >= 0 && (int)survivorIndex < survivorDefs.Length ? survivorDefs[(int)survivorIndex] : null;

    public static SurvivorDef FindSurvivorDef(string survivorName) => survivorDefs.FirstOrDefault(s => s.name == survivorName);

    public static SurvivorDef FindSurvivorDefFromBody(GameObject body)
    {
        var index = BodyCatalog.FindBodyIndex(body);
        return index == BodyIndex.None ? null : survivorDefs.FirstOrDefault(s => BodyCatalog.FindBodyIndex(s.bodyPrefab) == index);
    }
}
