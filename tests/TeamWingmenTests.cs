using System.Linq;
using CommandoDrone.States;
using Example;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using Xunit;

namespace CommandoDrone.Tests;

/// <summary>Jobs 27-30: the Galley de Ruyter, the Soccer Drones, the Referee Drone and R0CK-Y, crew drones whose
/// AI is off so the test holds their keys.</summary>
[Collection("game")]
public class TeamWingmenTests
{
    // The crew's AI off, the owner and the drones not named moved far off; returns the first named drone.
    static CharacterBody Crew(CharacterBody owner, string names)
    {
        var crew = owner.GetMinionBodies().ToArray();
        foreach (var b in crew) b.master.GetComponent<BaseAI>().SetBaseAIEnabled(false);
        foreach (var b in crew.Where(b => !names.Contains(Host.Text(b.baseNameToken))).Append(owner)) Put(b, new Vector3(200f, 3f, -200f));
        return crew.First(b => names.Contains(Host.Text(b.baseNameToken)));
    }

    static void Put(CharacterBody body, Vector3 position)
    {
        body.transform.position = position;
        body.GetComponent<Rigidbody>().velocity = Vector3.zero;
    }

    static CharacterBody Sturdy(float x, float z, float y = 1f, float health = 1e6f) => Game.Sturdy(Game.Enemy(x, z, y), health);

    static void Steps(float seconds) => World.Run(seconds);

    static Vector3 Dir(CharacterBody from, CharacterBody to) => (to.corePosition - from.corePosition).normalized;

    static Transform Part(CharacterBody body, string name) =>
        body.modelLocator.modelTransform.GetComponentsInChildren<Transform>(true).Last(t => t.name == name);

    static bool BallAt(CharacterBody body) => Vector3.Distance(body.corePosition + Vector3.down * 0.5f,
        World.SceneObjects.Select(o => o.GetComponent<SoccerBall>()).First(b => b).transform.position) < 0.1f;

    static BaseAI WithAI(CharacterBody enemy) => enemy.master.gameObject.AddComponent<BaseAI>();

    static void Hit(CharacterBody body, CharacterBody attacker, float damage) =>
        body.healthComponent.TakeDamage(new DamageInfo { attacker = attacker.gameObject, damage = damage, position = attacker.corePosition });

    [Fact]
    public void Job27_GalleyHarpoonsBroadsidesAndDropsItsAnchorWithSailsAndHullMoving()
    {
        var galley = Crew(Game.Start("CaptainArghHat", "Galley de Ruyter"), "Galley de Ruyter");
        var enemy = Sturdy(0f, 15f, 2f);
        Game.Press(galley, 1, 0.02f, Dir(galley, enemy) + Vector3.up * 0.03f);
        Steps(1f);
        // The broadside at a target below: the hull rolls while it aims, and back after.
        var hull = galley.modelLocator.modelTransform.GetComponentInChildren<ArmAimer>().transform;
        var rest = hull.localRotation;
        Game.Press(galley, 2, 0.6f, Dir(galley, enemy));
        Assert.True(Quaternion.Angle(rest, hull.localRotation) > 2f);
        Steps(2f);
        Assert.True(Quaternion.Angle(rest, hull.localRotation) < 0.5f);
        // The anchor run, aiming on at the target: over it, the anchor falls and bursts for 800% in 10 m.
        for (var i = 0; i < 150; i++) Game.Press(galley, i == 0 ? 3 : 0, 0.02f, Dir(galley, enemy));
        Assert.True(Vector3.ProjectOnPlane(galley.corePosition - enemy.corePosition, Vector3.up).magnitude < 6f);
        Assert.Equal(new[] { 2f, 5f, 5f, 8f }, Game.Shares(galley, enemy));

        // Sailing sideways swings the sail toward the way it goes.
        var sail = Part(galley, "SailPivot");
        var sailRest = sail.localRotation;
        for (var i = 0; i < 50; i++) { galley.inputBank.moveVector = Vector3.right; World.Step(); }
        Assert.True(Quaternion.Angle(sailRest, sail.localRotation) > 20f);
    }

