/*
 * Plays Capt. ARGH-HAT's four skills with his crew removed and checks damage shares, timing,
 * projectile flight and sticking. It also checks the Fake Treasure detonation and Cannonball
 * overlap rules those skills depend on. Captain starts a run, destroys every minion's master and
 * body, steps once and clears Game.Hits, so every hit counted afterwards comes from the captain.
 * HitsOn reads the raw damage of each hit, Live finds a component type on the live scene objects,
 * and Chests narrows the stick-on-impact projectiles to one owner's.
 */
using System.Collections.Generic;
using System.Linq;
using CommandoDrone.States;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using Xunit;

namespace CommandoDrone.Tests;

/// <summary>Jobs 11-14: Capt. ARGH-HAT's Flintlock, Fake Treasure, Cutlass Charge and Cannonball!</summary>
[Collection("game")]
public class PirateTests
{
    // A run on the captain with his crew sent away, so only his own attacks land.
    static CharacterBody Captain()
    {
        var body = Game.Start("CaptainArghHat");
        foreach (var drone in body.GetMinionBodies().ToArray())
        {
            // Both master and body are destroyed; Unity carries out Destroy after the frame, so
            // the step below lets it happen before Hits is cleared.
            Object.Destroy(drone.master.gameObject);
            Object.Destroy(drone.gameObject);
        }
        World.Step();
        Game.Hits.Clear();
        return body;
    }

    // The captain's hits on that victim (damage before crits and armour).
    static float[] HitsOn(CharacterBody captain, CharacterBody victim) =>
        Game.Hits.Where(h => h.attackerBody == captain && h.victimBody == victim).Select(h => h.damageInfo.damage).ToArray();

    /// <summary>
    /// Unity's bool check drops objects without the component and components already destroyed.
    /// </summary>
    static T[] Live<T>() where T : Component => World.SceneObjects.Select(o => o.GetComponent<T>()).Where(c => c).ToArray();

    static ProjectileStickOnImpact[] Chests(GameObject owner) =>
        Live<ProjectileStickOnImpact>().Where(c => c.GetComponent<ProjectileController>().owner == owner).ToArray();

    [Fact]
    public void Job11_FlintlockHitsFor200PercentOncePerSecondOverAttackSpeed()
    {
        var captain = Captain();
        var enemy = Game.Enemy(0, 10);
        var behind = Game.Enemy(0, 20);
        // Base attack speed 2 halves the 1 s lockout to 0.5 s; RecalculateStats applies the new
        // base at once.
        captain.baseAttackSpeed = 2f;
        captain.RecalculateStats();
        var shots = new List<float>();
        // Sixty short presses in a row act as a held key; the time of every press that adds a hit
        // is recorded.
        for (var step = 0; step < 60; step++)
        {
            var before = Game.Hits.Count;
            Game.Press(captain, 1, 0.02f);
            if (Game.Hits.Count > before) shots.Add(Time.fixedTime);
        }
        // Every share on the front enemy is 2, i.e. 200%, and the enemy 10 m behind it is never
        // hit.
        Assert.Equal(new[] { 2f }, Game.Shares(captain, enemy).Distinct());
        Assert.Empty(HitsOn(captain, behind));
        // Held down, it fires again as soon as the 1 s / 2 lockout is over: at 0, 0.5 and 1 s.
        Assert.Equal(3, shots.Count);
        // Consecutive shots are 0.49 s to 0.5 s apart, with about two fixed steps of slack.
        Assert.All(shots.Zip(shots.Skip(1), (a, b) => b - a), gap => Assert.InRange(gap, 0.49f, 0.5f + 0.041f));
    }

