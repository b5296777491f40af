/*
 * Plays the Coach's skills in the stepped world and checks what comes out: flight paths, hit
 * shares, buff stacks, stat multipliers and AI skill-driver distances. Each test starts a game on
 * CoachHatTrick, places enemies at given x and z positions, presses a skill slot, then steps the
 * world. Board is the probe the flight loops end on: it returns null once no live
 * BoomerangProjectile is left in the scene. Taken, Healed and Change turn one 10-point hit or heal
 * into a multiplier, so stat hooks can be checked as plain ratios.
 */
using System.Collections.Generic;
using System.Linq;
using CommandoDrone.States;
using Example;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Projectile;
using UnityEngine;
using Xunit;

namespace CommandoDrone.Tests;

/// <summary>Coach HAT-TRICK's kit, jobs 15-18, played on CoachHatTrick.</summary>
[Collection("game")]
public class CoachTests
{
    /// <summary>
    /// Expected Game.Shares values for one normal-board hit and one BigBoard hit. Assert.Equal on
    /// arrays compares them exactly, so the computed shares must match these floats bit for bit.
    /// </summary>
    const float Toss = 1.5f, Big = 3f;

    /// <summary>
    /// FirstOrDefault(b =&gt; b) relies on Unity's object truth test. A destroyed board is skipped,
    /// and null comes back once none is live.
    /// </summary>
    static BoomerangProjectile Board() =>
        World.SceneObjects.Select(o => o.GetComponent<BoomerangProjectile>()).FirstOrDefault(b => b);

    // The crew's AI switched off, so only the Coach hits.
    static CharacterBody Benched(CharacterBody coach)
    {
        // Other teams are not touched, so the enemies keep their AI.
        foreach (var b in CharacterBody.instancesList.Where(b => b != coach && b.teamIndex == coach.teamIndex))
            b.master.GetComponent<BaseAI>().SetBaseAIEnabled(false);
        return coach;
    }

    /// <summary>
    /// First throws if no driver has that customName, which fails the test rather than returning a
    /// default.
    /// </summary>
    static AISkillDriver Driver(CharacterBody drone, string name) =>
        drone.master.GetComponents<AISkillDriver>().First(d => d.customName == name);

    [Fact]
    public void TacticalToss_FliesOutAndBack_HittingEachEnemyOnEachWay()
    {
        var coach = Benched(Game.Start("CoachHatTrick"));
        // 25 m out, then the turn and the board's own size carry its reach past 28 m, short of 30 m.
        var inside = Game.Enemy(0f, 24f);
        var outside = Game.Enemy(0.5f, 30f);
        Game.Press(coach, 1, 0.2f);
        var board = Board();
        // World.Step sits in the iterator, so the board is re-checked after every step. The loop
        // stops when the board is gone, or after 150 steps at most.
        for (var i = 0; i < 150 && board; i++, World.Step())
        {
            if (board.boomerangState == BoomerangProjectile.BoomerangState.FlyOut)
                Assert.Equal(60f, board.GetComponent<Rigidbody>().velocity.magnitude, 2);
        }
        Assert.False(board, "the board comes back to the Coach and is gone");
        // The enemy at 24 m takes one Toss going out and one coming back.
        Assert.Equal(new[] { Toss, Toss }, Game.Shares(coach, inside));
        // The enemy at 30 m lies beyond the reach and must take nothing.
        Assert.Empty(Game.Shares(coach, outside));
    }

    [Fact]
    public void TacticalToss_TurnsBackAtAWall()
    {
        var coach = Benched(Game.Start("CoachHatTrick"));
        // The wall is centred at z 12 and is 1 m thick, so its near face is at z 11.5.
        var wall = new GameObject("Wall") { layer = LayerIndex.world.intVal };
        wall.transform.position = new Vector3(0f, 0f, 12f);
        wall.AddComponent<BoxCollider>().size = new Vector3(20f, 20f, 1f);
        var enemy = Game.Enemy(0f, 8f);
        Game.Press(coach, 1, 0.2f);
        var board = Board();
        var reach = 0f;
        // reach keeps the largest z the board reaches. A peak between 11 and 11.5 means it turned
        // before passing the wall's face.
        for (var i = 0; i < 150 && board; i++, World.Step()) reach = Mathf.Max(reach, board.transform.position.z);
        Assert.False(board);
        Assert.InRange(reach, 11f, 11.5f);
        // The enemy at 8 m is short of the wall, so it is still hit both ways.
        Assert.Equal(new[] { Toss, Toss }, Game.Shares(coach, enemy));
    }

