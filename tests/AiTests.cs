using System.Linq;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using Xunit;

namespace CommandoDrone.Tests;

/// <summary>The crew's AI: the wingman masters' own drivers, run by the host's BaseAI.</summary>
[Collection("game")]
public class AiTests
{
    // The crew drone of the player whose master has a driver of that name.
    static CharacterBody Drone(CharacterBody player, string driver) => CharacterMaster.instancesList
        .Where(m => m.minionOwnership && m.minionOwnership.ownerMaster == player.master)
        .First(m => m.GetComponents<AISkillDriver>().Any(d => d.customName == driver)).GetBody();

    static string Dominant(CharacterBody drone) =>
        drone.master.GetComponent<BaseAI>().skillDriverEvaluation.dominantSkillDriver?.customName;

    static void Put(CharacterBody body, Vector3 position)
    {
        body.transform.position = position;
        var rigid = body.GetComponent<Rigidbody>();
        if (rigid) { rigid.position = position; rigid.velocity = Vector3.zero; }
    }

    [Fact]
    public void TheCrewFollowsItsOwnerAndFightsThroughItsDrivers()
    {
        var player = Game.Start("CommandoDrone", "Pvt. P4RTS", "Sgt. SCRAP-SPER");
        var crew = new[] { Drone(player, "Snipe"), Drone(player, "JunkBall") };
        // The owner goes 50 m off: beyond the idle leash, so the crew chases him.
        Put(player, new Vector3(0f, 1f, 50f));
        var before = crew.Select(d => Vector3.Distance(d.corePosition, player.corePosition)).ToArray();
        Game.Steps(3f);
        for (var i = 0; i < crew.Length; i++)
            Assert.True(Vector3.Distance(crew[i].corePosition, player.corePosition) < before[i] - 20f, $"drone {i} did not follow");

        var enemy = Game.Enemy(0f, 70f, 3f);
        Game.Steps(4f);
        foreach (var drone in crew)
            Assert.Contains(Game.Hits, h => h.attackerBody == drone && h.victimBody == enemy);
    }

    [Fact]
    public void TheFirstDriverInOrderWhoseDistanceAndSkillConditionsHoldIsTaken()
    {
        var player = Game.Start("CommandoDrone", "Pvt. P4RTS", "Sgt. SCRAP-SPER");
        var sniper = Drone(player, "Snipe");
        var at = sniper.corePosition;
        // Snipe (0-100 m, secondary ready) comes before the gun drivers.
        var enemy = Game.Enemy(at.x, at.z + 20f, at.y);
        World.Step();
        Assert.Equal("Snipe", Dominant(sniper));
        Game.Steps(0.5f);
        // Snipe now waits on its cooldown: the drivers after it take over, by distance window.
        Assert.False(sniper.skillLocator.secondary.IsReady());
        Assert.Equal("StrafeEnemyGun", Dominant(sniper));
        Put(enemy, sniper.corePosition + new Vector3(0f, 0f, 5f));
        World.Step();
        Assert.Equal("FleeCloseEnemy", Dominant(sniper));
        Put(enemy, sniper.corePosition + new Vector3(0f, 0f, 50f));
        World.Step();
        Assert.Equal("ChaseEnemyGun", Dominant(sniper));
        // An owner beyond the leash outranks every enemy driver.
        Put(player, sniper.corePosition + new Vector3(80f, 0f, 0f));
        World.Step();
        Assert.Equal("LeashToLeader", Dominant(sniper));
    }
}