    [Fact]
    public void Job12_FakeTreasureArcsSticksAndASecondPressBlowsUpForFullDamageWithin14m()
    {
        var captain = Captain();
        var slot = captain.skillLocator.secondary;
        // One bonus stock from the body, applied by Reset, gives the slot two charges, so one
        // remains after the throw.
        slot.bonusStockFromBody = 1;
        slot.Reset();
        var aim = new Vector3(0f, -1f, 45f).normalized;   // at the ground 45 m ahead
        var baseIcon = slot.icon;

        Game.Press(captain, 2, 0.02f, aim);
        var chest = Chests(captain.gameObject).Single();
        World.Step();
        // One step after the throw its horizontal speed is 30 m/s.
        var velocity = chest.GetComponent<Rigidbody>().velocity;
        Assert.Equal(30f, new Vector2(velocity.x, velocity.z).magnitude, 3);
        var top = 0f;
        var touched = float.PositiveInfinity;   // where it first touched the ground: it must not slide on
        // Up to 100 steps until it sticks, tracking its highest point and the smallest z at which
        // it was below 0.41 m.
        for (var step = 0; step < 100 && !chest.stuck; step++)
        {
            World.Step();
            top = Mathf.Max(top, chest.transform.position.y);
            if (chest.transform.position.y < 0.41f) touched = Mathf.Min(touched, chest.transform.position.z);
        }
        Assert.True(chest.stuck);
        // It must have arced above 2 m and stuck between 42 m and 46 m, no more than 1 cm past
        // where it first touched down.
        Assert.True(top > 2f, $"flew flat: top {top}");
        Assert.InRange(chest.transform.position.z, 42f, Mathf.Min(46f, touched + 0.01f));
        Assert.InRange(chest.transform.position.y, 0f, 1f);
        // A second later it is still stuck short of 46 m, and its ghost sits exactly on it.
        World.Run(1f);
        Assert.True(chest.stuck && chest.transform.position.z < 46f);
        Assert.Equal(chest.transform.position, Live<ProjectileGhostController>().Single(g => g.authorityTransform == chest.transform).transform.position);
        // While a chest is out the slot shows a different icon, and the single stock left is
        // unspent.
        Assert.NotEqual(baseIcon, slot.icon);
        Assert.Equal(1, slot.stock);

        // The 14 m blast: full damage (no falloff) 13 m off, nothing 15 m off.
        var at = chest.transform.position;
        // Enemies 13 m and 15 m away along x; the second press hits the near one for 4 shares
        // (400%), misses the far one, removes the chest, leaves stock at 1 and restores the icon.
        var near = Game.Enemy(at.x - 13f, at.z);
        var far = Game.Enemy(at.x + 15f, at.z);
        Game.Press(captain, 2, 0.02f, aim);
        World.Step();
        Assert.Equal(new[] { 4f }, Game.Shares(captain, near));
        Assert.Empty(HitsOn(captain, far));
        Assert.Empty(Chests(captain.gameObject));
        Assert.Equal(1, slot.stock);
        Assert.Equal(baseIcon, slot.icon);
    }

    [Fact]
    public void FakeTreasureSticksToTheEnemyItMeetsAndFliesAt60mWhenItMeetsNothing()
    {
        var captain = Captain();
        var enemy = Game.Enemy(0f, 20f);
        Game.Press(captain, 2, 0.02f);
        var chest = Chests(captain.gameObject).Single();
        World.Run(1f);
        Assert.True(chest.stuck);
        Assert.Equal(enemy.gameObject, chest.victim);
        // Moving the enemy by (3,2,0) moves the chest with it, keeping the same offset after one
        // step.
        var offset = chest.transform.position - enemy.transform.position;
        enemy.transform.position += new Vector3(3f, 2f, 0f);
        World.Step();
        Assert.Equal(offset, chest.transform.position - enemy.transform.position);

        // A new run with nothing in the way: the chest sticks between 60 m and 63 m along z.
        captain = Captain();
        Game.Press(captain, 2, 0.02f);
        chest = Chests(captain.gameObject).Single();
        World.Run(3f);
        Assert.True(chest.stuck);
        Assert.InRange(chest.transform.position.z, 60f, 63f);
    }

