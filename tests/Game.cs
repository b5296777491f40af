using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Example;
using RoR2;
using UnityEngine;
using Xunit;

namespace CommandoDrone.Tests;

/// <summary>
/// The plug-in loaded once for the whole test run, as the example loads it: RiskOfOptions and
/// Survariants beside it, and "Experimental content" set to true in its config file before the load.
/// </summary>
public sealed class Game
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "commandodrone-tests-" + Environment.ProcessId);

    public Game()
    {
        var config = Path.Combine(Root, "BepInEx", "config");
        Directory.CreateDirectory(config);
        File.WriteAllText(Path.Combine(config, CommandoDronePlugin.PluginGUID + ".cfg"), "[General]\nExperimental content = true\n");
        Host.Load(Root);
        GlobalEventManager.onServerDamageDealt += report => Hits.Add(report);
    }

    /// <summary>Every hit dealt since the last <see cref="Start"/>.</summary>
    public static readonly List<DamageReport> Hits = new();

    /// <summary>A new run on the survivor (name or display name) with those crew picks (display names);
    /// returns the player's body after its first step (so its crew is out).</summary>
    public static CharacterBody Start(string survivor, params string[] picks)
    {
        var def = Host.Survivor(survivor);
        var master = Run.Begin(def, picks.Select(pick => Host.Pick(def, pick)).ToArray());
        World.Step();
        Hits.Clear();
        return master.GetBody();
    }

    /// <summary>A monster-team gun drone standing at the spot, facing the origin.</summary>
    public static CharacterBody Enemy(float x, float z, float y = 1f) =>
        Run.SpawnMonster((GameObject)GameAssets.Load(RoR2BepInExPack.GameAssetPathsBetter.RoR2_Base_Drones.Drone1Body_prefab), new Vector3(x, y, z));

    /// <summary>Holds the skill's key (1-4) for that long, aiming along <paramref name="aim"/> (default +Z), then releases it.</summary>
    public static void Press(CharacterBody body, int skill, float seconds, Vector3? aim = null)
    {
        for (var t = 0f; t < seconds; t += Time.fixedDeltaTime)
        {
            Hold(body, skill, aim);
            World.Step();
        }
        Hold(body, 0, aim);
    }

    static void Hold(CharacterBody body, int skill, Vector3? aim)
    {
        var input = body.inputBank;
        input.aimDirection = aim ?? Vector3.forward;
        input.skill1.PushState(skill == 1);
        input.skill2.PushState(skill == 2);
        input.skill3.PushState(skill == 3);
        input.skill4.PushState(skill == 4);
    }

    /// <summary>Steps the world for that long, calling <paramref name="each"/> after every step.</summary>
    public static void Steps(float seconds, Action each = null)
    {
        for (var t = 0f; t < seconds; t += Time.fixedDeltaTime) { World.Step(); each?.Invoke(); }
    }

    /// <summary>Gives the body that much max health (default a million), at full health; returns it.</summary>
    public static CharacterBody Sturdy(CharacterBody body, float health = 1e6f)
    {
        body.baseMaxHealth = health;
        body.RecalculateStats();
        body.healthComponent.ResetHealth();
        return body;
    }

    /// <summary>The owner's crew drone with that display name.</summary>
    public static CharacterBody Crew(CharacterBody owner, string displayName) =>
        owner.GetMinionBodies().First(b => Host.Text(b.baseNameToken) == displayName);

    /// <summary>A hit's damage (before the crit, which the host applies as it lands) as a share of the attacker's damage stat.</summary>
    public static float Share(DamageReport hit) => hit.damageInfo.damage / hit.attackerBody.damage;

    /// <summary>The <see cref="Share"/>s (to 3 places) of the attacker's hits on the victim.</summary>
    public static float[] Shares(CharacterBody attacker, CharacterBody victim) => Hits
        .Where(h => h.attackerBody == attacker && h.victimBody == victim).Select(h => (float)Math.Round(Share(h), 3)).ToArray();

    /// <summary>The body's state machine of that name.</summary>
    public static EntityStateMachine Machine(CharacterBody body, string name) => EntityStateMachine.FindByCustomName(body.gameObject, name);

    /// <summary>Runs the example in a process of its own, for a load the shared one can't show.</summary>
    public static string RunExample(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Example.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start);
        process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        return output;
    }
}

[CollectionDefinition("game")]
public sealed class GameCollection : ICollectionFixture<Game> { }
