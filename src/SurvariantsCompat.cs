using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using RoR2;
using Survariants;
using UnityEngine;

namespace CommandoDrone;

/// <summary>
/// Registers variants of the drone with Survariants, when it is installed.
/// </summary>
internal static class SurvariantsCompat
{
    internal const string GUID = "pseudopulse.Survariants";

    /// <summary>
    /// Check this before calling AddVariant; the library types are only touched there.
    /// </summary>
    internal static bool Enabled => Chainloader.PluginInfos.ContainsKey(GUID);

    // An optional dependency, so the variant library itself stays behind the check.
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void AddVariant(SurvivorDef survivor, string displayName, string description,
        Sprite icon, Color color)
    {
        // The character itself stays hidden - it can only be played as a variant.
        survivor.hidden = true;
        var variant = ScriptableObject.CreateInstance<SurvivorVariantDef>();
        // The variant shares the survivor's name, so it can be found by the same name.
        variant.name = survivor.name;
        variant.DisplayName = displayName;
        variant.VariantSurvivor = survivor;
        // Every variant is attached to the main drone survivor.
        variant.TargetSurvivor = DroneSurvivor.Survivor;
        variant.Description = description;
        variant.Icon = icon;
        variant.Color = color;
        SurvivorVariantCatalog.AddSurvivorVariant(variant);
    }
}
