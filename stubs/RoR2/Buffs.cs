// Stand-in for RoR2's buffs (not the real game): buff defs and the buff catalog.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2;

public enum BuffIndex { None = -1 }

public class BuffDef : ScriptableObject
{
    public BuffIndex buffIndex = BuffIndex.None;
    public Sprite iconSprite;
    public Color buffColor = Color.white;
    public bool canStack;
    public bool isDebuff;
}

public static class BuffCatalog
{
    static BuffDef[] buffDefs = new BuffDef[0];

    public static IReadOnlyList<BuffDef> allBuffDefs => buffDefs;

    // Stand-in only (the game's load builds it): gives each def its index in order.
    public static void SetBuffDefs(IEnumerable<BuffDef> defs)
    {
        var list = new List<BuffDef>();
        foreach (var def in defs) if (def && !list.Contains(def)) list.Add(def);
        buffDefs = list.ToArray();
        for (var i = 0; i < buffDefs.Length; i++) buffDefs[i].buffIndex = (BuffIndex)i;
    }
}