    [Theory]
    [InlineData(-1f, "BroadsideLeft")]
    [InlineData(1f, "BroadsideRight")]
    public void TheBroadsideTurnsTheSideNearerTheAimToTheTargetAndFiresFromItsMuzzles(float side, string muzzles)
    {
        var galley = Crew(Game.Start("CaptainArghHat", "Galley de Ruyter"), "Galley de Ruyter");
        var enemy = Sturdy(10f * side, 10f, 2f);
        var aim = Dir(galley, enemy);
        var seen = new System.Collections.Generic.HashSet<GameObject>();
        for (var i = 0; i < 75; i++)
        {
            Game.Press(galley, 2, 0.02f, aim);
            // Each cannonball starts at that side's muzzle 1, then 2, with that side turned to the target.
            foreach (var ball in World.SceneObjects.Where(o => o.name == Cannonball.Prefab.name + "(Clone)" && seen.Add(o)))
            {
                Assert.True(Vector3.Distance(ball.transform.position, Part(galley, muzzles + seen.Count).position) < 0.1f);
                Assert.Equal(side, Vector3.Dot(galley.transform.right, Vector3.ProjectOnPlane(aim, Vector3.up).normalized), 1);
            }
        }
        Assert.Equal(2, seen.Count);
    }

    [Theory]
    [InlineData(1)]
    [InlineData(2)]
    public void Job28_SoccerDronesTackleAndPassTheBallThenShootItAtTheHealthiestEnemyInSight(int picks)
    {
        var owner = Game.Start("CoachHatTrick", Enumerable.Repeat("Soccer Drones", picks).ToArray());
        var players = owner.GetMinionBodies().Where(b => Host.Text(b.baseNameToken) != "Referee Drone").ToArray();
        var striker = Crew(owner, "Cristiano Dronaldo|Wayne Drooney");
        for (var i = 0; i < players.Length; i++) Put(players[i], new Vector3(6f * i, 3f, 0f));
        // The healthiest in sight within 60 m is the one just inside; a healthier one stands just outside.
        var weak = Sturdy(0f, 12f, 1f, 100f);
        var healthy = Sturdy(0f, 57f, 1f, 1e5f);
        var outOfRange = Sturdy(0f, 63f);
        Game.Press(striker, 1, 0.5f, Dir(striker, weak));
        Assert.Equal(new[] { 2.5f }, Game.Shares(striker, weak));
        Put(striker, Vector3.up * 3f);

        // Ten passes of 150%, the first at once, every 1.5 s (30% sooner per drone over two); then the 1500% shot (+500% per drone over two).
        var extra = players.Length - 2;
        var interval = 1.5f / (1f + SoccerBall.ExtraDroneSpeed * extra);
        Steps(10f * interval - 0.6f);
        Assert.DoesNotContain(Game.Hits, h => h.victimBody == healthy);
        Steps(1.2f);
        Assert.Equal(15f + 5f * extra, (float)System.Math.Round(Game.Share(Assert.Single(Game.Hits, h => h.victimBody == healthy)), 3));
        Assert.DoesNotContain(Game.Hits, h => h.victimBody == outOfRange);
    }

    [Fact]
    public void TheBallGoesToTheFirstLivingDroneWhenItsReceiverDies()
    {
        var owner = Game.Start("CoachHatTrick", "Soccer Drones", "Soccer Drones");
        var players = owner.GetMinionBodies().ToArray();
        Crew(owner, "Cristiano Dronaldo|Wayne Drooney");
        for (var i = 0; i < players.Length; i++) Put(players[i], new Vector3(8f * i, 3f, 0f));
        // The first pass goes out at once, to the second drone, which dies while the ball is on its way.
        Steps(0.2f);
        Assert.False(BallAt(players[0]) || BallAt(players[1]));
        Hit(players[1], Sturdy(0f, 50f), 1e7f);
        // Three drones left: 30% sooner.
        var interval = 1.5f / (1f + SoccerBall.ExtraDroneSpeed);
        Steps(0.8f * interval);
        Assert.True(BallAt(players[0]));
        // Then on round the living: the third drone next.
        Steps(interval);
        Assert.True(BallAt(players[2]));
    }

