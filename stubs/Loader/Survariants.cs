// Stand-in for the Survariants plug-in (not the real one): keeps the survivor variants mods register.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using RoR2;
using UnityEngine;

namespace Survariants;

[BepInPlugin("pseudopulse.Survariants", "Survariants", "1.0.0")]
public sealed class SurvariantsPlugin : BaseUnityPlugin { }

public class SurvivorVariantDef : ScriptableObject
{
    public string DisplayName;
    public SurvivorDef VariantSurvivor;
    public SurvivorDef TargetSurvivor;
    public string Description;
    public Sprite Icon;
    public Color Color;
}

public static class SurvivorVariantCatalog
{
    /// Stand-in only: every variant registered, in order.
    public static readonly List<SurvivorVariantDef> SurvivorVariantDefs = new();
    static readonly ManualLogSource log = new("Survariants");

    public static void AddSurvivorVariant(SurvivorVariantDef def)
    {
        if (!def || !def.VariantSurvivor || !def.TargetSurvivor)
        {
            log.LogError("A survivor variant needs both a VariantSurvivor and a TargetSurvivor");
            return;
        }
        if (!SurvivorVariantDefs.Contains(def)) SurvivorVariantDefs.Add(def);
    }
}
