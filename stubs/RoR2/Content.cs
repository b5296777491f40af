// Stand-in for RoR2's static content classes (not the real game): the game's own defs the plug-in names, plus a few plain items.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2;

public static class RoR2Content
{
    public static class Buffs
    {
        // Weakened: CharacterBody.WeakArmor off armor, damage and move speed times CharacterBody.WeakMultiplier.
        public static BuffDef Weak = ContentDefs.Buff("bdWeak", canStack: false, isDebuff: true);
    }
}

public static class DLC1Content
{
    public static class Buffs
    {
        // Stacks raise move speed (CharacterBody.KillMoveSpeedPerStack each).
        public static BuffDef KillMoveSpeed = ContentDefs.Buff("bdKillMoveSpeed", canStack: true, isDebuff: false);
    }
}

public static class DLC2Content
{
    public static class Buffs
    {
        // While held, no GenericSkill of the body can execute.
        public static BuffDef DisableAllSkills = ContentDefs.Buff("bdDisableAllSkills", canStack: false, isDebuff: true);
    }
}

public static class DLC3Content
{
    public static class Items
    {
        // Counts a drone's combiner upgrades.
        public static ItemDef DroneUpgradeHidden = ContentDefs.Item("DroneUpgradeHidden", ItemTier.NoTier);
    }
}

// Stand-in only: plain items so the item catalog has copyable and non-copyable entries.
public static class StandInContent
{
    public static class Items
    {
        public static ItemDef Tier1A = ContentDefs.Item("StandInTier1A", ItemTier.Tier1);
        public static ItemDef Tier1B = ContentDefs.Item("StandInTier1B", ItemTier.Tier1);
        public static ItemDef NoTierItem = ContentDefs.Item("StandInNoTier", ItemTier.NoTier);
        public static ItemDef CannotCopyItem = ContentDefs.Item("StandInCannotCopy", ItemTier.Tier2, ItemTag.CannotCopy);
    }
}

// Stand-in only: builds and lists the game's own defs for the catalogs.
public static class ContentDefs
{
    public static BuffDef Buff(string name, bool canStack, bool isDebuff)
    {
        var def = ScriptableObject.CreateInstance<BuffDef>();
        def.name = name;
        def.canStack = canStack;
        def.isDebuff = isDebuff;
        return def;
    }

    public static ItemDef Item(string name, ItemTier tier, params ItemTag[] tags)
    {
        var def = ScriptableObject.CreateInstance<ItemDef>();
        def.name = name;
        def.tier = tier;
        def.tags = tags;
        def.nameToken = "ITEM_" + name.ToUpperInvariant() + "_NAME";
        return def;
    }

    public static IEnumerable<BuffDef> GameBuffs => new[] { RoR2Content.Buffs.Weak, DLC1Content.Buffs.KillMoveSpeed, DLC2Content.Buffs.DisableAllSkills };

    public static IEnumerable<ItemDef> GameItems => new[]
    {
        StandInContent.Items.Tier1A, StandInContent.Items.Tier1B, StandInContent.Items.NoTierItem,
        StandInContent.Items.CannotCopyItem, DLC3Content.Items.DroneUpgradeHidden,
    };
}