    [Fact]
    public void Job13_CutlassChargeDashesThroughEnemiesAndLootHittingEachOnceWithTrailsOn()
    {
        var captain = Captain();
        var first = Game.Enemy(0f, 5f);
        var second = Game.Enemy(0f, 9f);
        // A 3 x 3 x 1 box on the world layer, with ChestBehavior, stands at z 7 between the two
        // enemies to show the dash passes through loot.
        var chest = new GameObject("Chest") { layer = LayerIndex.world.intVal };
        chest.AddComponent<ChestBehavior>();
        chest.AddComponent<BoxCollider>().size = new Vector3(3f, 3f, 1f);
        chest.transform.position = new Vector3(0f, 1f, 7f);
        // Trails and the body's layer are captured so the test can check both are back to normal
        // after the dash.
        var trails = captain.modelLocator.modelTransform.GetComponentsInChildren<TrailRenderer>();
        var start = captain.transform.position;
        var layer = captain.gameObject.layer;

        Game.Press(captain, 3, 0.02f);
        var on = new List<bool>();
        // Matches CutlassDash by type name and samples whether every trail is emitting, once per
        // step, while the state lasts.
        while (Game.Machine(captain, "Body").state.GetType().Name == nameof(CutlassDash))
        {
            on.Add(trails.All(t => t.emitting));
            World.Step();
        }

        Assert.NotEmpty(trails);
        Assert.All(on, Assert.True);
        // The dash lasts 0.3 s within 20 ms, and afterwards no trail emits and the layer is
        // restored.
        Assert.InRange(on.Count * Time.fixedDeltaTime, 0.28f, 0.32f);
        Assert.All(trails, t => Assert.False(t.emitting));
        Assert.Equal(layer, captain.gameObject.layer);
        // 0.3 s at 6 x move speed, within a step and the air's drag.
        var travelled = captain.transform.position.z - start.z;
        Assert.InRange(travelled, 0.9f * 1.8f * captain.moveSpeed, 1.1f * 1.8f * captain.moveSpeed);
        // Each enemy takes one hit of 4 shares.
        Assert.Equal(new[] { 4f }, Game.Shares(captain, first));
        Assert.Equal(new[] { 4f }, Game.Shares(captain, second));
    }

    [Fact]
    public void Job13_CutlassChargeSlidesAlongTheGround()
    {
        var captain = Captain();
        // Aimed 45 degrees down, the charge keeps the body between 0.3 m and 1 m high and carries
        // it past half the expected distance instead of stopping at the ground.
        Game.Press(captain, 3, 0.02f, new Vector3(0f, -1f, 1f).normalized);
        World.Run(0.3f);
        Assert.InRange(captain.transform.position.y, 0.3f, 1f);
        Assert.True(captain.transform.position.z > 0.5f * 1.8f * captain.moveSpeed, $"stopped at {captain.transform.position}");
    }

    [Fact]
    public void Job14_CannonballPiercesHittingEachBodyOnceFallsBouncesAndIsGoneAfter3s()
    {
        var captain = Captain();
        var first = Game.Enemy(0f, 8f);
        var second = Game.Enemy(0f, 14f, 0.8f);
        // Fired slightly downward along +Z so it reaches the floor and bounces.
        Game.Press(captain, 4, 0.02f, new Vector3(0f, -0.1f, 1f).normalized);
        var ball = Live<ProjectileOverlapAttack>().Single().GetComponent<Rigidbody>();
        World.Step();
        var velocities = new List<Vector3> { ball.velocity };
        // Starts at two steps, for the press and the step taken before the first velocity is read.
        var age = 2f * Time.fixedDeltaTime;
        // Unity's bool check on the destroyed Rigidbody ends the loop when the ball is gone.
        while (ball)
        {
            World.Step();
            age += Time.fixedDeltaTime;
            if (ball) velocities.Add(ball.velocity);
        }

        // Each enemy takes exactly one hit of 9 shares, and the ball lives between 3 s and 3.05 s.
        Assert.Equal(new[] { 9f }, Game.Shares(captain, first));
        Assert.Equal(new[] { 9f }, Game.Shares(captain, second));
        Assert.InRange(age, 3f, 3.05f);
        var bounces = 0;
        foreach (var (was, now) in velocities.Zip(velocities.Skip(1)))
        {
            // The expected vertical speed after one step of 20 m/s² gravity; if that is downward
            // but the real speed is upward, it bounced: e.g. was.y = -5 at a 0.02 s step gives
            // falling -5.4 and a bounce of 1.62.
            var falling = was.y - 20f * Time.fixedDeltaTime;
            if (now.y > 0f && falling < 0f)
            {
                // Off the floor it keeps 30% of the speed into it, and all of its speed along it.
                bounces++;
                Assert.Equal(-0.3f * falling, now.y, 3);
            }
            else
            {
                Assert.Equal(falling, now.y, 3);
            }
            // Speed along z never changes, bounce or not.
            Assert.Equal(was.z, now.z, 3);
        }
        Assert.True(bounces >= 2, $"{bounces} bounces");
    }