    [Fact]
    public void Job29_RefereeFlagsWhistlesAndBooksUpToFourEnemiesInSightBossesFirst()
    {
        var referee = Crew(Game.Start("CoachHatTrick", "Referee Drone"), "Referee Drone");
        var near = Sturdy(0f, 33f);
        var far = Sturdy(0f, 37f);
        var nearAI = WithAI(near);
        var farAI = WithAI(far);
        Game.Press(referee, 1, 0.02f, Dir(referee, near));
        Steps(1.5f);
        Assert.Equal(new[] { 2.5f }, Game.Shares(referee, near));

        // The whistle: +100 armor for 4 s, taunting enemies within 35 m (33 m, not 37 m); ready again 12 s on.
        var armor = referee.armor;
        Game.Press(referee, 2, 0.1f);
        Assert.Equal(armor + 100f, referee.armor);
        Assert.Same(referee, nearAI.currentEnemy.characterBody);
        Assert.Null(farAI.currentEnemy.characterBody);
        Steps(4f);
        Assert.Equal(armor, referee.armor);
        Steps(12f - 4f - 0.5f);
        Assert.False(referee.skillLocator.secondary.IsReady());
        Steps(0.5f);
        Assert.True(referee.skillLocator.secondary.IsReady());

        // Ten hits taken: red cards for 900% to 4 of the enemies in sight within 40 m, the bosses always among them
        // (one at 38 m; one at 42 m is left alone).
        var bosses = new[] { Sturdy(-10f, 15f), Sturdy(10f, 15f), Sturdy(0f, 38f), Sturdy(0f, -42f) };
        bosses[0].isChampion = true;
        bosses[1].isBoss = bosses[2].isBoss = bosses[3].isBoss = true;
        var all = Enumerable.Range(0, 4).Select(i => Sturdy(-15f + 8f * i, 25f)).Append(near).Append(far).Concat(bosses[..3]).ToArray();
        Game.Hits.Clear();
        for (var i = 0; i < 10; i++) Hit(referee, far, 1f);
        // Cards fly 0.3 s to 1.5 s; then skills are off for 8 s.
        Steps(1.6f);
        var booked = all.Where(e => Game.Shares(referee, e).SequenceEqual(new[] { 9f })).ToArray();
        Assert.Equal(4, booked.Length);
        Assert.All(bosses[..3], boss => Assert.Contains(boss, booked));
        Assert.Empty(Game.Shares(referee, bosses[3]));
        Steps(8f - 1.4f);
        Assert.All(booked, e => Assert.False(e.skillLocator.primary.IsReady()));
        Steps(1.5f);
        Assert.All(booked, e => Assert.True(e.skillLocator.primary.IsReady()));
    }

    // Higher than 2.5 m over the ground, he sinks to it (settling a little under); lower, he stays.
    [Fact]
    public void Job29_TheRefereeSinksTo2Point5mAboveTheGroundOnlyWhenHigher()
    {
        var referee = Crew(Game.Start("CoachHatTrick", "Referee Drone"), "Referee Drone");
        Put(referee, new Vector3(0f, 20f, 0f));
        Steps(4f);
        Assert.InRange(referee.transform.position.y, 1.75f, 2.5f);
        Put(referee, new Vector3(0f, 2f, 0f));
        Steps(2f);
        Assert.Equal(2f, referee.transform.position.y, 1);
    }

    [Fact]
    public void TheFoulCountResetsOnlyOnceSomeoneIsBooked()
    {
        var referee = Crew(Game.Start("CoachHatTrick", "Referee Drone"), "Referee Drone");
        var enemy = Sturdy(0f, 50f);
        int Cards(int fouls)
        {
            for (var i = 0; i < fouls; i++) Hit(referee, enemy, 1f);
            Steps(2f);
            return Game.Hits.Count(h => h.attackerBody == referee);
        }
        // Nobody within 40 m: twelve fouls and no card, the count carries on; once booked, it starts again.
        Assert.Equal(0, Cards(12));
        Put(enemy, new Vector3(0f, 1f, 20f));
        Assert.Equal(1, Cards(1));
        Assert.Equal(1, Cards(9));
        Assert.Equal(2, Cards(1));
    }