    [Fact]
    public void TacticalToss_EveryThirdThrowIsTheBigBoard()
    {
        var coach = Benched(Game.Start("CoachHatTrick"));
        var enemy = Game.Enemy(0f, 10f);
        var boards = new List<BoomerangProjectile>();
        var big = new List<bool>();
        // Presses are 0.02 s each, up to 300 of them. The loop ends as soon as four distinct
        // boards have been seen.
        for (var i = 0; i < 300 && boards.Count < 4; i++)
        {
            Game.Press(coach, 1, 0.02f);
            // Refilling health on every press keeps the enemy alive for all eight hits.
            enemy.healthComponent.health = enemy.healthComponent.fullHealth;
            // The Contains check stops one board from being counted again on later presses while
            // it is still in flight.
            if (Board() is { } board && board && !boards.Contains(board)) { boards.Add(board); big.Add(board.name.Contains("BigBoard")); }
        }
        // Lets the fourth board finish its return before the hits are read.
        World.Run(1.5f);
        Assert.Equal(new[] { false, false, true, false }, big);
        // Hits come in throw order, two per board: boards 1, 2 and 4 give Toss, and board 3 gives
        // Big.
        Assert.Equal(new[] { Toss, Toss, Toss, Toss, Big, Big, Toss, Toss }, Game.Shares(coach, enemy));
    }

    [Fact]
    public void TacticalToss_NotReadyWhileTheBoardIsOut()
    {
        var coach = Benched(Game.Start("CoachHatTrick"));
        var primary = coach.skillLocator.primary;
        Game.Press(coach, 1, 0.2f);
        // board is fetched once and its truth is re-tested each pass. The loop ends when that same
        // board is destroyed, with slot 1 pressed again every pass.
        for (var board = Board(); board; Game.Press(coach, 1, 0.02f))
        {
            Assert.False(primary.IsReady());
            // Pressing again while a board is out never adds a second one.
            Assert.Single(World.SceneObjects, o => o.GetComponent<BoomerangProjectile>());
        }
        Assert.True(primary.IsReady());
    }

    [Fact]
    public void ComplainToTheRef_YellowCardsTheTrackedEnemy_ThrownByTheReferee()
    {
        var coach = Benched(Game.Start("CoachHatTrick", "Referee Drone", "Soccer Drones"));
        var referee = Game.Crew(coach, WingmenPassive.RefereeName);
        // 58 m away 35 degrees off the aim, and 62 m away straight ahead: nothing tracked, nothing thrown.
        var enemy = Game.Enemy(58f * Mathf.Sin(35f * Mathf.Deg2Rad), 58f * Mathf.Cos(35f * Mathf.Deg2Rad));
        Game.Enemy(0f, 62f);
        Game.Press(coach, 2, 0.3f);
        // The press must spend the secondary even though nothing is tracked.
        Assert.False(coach.skillLocator.secondary.IsReady());
        World.Run(2f);
        Assert.Empty(Game.Hits);

        // Turned 10 degrees: the near one is 25 degrees off the aim.
        var aim = Quaternion.Euler(0f, 10f, 0f) * Vector3.forward;
        Game.Press(coach, 0, 0.2f, aim);
        // After the turned-aim slot 0 press, the tracker must hold the near enemy's main hurt box
        // before the secondary is used.
        Assert.Same(enemy.mainHurtBox, coach.GetComponent<HuntressTracker>().GetTrackingTarget());
        Game.Press(coach, 2, 0.02f, aim);
        // Single fails if zero or several orb effects exist. The one found must start at the
        // referee's core position.
        var thrown = World.SceneObjects.Select(o => o.GetComponent<EffectComponent>())
            .Single(e => e && e.name.Contains("YellowCardOrbEffect"));
        Assert.Equal(referee.corePosition, thrown.effectData.origin);
        World.Run(2f);
        var card = Assert.Single(Game.Hits);
        Assert.Same(coach, card.attackerBody);
        Assert.Equal(4.5f, Game.Share(card), 3);
        Assert.Equal(3, enemy.GetBuffCount(Referee.YellowCardDebuff));

        // The next 3 hits land doubled, the 4th as dealt.
        var lost = Enumerable.Range(0, 4).Select(_ => Taken(enemy)).ToArray();
        Assert.Equal(new[] { 2f, 2f, 2f, 1f }, lost);
        Assert.Equal(0, enemy.GetBuffCount(Referee.YellowCardDebuff));
    }