    // What Fake Treasure rests on: the second press only (a held key does not detonate), every one of the
    // owner's chests and nobody else's, chests already gone skipped, and no stock or cooldown spent.
    [Fact]
    public void SecondPressDetonatesEveryOwnLiveChestOnlyAndSpendsNothing()
    {
        var captain = Captain();
        var slot = captain.skillLocator.secondary;
        var enemy = Game.Enemy(0f, 30f);
        var manager = ProjectileManager.instance;
        // Fires FakeTreasure.Prefab straight down from 3 m at z 30, owned by the given object,
        // with 10 damage.
        void Throw(GameObject owner, float x) =>
            manager.FireProjectile(FakeTreasure.Prefab, new Vector3(x, 3f, 30f), Quaternion.LookRotation(Vector3.down), owner, 10f, 0f, false);

        // Held for a second: one throw, and the chest stays out while the key stays down.
        Game.Press(captain, 2, 1f, Vector3.down);
        Assert.Single(Chests(captain.gameObject));
        var cooldown = slot.cooldownRemaining;
        // Three more chests for the captain and one for the enemy; half a second later the captain
        // owns four.
        Throw(captain.gameObject, 2f);
        Throw(captain.gameObject, -2f);
        Throw(captain.gameObject, -3f);
        Throw(enemy.gameObject, 4f);
        World.Run(0.5f);
        var mine = Chests(captain.gameObject);
        Assert.Equal(4, mine.Length);
        // One of the captain's chests is destroyed first, so the detonation must skip it without
        // raising errors.
        Object.Destroy(mine[2].gameObject);
        World.Step();

        Game.Press(captain, 2, 0.02f);
        World.Step();
        // The enemy takes two hits, none of the captain's chests remain, the enemy-owned chest
        // stays, stock stays 0, the cooldown has only run down by the 0.56 s that passed, and
        // World.Errors is empty.
        Assert.Equal(2, HitsOn(captain, enemy).Length);
        Assert.Empty(Chests(captain.gameObject));
        Assert.Single(Chests(enemy.gameObject));
        Assert.Equal(0, slot.stock);
        Assert.Equal(cooldown - 0.56f, slot.cooldownRemaining, 2);
        Assert.Empty(World.Errors);
    }

    // What Cannonball! rests on: an overlap attack with resetInterval -1 hits a body once however long it overlaps.
    [Fact]
    public void OverlapAttackHitsABodyOnceWhileItStaysInside()
    {
        var captain = Captain();
        var enemy = Game.Enemy(0f, 6f);
        // Placed on the enemy, made kinematic and given no forward speed, the ball overlaps the
        // enemy the whole half second; the 5 damage must still land exactly once.
        var ball = Object.Instantiate(Cannonball.Prefab, enemy.transform.position, Quaternion.identity);
        ball.GetComponent<ProjectileController>().owner = captain.gameObject;
        ball.GetComponent<TeamFilter>().teamIndex = TeamIndex.Player;
        ball.GetComponent<ProjectileDamage>().damage = 5f;
        ball.GetComponent<ProjectileSimple>().desiredForwardSpeed = 0f;
        ball.GetComponent<Rigidbody>().isKinematic = true;
        World.Run(0.5f);
        Assert.Equal(new[] { 5f }, HitsOn(captain, enemy));
    }
}
