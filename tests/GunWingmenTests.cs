using System;
using System.Collections.Generic;
using System.Linq;
using CommandoDrone.States;
using EntityStates;
using EntityStates.Drone.DroneWeapon;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using Xunit;

namespace CommandoDrone.Tests;

/// <summary>Jobs 21-23: HARD-HAT's gunner, junk and plane wingmen, fighting a monster as a run plays.</summary>
[Collection("game")]
public class GunWingmenTests
{
    // A monster drone that takes every hit without dying or budging.
    static CharacterBody Tank(float x, float z, float y = 1f)
    {
        var enemy = Game.Enemy(x, z, y);
        enemy.GetComponent<Rigidbody>().mass = 1e7f;
        enemy.baseMaxHealth = 1e7f;
        enemy.RecalculateStats();
        enemy.healthComponent.Networkhealth = 1e7f;
        return enemy;
    }

    // Steps the world for that long; after each step, the time and the hits dealt in it.
    static void Run(float seconds, Action<float, DamageReport[]> each)
    {
        for (var t = 0f; t < seconds; t += Time.fixedDeltaTime)
        {
            var seen = Game.Hits.Count;
            World.Step();
            each(Time.fixedTime, Game.Hits.Skip(seen).ToArray());
        }
    }

    static DamageReport[] By(DamageReport[] hits, CharacterBody attacker, DamageSource source) =>
        hits.Where(h => h.attackerBody == attacker && h.damageInfo.damageType.damageSource == source).ToArray();

    static EntityState State(CharacterBody body, string machine) => Game.Machine(body, machine).state;

    // The drone's new bomblets, each with its damage and where it was dropped.
    static void CollectBombs(CharacterBody drone, List<(GameObject bomb, float damage, Vector3 at)> bombs) =>
        bombs.AddRange(World.SceneObjects.Where(o => o.name.StartsWith("CryoCanisterBomblets") && !bombs.Any(b => b.bomb == o)
            && o.GetComponent<ProjectileController>()?.owner == drone.gameObject)
            .Select(o => (o, o.GetComponent<ProjectileDamage>().damage, o.transform.position)));

    [Fact]
    public void Job21_P4RTS_FiresTheDroneGunAndASniperShotOf500PercentEvery8sWithoutFalloff()
    {
        var gunner = Game.Start("CommandoDrone", "Pvt. P4RTS", "Sgt. SCRAP-SPER").GetMinionBodies().First();
        Tank(0f, 90f);
        var snipes = new List<(float t, DamageReport hit, float range)>();
        var gun = new List<DamageReport>();
        var turret = false;
        Run(17f, (t, hits) =>
        {
            snipes.AddRange(By(hits, gunner, DamageSource.Secondary).Select(h => (t, h, Vector3.Distance(gunner.corePosition, h.damageInfo.position))));
            gun.AddRange(By(hits, gunner, DamageSource.Primary));
            turret |= State(gunner, "Weapon") is FireTurret;
        });
        // 500% even at 90 m, where a bullet's usual falloff would halve it; once a cooldown (8 s).
        Assert.True(snipes[0].range > 80f);
        Assert.All(snipes, s => Assert.Equal(5f, Game.Share(s.hit), 3));
        Assert.Equal(3, snipes.Count);
        Assert.All(snipes.Skip(1).Zip(snipes, (b, a) => b.t - a.t), gap => Assert.InRange(gap, 8f, 8.1f));
        // The game's drone gun: its state, its bullets (falloff allowed).
        Assert.True(turret);
        Assert.True(gun.Count >= FireTurret.bulletCount);
        Assert.All(gun, h => Assert.InRange(h.damageInfo.damage, 0.01f, gunner.damage * FireTurret.damageCoefficient + 1e-3f));
    }

    [Fact]
    public void Job22_SCRAPSPER_LobsJunkOntoTheAimFor300PercentEvery5sAndBombsItsEnemy()
    {
        var junk = Game.Start("CommandoDrone", "Sgt. SCRAP-SPER", "Pvt. P4RTS").GetMinionBodies().First();
        var enemy = Tank(0f, 12f);
        var lobs = new List<float>();
        var junkHits = new List<DamageReport>();
        var bombHits = new List<DamageReport>();
        var bombs = new List<(GameObject bomb, float damage, Vector3 at)>();
        EntityState weapon = null;
        Run(12f, (t, hits) =>
        {
            junkHits.AddRange(By(hits, junk, DamageSource.Primary));
            bombHits.AddRange(By(hits, junk, DamageSource.Utility));
            CollectBombs(junk, bombs);
            if (State(junk, "Weapon") is FireJunkBall && State(junk, "Weapon") != weapon) lobs.Add(t);
            weapon = State(junk, "Weapon");
        });
        // A ball per lob, once a cooldown (5 s), 300% where the enemy is.
        Assert.Equal(3, lobs.Count);
        Assert.All(lobs.Skip(1).Zip(lobs, (b, a) => b - a), gap => Assert.InRange(gap, 5f, 5.1f));
        Assert.Equal(lobs.Count, junkHits.Count);
        Assert.All(junkHits, h => Assert.Equal(3f, Game.Share(h), 3));
        Assert.All(junkHits, h => Assert.True(Vector3.Distance(h.damageInfo.position, enemy.corePosition) < 1.5f));
        // Bombing runs of 10 bombs of 100% each, finding the enemy they flew over.
        Assert.True(bombs.Count >= 10 && bombs.Count % 10 == 0);
        Assert.All(bombs, b => Assert.Equal(1f, b.damage / junk.damage, 3));
        Assert.NotEmpty(bombHits);
        Assert.All(bombHits, h => Assert.Equal(1f, Game.Share(h), 3));
    }

