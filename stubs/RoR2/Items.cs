// Stand-in for RoR2's items (not the real game): item defs, the item catalog and per-master inventories.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2;

public enum ItemIndex { None = -1 }

public enum ItemTier { Tier1, Tier2, Tier3, Lunar, Boss, NoTier, VoidTier1, VoidTier2, VoidTier3, VoidBoss, AssignedAtRuntime }

public enum ItemTag { Any, Damage, Healing, Utility, OnKillEffect, AIBlacklist, CannotCopy, CannotSteal, CannotDuplicate, WorldUnique, BrotherBlacklist }

public class ItemDef : ScriptableObject
{
    public ItemIndex itemIndex = ItemIndex.None;
    public ItemTier tier = ItemTier.NoTier;
    public ItemTag[] tags = new ItemTag[0];
    public string nameToken;

    public bool ContainsTag(ItemTag value) => tags != null && Array.IndexOf(tags, value) >= 0;
}

public static class ItemCatalog
{
    static ItemDef[] itemDefs = new ItemDef[0];
    static ItemIndex[] indices = new ItemIndex[0];

    public static int itemCount => itemDefs.Length;
    public static IEnumerable<ItemIndex> allItems => indices;

    // Stand-in only (the game's load builds it): gives each def its index in order.
    public static void SetItemDefs(IEnumerable<ItemDef> defs)
    {
        var list = new List<ItemDef>();
        foreach (var def in defs) if (def && !list.Contains(def)) list.Add(def);
        itemDefs = list.ToArray();
        indices = new ItemIndex[itemDefs.Length];
        for (var i = 0; i < itemDefs.Length; i++) { itemDefs[i].itemIndex = (ItemIndex)i; indices[i] = (ItemIndex)i; }
    }

    public static ItemDef GetItemDef(ItemIndex itemIndex) =>
        itemIndex >= 0 && (int)itemIndex < itemDefs.Length ? itemDefs[(int)itemIndex] : null;
}

// Permanent and temporary item stacks of a master; onInventoryChanged fires after each change.
public class Inventory : MonoBehaviour
{
    public readonly Dictionary<ItemIndex, int> permanentStacks = new Dictionary<ItemIndex, int>();
    public readonly Dictionary<ItemIndex, int> temporaryStacks = new Dictionary<ItemIndex, int>();

    public event Action onInventoryChanged;

    public int GetItemCountPermanent(ItemIndex itemIndex) => permanentStacks.TryGetValue(itemIndex, out var n) ? n : 0;
    public int GetItemCountTemp(ItemIndex itemIndex) => temporaryStacks.TryGetValue(itemIndex, out var n) ? n : 0;
    public int GetItemCountEffective(ItemIndex itemIndex) => GetItemCountPermanent(itemIndex) + GetItemCountTemp(itemIndex);
    public int GetItemCountEffective(ItemDef itemDef) => itemDef ? GetItemCountEffective(itemDef.itemIndex) : 0;

    public void GiveItemPermanent(ItemIndex itemIndex, int count = 1) => Change(permanentStacks, itemIndex, count);
    public void RemoveItemPermanent(ItemIndex itemIndex, int count = 1) => Change(permanentStacks, itemIndex, -count);

    /// <summary>
    /// Stacks change here at once, with no network check or sync, unlike the game's Inventory,
    /// which changes stacks only on the server and syncs them to clients.
    /// </summary>
    void Change(Dictionary<ItemIndex, int> stacks, ItemIndex itemIndex, int delta)
    {
        if (itemIndex < 0 || delta == 0) return;
        stacks.TryGetValue(itemIndex, out var n);
        var next = Mathf.Max(0, n + delta);
        if (next == n) return;
        if (next == 0) stacks.Remove(itemIndex); else stacks[itemIndex] = next;
        var master = GetComponent<CharacterMaster>();
        var body = master ? master.GetBody() : null;
        if (body) body.statsDirty = true;
        onInventoryChanged?.Invoke();
    }
}