    [Fact]
    public void ComplainToTheRef_DamageOverTimeIsNotDoubled()
    {
        var coach = Benched(Game.Start("CoachHatTrick"));
        var enemy = Game.Enemy(0f, 10f);
        World.Run(0.2f);
        Game.Press(coach, 2, 0.02f);
        World.Run(1f);
        Assert.Equal(3, enemy.GetBuffCount(Referee.YellowCardDebuff));
        Game.Hits.Clear();
        var burn = new InflictDotInfo { victimObject = enemy.gameObject, attackerObject = coach.gameObject, dotIndex = DotController.DotIndex.Burn, duration = 1f, damageMultiplier = 1f };
        DotController.InflictDot(ref burn);
        World.Run(1.2f);
        // Expected burn tick = coach.damage × Burn's per-second coefficient × TickInterval. Every
        // recorded tick must equal it to three decimals, that is, not doubled.
        var tick = coach.damage * DotController.damageCoefficientPerSecond[(int)DotController.DotIndex.Burn] * DotController.TickInterval;
        Assert.NotEmpty(Game.Hits);
        Assert.All(Game.Hits, h => Assert.Equal(tick, h.damageDealt, 3));
        // Burn ticks must leave all three stacks in place.
        Assert.Equal(3, enemy.GetBuffCount(Referee.YellowCardDebuff));
    }

    [Fact]
    public void HardTackle_DashesThroughTheEnemy()
    {
        var coach = Benched(Game.Start("CoachHatTrick"));
        var enemy = Game.Enemy(0f, 8f);
        Game.Press(coach, 3, 0.5f);
        World.Run(0.5f);
        // The enemy stands at z 8, so the Coach has to end beyond z 10.
        Assert.True(coach.transform.position.z > enemy.transform.position.z + 2f, "the Coach ends past the enemy");
        var hit = Assert.Single(Game.Hits);
        Assert.Same(enemy, hit.victimBody);
        Assert.Equal(3f, Game.Share(hit), 3);
    }

    [Fact]
    public void TacticalSwitch_AlternatesTheTeamsPlay()
    {
        var coach = Game.Start("CoachHatTrick", "Referee Drone", "Soccer Drones");
        var baseDamage = coach.damage;
        var special = coach.skillLocator.special;
        var offensiveIcon = special.icon;
        var team = CharacterBody.instancesList.Where(b => b.teamIndex == coach.teamIndex).ToArray();
        var soccer = Game.Crew(coach, WingmenPassive.DronaldoName);
        var referee = Game.Crew(coach, WingmenPassive.RefereeName);
        // The Coach plus three crew bodies.
        Assert.Equal(4, team.Length);

        Game.Press(coach, 4, 0.1f);
        World.Run(1f);
        Assert.All(team, b => Assert.True(b.HasBuff(CoachSurvivor.OffensiveBuff)));
        // Offensive play: damage ×1.25, damage taken ×1.35, non-regen heals ×0.5.
        Assert.Equal(baseDamage * 1.25f, coach.damage, 3);
        Assert.Equal(1.35f, Taken(coach), 3);
        Assert.Equal(0.5f, Healed(coach), 3);
        Assert.NotSame(offensiveIcon, special.icon);
        Assert.Equal(120f, Driver(soccer, "LeashToLeader").minDistance);
        Assert.Equal(150f, Driver(soccer, "ChaseEnemy").maxDistance);

        // Waiting out the cooldown lets the second press switch to the defensive play.
        World.Run(TacticalSwitch.Cooldown);
        Game.Press(coach, 4, 0.1f);
        World.Run(0.1f);
        Assert.All(team, b => Assert.False(b.HasBuff(CoachSurvivor.OffensiveBuff)));
        Assert.All(team, b => Assert.True(b.HasBuff(CoachSurvivor.DefensiveBuff)));
        Assert.Equal(baseDamage * 0.7f, coach.damage, 3);
        Assert.Equal(0.75f, Taken(coach), 3);
        // The icon goes back to the one it had before the first press.
        Assert.Same(offensiveIcon, special.icon);
        Assert.All(new[] { soccer, referee }, d => Assert.Equal(20f, Driver(d, "LeashToLeader").minDistance));

        // 1% of full health every 0.5 s, beside the body's own regen.
        var health = soccer.healthComponent;
        health.health = health.fullHealth / 2f;
        var start = health.health;
        World.Run(2f);
        // Two seconds hold four 0.5 s ticks: 4 × 1% of full health, plus 2 s of the body's own
        // regen, compared at zero decimals.
        Assert.Equal(4 * 0.01f * health.fullHealth + 2f * soccer.regen, health.health - start, 0);
    }