    [Fact]
    public void BombsAreSpreadEvenlyOverTheDashThatPassesAboveTheEnemy()
    {
        var junk = Game.Start("CommandoDrone", "Sgt. SCRAP-SPER", "Pvt. P4RTS").GetMinionBodies().First();
        var enemy = Tank(0f, 12f);
        var bombs = new List<(GameObject bomb, float damage, Vector3 at)>();
        while (State(junk, "Body") is not BombDash) World.Step();
        var dash = State(junk, "Body");
        while (State(junk, "Body") == dash)
        {
            CollectBombs(junk, bombs);
            // Each step drops the bombs now due: the count follows the dash's share of its duration.
            var due = dash.fixedAge / BombDash.Duration * 10;
            Assert.InRange(bombs.Count, due, due + 1f);
            World.Step();
        }
        Assert.Equal(10, bombs.Count);
        // The run heads for a point above the enemy (and as far again): a bomb falls from right above it.
        var over = bombs.Select(b => b.at).OrderBy(at => Vector3.ProjectOnPlane(at - enemy.corePosition, Vector3.up).magnitude).First();
        Assert.True(Vector3.ProjectOnPlane(over - enemy.corePosition, Vector3.up).magnitude < 1f);
        Assert.True(over.y > enemy.corePosition.y + 3f);
    }

    // Each step of the plane, flying +Z at that height 45 m behind its owner, a monster at x, z (by default beside
    // the owner): distance to the monster, angle of the nose off it, speed, speed buffs, roll of its arm aimer (the
    // banking part), weapon state, hits.
    sealed record Flight(float T, float Distance, float Angle, Vector3 Forward, float Speed, int Boost, float Bank, EntityState Weapon, DamageReport[] Hits);

    static (CharacterBody plane, List<Flight> log) Fly(float seconds, float x = 2f, float z = 0f, float height = 80f)
    {
        var owner = Game.Start("CommandoDrone", "Lt. W1NG-NUT", "Pvt. P4RTS");
        var plane = owner.GetMinionBodies().First();
        owner.transform.position = new Vector3(0f, height, 0f);
        plane.transform.position = new Vector3(0f, height, -45f);
        var enemy = Tank(x, z, height);
        var log = new List<Flight>();
        var last = plane.transform.position;
        var aimer = plane.modelLocator.modelTransform.GetComponentInChildren<ArmAimer>().transform;
        var rest = aimer.localRotation;
        Run(seconds, (t, hits) =>
        {
            var to = enemy.corePosition - plane.transform.position;
            log.Add(new Flight(t, to.magnitude, Vector3.Angle(plane.transform.forward, to), plane.transform.forward,
                (plane.transform.position - last).magnitude / Time.fixedDeltaTime,
                plane.GetBuffCount(DLC1Content.Buffs.KillMoveSpeed), Quaternion.Angle(rest, aimer.localRotation), State(plane, "Weapon"), hits));
            last = plane.transform.position;
        });
        return (plane, log);
    }

