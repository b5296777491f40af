/*
 * Checks what loading the plug-in registers, both in this process and in a second load.
 * Game.RunExample runs that load with the default config in a fresh temporary root, without the
 * riskofoptions and survariants plug-ins. That second load's text output is computed once and
 * shared by every test that compares against it. In-process results come from the game's catalogs,
 * from Host, and from the RiskOfOptions and Survariants registries.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using Example;
using RoR2;
using UnityEngine;
using Xunit;

namespace CommandoDrone.Tests;

[Collection("game")]
public class LoadTests
{
    // A second load in its own process: default config, neither optional plug-in present.
    static readonly Lazy<string> Plain = new(() => Game.RunExample("--root", Directory.CreateTempSubdirectory().FullName,
        "--without", "riskofoptions", "--without", "survariants"));

    [Fact]
    public void LoadRegistersTheSurvivorsAndTheirCrews()
    {
        // The plug-in's GUID is loaded, and the three survivors appear in catalog order with
        // readable display names and cataloged bodies.
        Assert.Contains(CommandoDronePlugin.PluginGUID, Chainloader.PluginInfos.Keys);
        Assert.Equal(new[] { "CommandoDrone", "CaptainArghHat", "CoachHatTrick" }, SurvivorCatalog.allSurvivorDefs.Select(s => s.name));
        Assert.Equal(new[] { "Gen. HARD-HAT", "Capt. ARGH-HAT", "Coach HAT-TRICK" }, SurvivorCatalog.allSurvivorDefs.Select(s => Host.Text(s.displayNameToken)));
        Assert.All(SurvivorCatalog.allSurvivorDefs, s => Assert.True(BodyCatalog.FindBodyIndex(s.bodyPrefab) >= 0));
        // Eleven wingmen, each with its body, master and drone def, after the game's three drones.
        var wingmen = DroneCatalog.allDroneDefs.Skip(3).ToArray();
        Assert.Equal(11, wingmen.Length);
        Assert.All(wingmen, d => Assert.True(BodyCatalog.FindBodyIndex(d.bodyPrefab) >= 0 && Host.Text(d.nameToken) != d.nameToken));
        Assert.Equal(11, R2API.ContentAddition.masterPrefabs.Count(m => wingmen.Any(d => d.bodyPrefab == m.GetComponent<CharacterMaster>().bodyPrefab)));
        // onLoad ran: the Blowtorch text reads the flamethrower's duration.
        var duration = ((EntityStates.Drone.DroneWeapon.Flamethrower)EntityStateCatalog.InstantiateState(typeof(EntityStates.Drone.DroneWeapon.Flamethrower))).baseFlamethrowerDuration;
        // The description must quote the duration formatted with at most one decimal, e.g. "over
        // 2.5 seconds" for 2.5 or "over 3 seconds" for 3.
        Assert.Contains($"over {duration:0.#} seconds", Host.Text("WELDETOR_COMMANDODRONE_SECONDARY_DESCRIPTION"));
    }

    [Fact]
    public void ExperimentalContentAddsThePicksOnlyWhenTheConfigSaysSo()
    {
        var output = new StringWriter();
        // Host.Describe writes this process's content; the three experimental names appear here
        // and never in the plain load, and only this crew line lists Lt. W1NG-NUT.
        Host.Describe(output);
        foreach (var name in new[] { "Lt. W1NG-NUT", "Galley de Ruyter", "R0CK-Y" })
        {
            Assert.Contains(name, output.ToString());
            Assert.DoesNotContain(name, Plain.Value);
        }
        Assert.Contains("picked in your loadout: Pvt. P4RTS, Sgt. SCRAP-SPER or Lt. W1NG-NUT. ", output.ToString());
        Assert.Contains("picked in your loadout: Pvt. P4RTS or Sgt. SCRAP-SPER. ", Plain.Value);
    }

    [Fact]
    public void OptionsAreAddedOnlyWithRiskOfOptions()
    {
        // Exactly one option is registered: a checkbox bound to ExperimentalContent that requires
        // a restart.
        var option = Assert.Single(RiskOfOptions.ModSettingsManager.options);
        Assert.Same(CommandoDronePlugin.ExperimentalContent, ((RiskOfOptions.Options.CheckBoxOption)option).configEntry);
        Assert.True(option.GetConfig().restartRequired);
        // The plain load lists every survivor, down to the Coach's last row, and nothing after it.
        Assert.EndsWith("  Drone2: Referee Drone, Soccer Drones" + Environment.NewLine, Plain.Value);
        Assert.DoesNotContain("Option ", Plain.Value);
    }

    [Fact]
    public void VariantsAreAddedOnlyWithSurvariants()
    {
        // Exactly two variants, sorted by survivor name for the comparison, each hidden, targeting
        // CommandoDrone and with an icon.
        var variants = Survariants.SurvivorVariantCatalog.SurvivorVariantDefs;
        Assert.Equal(new[]
        {
            ("CaptainArghHat", "Capt. ARGH-HAT", "Yarr! Gen. HARD-HAT's memory banks got mixed up with an old pirate film.", new Color(1f, 0.28f, 0.02f)),
            ("CoachHatTrick", "Coach HAT-TRICK", "Gen. HARD-HAT's memory banks got mixed up with thirty years of match footage.", new Color(0.76f, 0.66f, 0.47f)),
        }, variants.Select(v => (v.VariantSurvivor.name, v.DisplayName, v.Description, v.Color)).OrderBy(v => v.Item1));
        Assert.All(variants, v => Assert.True(v.VariantSurvivor.hidden && v.TargetSurvivor.name == "CommandoDrone" && v.Icon));
        // The plain load lists the variants' survivors as survivors of their own.
        Assert.Contains("CoachHatTrick: Coach HAT-TRICK, Thirty Years on the Touchline" + Environment.NewLine, Plain.Value);
        Assert.DoesNotContain("Variant ", Plain.Value);
        Assert.DoesNotContain("(hidden)", Plain.Value);
    }
}