    [Fact]
    public void Job30_RockyPunchesLeftRightThenUppercutsGuardsAndShuffles()
    {
        var boxer = Crew(Game.Start("CoachHatTrick", "R0CK-Y"), "R0CK-Y");
        var enemy = Sturdy(0f, 3f, 3f);
        var gloves = new[] { Part(boxer, "GloveLeft"), Part(boxer, "GloveRight") };
        var rest = gloves.Select(g => g.localPosition).ToArray();
        // Left, right, then the uppercut that knocks the target up.
        for (var punch = 0; punch < 2; punch++)
        {
            Game.Press(boxer, 1, 0.02f);
            Steps(0.2f);
            var moved = gloves.Select((g, i) => Vector3.Distance(g.localPosition, rest[i])).ToArray();
            Assert.True(moved[punch] > 0.3f && moved[1 - punch] < 0.05f);
            Steps(0.4f);
        }
        var height = enemy.transform.position.y;
        Game.Press(boxer, 1, 0.02f);
        Steps(0.5f);
        Assert.True(enemy.transform.position.y > height + 0.3f);
        Assert.Equal(new[] { 1.5f, 1.5f, 4.5f }, Game.Shares(boxer, enemy));

        // The guard stops a hit from the front and punches back for twice what it stopped.
        Put(boxer, new Vector3(0f, 3f, 0f));
        Put(enemy, new Vector3(0f, 3f, 4f));
        Game.Hits.Clear();
        Game.Press(boxer, 2, 0.1f);
        var health = boxer.healthComponent.health;
        Hit(boxer, enemy, 2f * boxer.damage);
        Assert.Equal(health, boxer.healthComponent.health);
        Steps(5f);
        Assert.Equal(2f * 2f, Game.Share(Assert.Single(Game.Hits, h => h.attackerBody == boxer)), 3);

        // The Ali Shuffle: beside the enemy 15 degrees off in the 30 degree cone at 38 m, not the one dead ahead at
        // 42 m; then taunting those within 40 m of him (38 m, not 42 m) for 5 s.
        Put(boxer, new Vector3(0f, 3f, 0f));
        Put(enemy, new Vector3(9.8f, 3f, 36.7f));
        Sturdy(0f, 42f, 3f);
        Game.Press(boxer, 3, 0.5f);
        Assert.True(Vector3.Distance(boxer.corePosition, enemy.corePosition) < boxer.radius + enemy.radius + 1.5f);
        var nearAI = WithAI(Sturdy(boxer.corePosition.x - 38f, boxer.corePosition.z, 3f));
        var farAI = WithAI(Sturdy(boxer.corePosition.x + 42f, boxer.corePosition.z, 3f));
        Steps(0.6f);
        Assert.Same(boxer, nearAI.currentEnemy.characterBody);
        Assert.Null(farAI.currentEnemy.characterBody);
        Steps(5f - 2.1f);
        nearAI.currentEnemy.Reset();
        Steps(0.6f);
        Assert.Same(boxer, nearAI.currentEnemy.characterBody);
        Steps(1f);
        nearAI.currentEnemy.Reset();
        Steps(1f);
        Assert.Null(nearAI.currentEnemy.characterBody);

        // He keeps facing his aim.
        Game.Press(boxer, 0, 0.3f, Vector3.right);
        Assert.Equal(1f, Vector3.Dot(boxer.transform.forward, Vector3.right), 3);
    }

    [Fact]
    public void TheGuardLetsHitsFromBehindThroughAndPunchesBackAtLeast150()
    {
        var boxer = Crew(Game.Start("CoachHatTrick", "R0CK-Y"), "R0CK-Y");
        var front = Sturdy(0f, 4f, 3f);
        var back = Sturdy(0f, -4f, 3f);
        Game.Press(boxer, 2, 0.1f);
        var health = boxer.healthComponent.health;
        Hit(boxer, back, 10f);
        Assert.True(boxer.healthComponent.health < health - 5f);
        // A small hit from the front is stopped; twice it is under the punch's own 150%, which it keeps.
        health = boxer.healthComponent.health;
        Hit(boxer, front, 1f);
        Assert.Equal(health, boxer.healthComponent.health);
        Steps(5f);
        Assert.Equal(new[] { 1.5f }, Game.Shares(boxer, front));
        Assert.Empty(Game.Shares(boxer, back));
    }
}