    [Fact]
    public void TacticalSwitch_BothPlaysHooksTogether()
    {
        var coach = Benched(Game.Start("CoachHatTrick"));
        var baseDamage = coach.damage;
        var baseRegen = coach.regen;
        coach.AddTimedBuff(CoachSurvivor.OffensiveBuff, 100f);
        coach.AddTimedBuff(CoachSurvivor.DefensiveBuff, 100f);
        World.Step();
        // The damage hooks add rather than multiply: 1 + 0.25 − 0.3 = 0.95, not 1.25 × 0.7 =
        // 0.875. Damage taken does multiply: 1.35 × 0.75 ≈ 1.0125.
        Assert.Equal(baseDamage * 0.95f, coach.damage, 3);
        Assert.Equal(1.35f * 0.75f, Taken(coach), 3);
        Assert.Equal(0.5f, Healed(coach), 3);
        // Regen is halved once, by the stat, and passes the heal hook as regen.
        Assert.Equal(baseRegen * 0.5f, coach.regen, 4);
        var health = coach.healthComponent;
        health.health = health.fullHealth / 2f;
        var start = health.health;
        World.Run(1f);
        // One second of healing must equal the already halved regen, so the heal hook does not
        // halve it a second time.
        Assert.Equal(coach.regen, health.health - start, 2);
    }

    [Fact]
    public void TacticalSwitch_RefereeKeptOnHisLeash()
    {
        var coach = Game.Start("CoachHatTrick", "Referee Drone", "Soccer Drones");
        var referee = Game.Crew(coach, WingmenPassive.RefereeName);
        // The referee's distances are read before the switch, so they can be compared after it.
        var leash = Driver(referee, "LeashToLeader").minDistance;
        var chase = Driver(referee, "ChaseEnemy").maxDistance;
        Game.Press(coach, 4, 0.1f);
        World.Run(0.5f);
        Assert.True(referee.HasBuff(CoachSurvivor.OffensiveBuff));
        // The offensive play leaves the referee's leash and chase distances as they were.
        Assert.Equal(leash, Driver(referee, "LeashToLeader").minDistance);
        Assert.Equal(chase, Driver(referee, "ChaseEnemy").maxDistance);
        // Beyond his leash he heads back to the Coach.
        referee.transform.position = coach.transform.position + new Vector3(0f, 0f, leash + 10f);
        World.Run(0.5f);
        var ai = referee.master.GetComponent<BaseAI>();
        Assert.Equal("LeashToLeader", ai.skillDriverEvaluation.dominantSkillDriver.customName);
        // A z below −0.5 means he is moving back toward the Coach, which lies in −z.
        Assert.True(referee.inputBank.moveVector.z < -0.5f, "the referee flies back toward the Coach");
    }

    // Health lost per damage taken (no armor, no crit) and gained per non-regen heal, through the plug-in's hooks.
    static float Taken(CharacterBody body) => Change(body, h => h.TakeDamage(new DamageInfo { damage = 10f, damageType = DamageType.BypassArmor }));
    static float Healed(CharacterBody body) => Change(body, h => h.Heal(10f, default));

    static float Change(CharacterBody body, System.Action<HealthComponent> act)
    {
        var health = body.healthComponent;
        health.health = health.fullHealth / 2f;
        act(health);
        // Starting from half health leaves room both ways. Example: a hit raised to 13.5 lowers
        // health by 13.5, and 13.5 / 10 returns 1.35.
        return Mathf.Abs(health.health - health.fullHealth / 2f) / 10f;
    }
}