    [Fact]
    public void Job23_W1NGNUT_FliesAttackRunsWithBurstsRocketsAndTheAfterburner()
    {
        var (plane, log) = Fly(12f);
        var steps = log.Skip(1).Zip(log, (now, before) => (now, before)).ToArray();
        // Never stops; banks into its turns.
        Assert.All(log.Skip(25), f => Assert.True(f.Speed > WingmenPassive.PlaneMoveSpeed * 0.9f));
        Assert.InRange(log.Max(f => f.Bank), 10f, 70.5f);
        // Gun bursts start within 60 m and 30 degrees, twice the drone gun's bullets each, held within 30 degrees of the nose.
        var bursts = steps.Where(s => s.now.Weapon is FirePlaneBurst && s.now.Weapon != s.before.Weapon).ToArray();
        Assert.NotEmpty(bursts);
        Assert.All(bursts, s => Assert.True(s.before.Distance < 61f && s.before.Angle <= 30f + 3f));
        var shots = log.Where(f => f.Weapon is FirePlaneBurst).GroupBy(f => f.Weapon).Select(g => g.Sum(f => By(f.Hits, plane, DamageSource.Primary).Length));
        Assert.Contains(2 * FireTurret.bulletCount, shots);
        // Twin rockets of 300% within 70 m and 15 degrees.
        var rockets = log.SelectMany(f => By(f.Hits, plane, DamageSource.Secondary)).ToArray();
        Assert.True(rockets.Length >= 2 && rockets.Length % 2 == 0);
        Assert.All(rockets, h => Assert.Equal(3f, Game.Share(h), 3));
        Assert.All(steps.Where(s => s.now.Weapon is FireTwinRockets && s.now.Weapon != s.before.Weapon), s =>
            Assert.True(s.before.Distance < 71f && s.before.Angle <= 15f + 3f));
        // The afterburner beyond 50 m: 4 stacks of the speed buff for 3 s, the plane faster for it.
        var lit = steps.First(s => s.now.Boost > 0);
        Assert.Equal(Afterburner.SpeedStacks, lit.now.Boost);
        Assert.True(lit.before.Distance > 50f);
        var lasting = log.Where(f => f.T >= lit.now.T && f.T < lit.now.T + 4f && f.Boost == Afterburner.SpeedStacks).ToArray();
        Assert.InRange(lasting.Length * Time.fixedDeltaTime, 3f - 0.03f, 3f + 0.03f);
        Assert.True(lasting.Max(f => f.Speed) > WingmenPassive.PlaneMoveSpeed * 1.5f);
    }

    // Each step's turn of the nose (degrees), with the monster's angle off the nose before it.
    static (float Off, float Turn)[] Turns(List<Flight> log) =>
        log.Skip(1).Zip(log, (now, before) => (before.Angle, Vector3.Angle(before.Forward, now.Forward))).ToArray();

    [Fact]
    public void ThePlaneTurnsAt65DegreesASecondTwiceThatWithin45DegreesOfTheEnemyAndThreeTimesOffTheGround()
    {
        // The monster 40 m off the right wing. High up, the nose comes round at 65 degrees a second, twice that within
        // 45 degrees of it (until the run breaks off); low over the ground, three times 65 while it climbs off it.
        var high = Turns(Fly(1.6f, 40f, -45f).log);
        var low = Turns(Fly(0.2f, 40f, -45f, 3f).log);
        Assert.All(high.Where(t => t.Off > 46f), t => Assert.Equal(65f * Time.fixedDeltaTime, t.Turn, 1));
        Assert.All(high.Where(t => t.Off is > 5f and < 44f), t => Assert.Equal(2f * 65f * Time.fixedDeltaTime, t.Turn, 1));
        Assert.All(low, t => Assert.Equal(3f * 65f * Time.fixedDeltaTime, t.Turn, 1));
        Assert.True(high.Count(t => t.Off > 46f) > 10 && high.Count(t => t.Off is > 5f and < 44f) > 10 && low.Length > 5);
    }

    [Fact]
    public void ThePlaneBreaksOffClimbingWithin15mAndTurnsBackFrom55m()
    {
        var (_, log) = Fly(6f);
        // The plane's own (private) distance for turning back.
        var reengage = (float)typeof(PlaneFlyState).GetField("ReengageDistance", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
        // Level at the monster until within 15 m, then climbing away (seen a step or two later).
        var near = log.FindIndex(f => f.Distance < 15f);
        var climb = log.FindIndex(10, f => f.Forward.y > 0.01f);
        Assert.InRange(climb, near + 1, near + 3);
        Assert.All(log.Skip(10).Take(near - 10), f => Assert.InRange(f.Forward.y, -0.01f, 0.01f));
        // Flies the run out, then turns back at the monster once 55 m out.
        var far = log.FindIndex(near, f => f.Distance >= reengage);
        var back = log.FindIndex(climb + 10, f => f.Angle < log[log.IndexOf(f) - 1].Angle - 0.5f);
        Assert.InRange(back, far + 1, far + 3);
    }

    [Fact]
    public void ABurstCatchesUpOnEveryShotDueInALongStep()
    {
        var plane = Game.Start("CommandoDrone", "Lt. W1NG-NUT", "Pvt. P4RTS").GetMinionBodies().First();
        Tank(0f, 30f);
        // The burst after the rockets (which cut the first one short) runs whole.
        while (State(plane, "Weapon") is not FireTwinRockets) World.Step();
        while (State(plane, "Weapon") is not FirePlaneBurst) World.Step();
        var burst = State(plane, "Weapon");
        var seen = Game.Hits.Count;
        Time.fixedDeltaTime = 0.5f;
        try { World.Step(); }
        finally { Time.fixedDeltaTime = 0.02f; }
        // Half a second in: the shots at 0.1 .. 0.5 s all go out in that one step.
        var interval = FireTurret.durationBetweenShots / plane.attackSpeed;
        Assert.Same(burst, State(plane, "Weapon"));
        Assert.Equal((int)(0.5f / interval + 1e-3f), By(Game.Hits.Skip(seen).ToArray(), plane, DamageSource.Primary).Length);
    }
}
