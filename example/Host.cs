// The loader's part, as the game and BepInEx do it on the stand-in host: loads the plug-in with its
// neighbours and runs the game's load, then describes what the plug-in registered.
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using CommandoDrone;
using RoR2;
using UnityEngine;

namespace Example;

public static class Host
{
    /// <summary>Loads the plug-in from the game folder <paramref name="root"/> (its config lives in
    /// root/BepInEx/config), with RiskOfOptions and Survariants where asked, then the game's load.</summary>
    public static void Load(string root, bool riskOfOptions = true, bool survariants = true)
    {
        var plugins = new[] { typeof(CommandoDronePlugin) }
            .Concat(riskOfOptions ? new[] { typeof(RiskOfOptions.RiskOfOptionsPlugin) } : Type.EmptyTypes)
            .Concat(survariants ? new[] { typeof(Survariants.SurvariantsPlugin) } : Type.EmptyTypes);
        Chainloader.Start(root, plugins.ToArray());
        RoR2Application.LoadGame();
    }

    public static string Text(string token) => Regex.Replace(Language.GetString(token), "<[^>]+>", "");

    /// <summary>Prints each survivor with its skills and crew rows, then the options and variants.</summary>
    public static void Describe(TextWriter output)
    {
        foreach (var survivor in SurvivorCatalog.allSurvivorDefs)
        {
            var body = survivor.bodyPrefab.GetComponent<CharacterBody>();
            output.WriteLine($"{survivor.name}: {Text(survivor.displayNameToken)}, {Text(body.subtitleNameToken)}{(survivor.hidden ? " (hidden)" : "")}");
            var skills = survivor.bodyPrefab.GetComponent<SkillLocator>();
            foreach (var (slot, skill) in new[] { ("Primary", skills.primary), ("Secondary", skills.secondary), ("Utility", skills.utility), ("Special", skills.special) })
            {
                output.WriteLine($"  {slot} {Text(skill.skillFamily.defaultSkillDef.skillNameToken)}: {Text(skill.skillFamily.defaultSkillDef.skillDescriptionToken)}");
            }
            foreach (var row in new[] { "Drone1", "Drone2" })
            {
                var picks = skills.FindSkill(row).skillFamily.variants.Select(v => Text(v.skillDef.skillNameToken));
                output.WriteLine($"  {row}: {string.Join(", ", picks)}");
            }
        }
        foreach (var option in RiskOfOptions.ModSettingsManager.options)
        {
            output.WriteLine($"Option {option.Category} / {option.Name}: checkbox{(option.GetConfig().restartRequired ? ", restart required" : "")}");
        }
        foreach (var variant in Survariants.SurvivorVariantCatalog.SurvivorVariantDefs)
        {
            output.WriteLine($"Variant {variant.DisplayName} of {Text(variant.TargetSurvivor.displayNameToken)}: {Regex.Replace(variant.Description, "<[^>]+>", "")}");
        }
    }
}
