/*
 * Plays Gen. HARD-HAT's kit on the CommandoDrone survivor and checks its numbers: flight and
 * sprinting, Stun Shot, Blowtorch, Rocket Run, the upgrade buff, the pacing of AI skill use,
 * interrupt priorities and the shortened shock. Steps advances the world one fixed step at a time,
 * with an optional callback before each step. Hold drives the inputBank skill buttons through
 * Steps while recording every state a named entity state machine enters, and Tap is a one-step
 * Hold. Tests then read results back from Game.Hits, the body's stats and skill slots, and the
 * machines' current states.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommandoDrone.States;
using EntityStates;
using EntityStates.Drone.DroneWeapon;
using Example;
using RoR2;
using UnityEngine;
using Xunit;

namespace CommandoDrone.Tests;

/// <summary>Gen. HARD-HAT's kit (jobs 5-10) played on the stand-in, and the rules it rests on.</summary>
[Collection("game")]
public class HardHatTests
{
    // A body with health to spare, so the crew's shots never end a test early.
    static void Steps(float seconds, Action each = null)
    {
        // Subtracting 1 ms keeps float drift from adding a step: with a 0.02 s step, 0.1 s sums to
        // about 0.09999 after five steps, which is not below 0.099, so exactly five steps run.
        for (var t = 0f; t < seconds - 1e-3f; t += Time.fixedDeltaTime)
        {
            // The callback runs before each step, so input it pushes is seen by that same step.
            each?.Invoke();
            World.Step();
        }
    }

    // Holds the skill's key (aiming +Z) for `seconds`, releases it and steps `after` more; the states the machine entered meanwhile.
    static List<Type> Hold(CharacterBody body, int skill, string machine, float seconds, float after = 0f)
    {
        var entered = new List<Type>();
        var esm = Game.Machine(body, machine);
        // Starting from the current state means only changes made during this call are recorded.
        var last = esm.state;
        var input = body.inputBank;
        // Every button is pushed each time, down only for the chosen skill, so a button left down
        // by an earlier call is released; the aim is set to +Z before every step.
        void Push(bool down)
        {
            input.aimDirection = Vector3.forward;
            input.skill1.PushState(down && skill == 1);
            input.skill2.PushState(down && skill == 2);
            input.skill3.PushState(down && skill == 3);
            input.skill4.PushState(down && skill == 4);
        }
        // Records the type of each new state object; a null state is recorded as null.
        void Watch() { if (esm.state != last) { last = esm.state; entered.Add(last?.GetType()); } }
        // Watch runs before Push, so a state entered on the previous step is caught before new
        // input is applied.
        Steps(seconds, () => { Watch(); Push(true); });
        // After release it steps `after` plus one more step, then watches once more, so a state
        // entered on the final step is still recorded.
        Push(false);
        Steps(after + Time.fixedDeltaTime, Watch);
        Watch();
        return entered;
    }

    static List<Type> Tap(CharacterBody body, int skill, string machine, float after = 0f) => Hold(body, skill, machine, Time.fixedDeltaTime, after);

    [Fact]
    public void FlightClimbsDescendsSprintsNearTheAimAndFiresAKeyPressSkillOncePerPress()
    {
        var body = Game.Start("CommandoDrone");
        var input = body.inputBank;
        var motor = body.GetComponent<RigidbodyMotor>();
        // Holds jump and sprint as given for the time asked and returns the vertical part of the
        // motor's move vector.
        float Vertical(bool jump, bool sprint, float seconds)
        {
            Steps(seconds, () => { input.jump.PushState(jump); input.rawSprintInput.PushState(sprint); });
            return motor.moveVector.y;
        }
        // Jump alone climbs at move speed, sprint alone descends at it, and both together cancel
        // to 0; half a second of climbing must lift the body above 3 m.
        Assert.Equal(body.moveSpeed, Vertical(true, false, 0.5f), 2);
        Assert.True(body.transform.position.y > 3f);
        Assert.Equal(-body.moveSpeed, Vertical(false, true, 0.25f), 2);
        Assert.Equal(0f, Vertical(true, true, 0.25f), 2);

        // Sprinting while moving within 60 degrees of the aim (+Z), with the speed it brings.
        var walk = body.moveSpeed;
        // 0 and 55 degrees off the aim sprint and 65 does not, bracketing the 60-degree limit;
        // sprinting multiplies move speed by CharacterBody.SprintingSpeedMultiplier.
        foreach (var (degrees, sprints) in new[] { (0f, true), (55f, true), (65f, false) })
        {
            input.moveVector = Quaternion.AngleAxis(degrees, Vector3.up) * Vector3.forward;
            Steps(0.1f);
            Assert.Equal(sprints, body.isSprinting);
            Assert.Equal(sprints ? walk * CharacterBody.SprintingSpeedMultiplier : walk, body.moveSpeed, 3);
        }
        input.moveVector = Vector3.zero;

        // Rocket Run is a key-press skill with two charges: a held key dashes once.
        Game.Press(body, 3, 1f);
        Assert.Equal(1, body.skillLocator.utility.stock);
    }

    [Fact]
    public void StunShotHitsFor150PercentAndShocksForTwoSeconds()
    {
        var body = Game.Start("CommandoDrone");
        var enemy = Game.Sturdy(Game.Enemy(0f, 15f));
        var shock = enemy.GetComponent<SetStateOnHurt>();
        Game.Press(body, 1, 0.3f);
        // Exactly one hit from this body lands on the enemy, for 1.5 x the body's damage.
        var hit = Assert.Single(Game.Hits, h => h.attackerBody == body && h.victimBody == enemy);
        Assert.Equal(1.5f * body.damage, hit.damageInfo.damage, 3);
        // The shock is recorded as 2 s rather than SetStateOnHurt.ShockDuration, which other
        // attackers get.
        Assert.Equal(2f, shock.lastShockDuration, 3);
        Assert.IsType<ShockState>(Game.Machine(enemy, "Body").state);
        // Steps to 0.1 s before shockedUntil, where the enemy is still shocked, then 0.2 s on,
        // where the shock is over and its Body machine is back in FlyState.
        Steps(shock.shockedUntil - 0.1f - Time.fixedTime);
        Assert.True(shock.isShocked);
        Steps(0.2f);
        Assert.False(shock.isShocked);
        Assert.IsType<FlyState>(Game.Machine(enemy, "Body").state);
    }

    [Fact]
    public void BlowtorchDeals1200PercentOverTheFlamethrowersDurationAndIgnites()
    {
        var body = Game.Start("CommandoDrone");
        var enemy = Game.Sturdy(Game.Enemy(0f, 8f));
        var weapon = Game.Machine(body, "Weapon");
        // Adds one fixed step for every step the Weapon machine spends in Blowtorch.
        var lasted = 0f;
        Tap(body, 2, "Weapon");
        Steps(10f, () => { if (weapon.state is Blowtorch) lasted += Time.fixedDeltaTime; });
        // A fresh Flamethrower state from the catalog gives the game's baseFlamethrowerDuration,
        // which Blowtorch must match within 50 ms.
        var stock = (Flamethrower)EntityStateCatalog.InstantiateState(typeof(Flamethrower));
        Assert.InRange(lasted, stock.baseFlamethrowerDuration - 0.05f, stock.baseFlamethrowerDuration + 0.05f);

        // Blowtorch hits are picked out by their Secondary damage source; all land on the enemy
        // and together total 12 x damage, i.e. 1200%.
        var torch = Game.Hits.Where(h => h.attackerBody == body && h.damageInfo.damageType.damageSource == DamageSource.Secondary).ToArray();
        Assert.All(torch, h => Assert.Same(enemy, h.victimBody));
        Assert.Equal(12f * body.damage, torch.Sum(h => h.damageInfo.damage), 2);
        // A separate Burn dot hit on the enemy shows the ignite.
        Assert.Contains(Game.Hits, h => h.attackerBody == body && h.damageInfo.dotIndex == DotController.DotIndex.Burn && h.victimBody == enemy);
    }

    [Fact]
    public void RocketRunDashesAndFiresThreeMissilesPlusOnePerDroneWithTwoCharges()
    {
        var body = Game.Start("CommandoDrone");
        // Only minions flagged IsDrone count; the default crew must be two, so 3 + 2 = 5 missiles
        // are expected later.
        var drones = body.GetMinionBodies().Count(b => b.IsDrone);
        Assert.Equal(2, drones);
        var enemy = Game.Sturdy(Game.Enemy(0f, 30f));
        // At 5 x move speed for 0.4 s the dash should cover dashSpeed x 0.4 m, checked below
        // between 0.38 and 0.42 of dashSpeed.
        var dashSpeed = body.moveSpeed * 5f;

        // No move input: along the aim (+Z), at 5x move speed for 0.4 s.
        var start = body.transform.position;
        // The first state the Body machine enters must be RocketRun, moving along +Z at dash
        // speed.
        Assert.Equal(typeof(RocketRun), Tap(body, 3, "Body", 0.1f)[0]);
        Assert.Equal(dashSpeed, body.GetComponent<RigidbodyMotor>().moveVector.z, 3);
        Steps(0.3f);
        // By now the 0.4 s dash has ended and the machine is back in DroneMainState.
        Assert.IsType<DroneMainState>(Game.Machine(body, "Body").state);
        Assert.InRange(body.transform.position.z - start.z, dashSpeed * 0.38f, dashSpeed * 0.42f);
        Assert.InRange(body.transform.position.x - start.x, -0.1f, 0.1f);
        Steps(3f);
        // Within 3 s every missile has landed: three of its own plus one per drone, each for 3 x
        // damage, all on this enemy.
        var missiles = Game.Hits.Where(h => h.attackerBody == body).ToArray();
        Assert.Equal(3 + drones, missiles.Length);
        Assert.All(missiles, h => Assert.Equal(3f * body.damage, h.damageInfo.damage, 3));
        Assert.All(missiles, h => Assert.Same(enemy, h.victimBody));

        // The second charge dashes along the move input (+X); then none is left.
        start = body.transform.position;
        // With move input +X the second dash follows it instead of the aim; the upper bound of 0.5
        // allows for the longer 0.5 s tail of this tap.
        body.inputBank.moveVector = Vector3.right;
        Tap(body, 3, "Body", 0.5f);
        Assert.InRange(body.transform.position.x - start.x, dashSpeed * 0.38f, dashSpeed * 0.5f);
        // Both charges are spent, so a third tap enters no RocketRun.
        Assert.Equal(0, body.skillLocator.utility.stock);
        Assert.DoesNotContain(typeof(RocketRun), Tap(body, 3, "Body", 0.5f));
    }

    [Fact]
    public void UpgradeBuffsSelfAndDronesWithSpeedAttackSpeedHalvedCooldownsAndTheAuraUntilItExpires()
    {
        var body = Game.Start("CommandoDrone");
        // The owner first, then his drones, so before[i] and all[i] line up.
        var all = body.GetMinionBodies().Where(b => b.IsDrone).Prepend(body).ToArray();
        var before = all.Select(b => (b.moveSpeed, b.attackSpeed)).ToArray();
        var buff = BuffCatalog.allBuffDefs.Single(b => b.name == "bdCommandoDroneEmpower");
        // Rocket Run is used first, so one charge is already recharging when the upgrade halves
        // cooldowns.
        Tap(body, 3, "Body", 0.5f);
        Tap(body, 4, "Special");
        var upgraded = Time.fixedTime;
        for (var i = 0; i < all.Length; i++)
        {
            Assert.True(all[i].HasBuff(buff));
            // Move and attack speed each rise by 20%, every skill's cooldownScale is 0.5, and
            // exactly one TemporaryVisualEffect, the aura, sits under each body.
            Assert.Equal(before[i].moveSpeed * 1.2f, all[i].moveSpeed, 3);
            Assert.Equal(before[i].attackSpeed * 1.2f, all[i].attackSpeed, 3);
            Assert.All(all[i].skillLocator.allSkills, s => Assert.Equal(0.5f, s.cooldownScale));
            Assert.Single(all[i].GetComponentsInChildren<TemporaryVisualEffect>());
        }
        // Rocket Run's spent charge comes back in half of its 10 s.
        var utility = body.skillLocator.utility;
        // The 0.6 s allows for the time the first tap already took: shortly before 5 s from use
        // the charge is still missing, and 0.2 s later it is back.
        Steps(5f - 0.6f);
        Assert.Equal(1, utility.stock);
        Steps(0.2f);
        Assert.Equal(2, utility.stock);
        // Expiry restores every stat and takes the aura away.
        Steps(upgraded + 8f - 0.1f - Time.fixedTime);
        Assert.True(body.HasBuff(buff));
        Steps(0.2f);
        for (var i = 0; i < all.Length; i++)
        {
            // No body keeps any buff, and stats, cooldown scales and aura all return to their
            // earlier values.
            Assert.DoesNotContain(BuffCatalog.allBuffDefs, all[i].HasBuff);
            Assert.Equal(before[i].moveSpeed, all[i].moveSpeed, 3);
            Assert.Equal(before[i].attackSpeed, all[i].attackSpeed, 3);
            Assert.All(all[i].skillLocator.allSkills, s => Assert.Equal(1f, s.cooldownScale));
            Assert.Empty(all[i].GetComponentsInChildren<TemporaryVisualEffect>());
        }
    }

    [Fact]
    public void AiBodiesUseAPacedSkillAgainNoSoonerThanHalfACooldownAfterItsLastUsePlayersNeverWait()
    {
        var player = Game.Start("CommandoDrone");
        // An AI-controlled copy of the same survivor is spawned as a monster at (20,1,0); one step
        // lets it start.
        var ai = Game.Sturdy(Run.SpawnMonster(Host.Survivor("CommandoDrone").bodyPrefab, new Vector3(20f, 1f, 0f)));
        World.Step();

        // A player body uses both charges back to back with no wait.
        Assert.Contains(typeof(RocketRun), Tap(player, 3, "Body", 0.5f));
        Assert.Contains(typeof(RocketRun), Tap(player, 3, "Body", 0.5f));

        // An AI body's second charge waits 5 s, half of Rocket Run's 10 s.
        var used = Time.fixedTime;
        Assert.Contains(typeof(RocketRun), Tap(ai, 3, "Body", 0.5f));
        Steps(used + 5f - 0.1f - Time.fixedTime);
        // At 4.9 s after the AI's first use a tap enters no RocketRun even though a charge is
        // still in stock; 0.1 s later it does.
        Assert.DoesNotContain(typeof(RocketRun), Tap(ai, 3, "Body"));
        Assert.Equal(1, ai.skillLocator.utility.stock);
        Steps(0.1f);
        Assert.Contains(typeof(RocketRun), Tap(ai, 3, "Body"));
    }

    [Fact]
    public void InterruptPrioritiesLetTheBlowtorchCutTheStunShotButNotTheReverse()
    {
        var body = Game.Start("CommandoDrone");
        var weapon = Game.Machine(body, "Weapon");
        Game.Press(body, 1, 0.1f);
        // 0.1 s into the primary, the Weapon machine is in FireStunShot.
        Assert.IsType<FireStunShot>(weapon.state);
        // The stun shot's lockout (priority Skill) gives way to Blowtorch (Skill) at once ...
        Game.Press(body, 2, 0.04f);
        // A 0.04 s press of the secondary has already replaced it with Blowtorch.
        Assert.IsType<Blowtorch>(weapon.state);
        // ... but the primary (Any) cannot cut into the Blowtorch, held as long as one likes.
        Assert.Empty(Hold(body, 1, "Weapon", 1f));
        Assert.IsType<Blowtorch>(weapon.state);
        // The dash (minimum priority Death) holds off a shock on the Body machine.
        Game.Press(body, 3, 0.04f);
        // A shock applied during the dash still leaves RocketRun on the Body machine after a step.
        body.GetComponent<SetStateOnHurt>().SetShock(1f);
        World.Step();
        Assert.IsType<RocketRun>(Game.Machine(body, "Body").state);
    }

    [Fact]
    public void ShocksAreShortenedOnlyForHardHatsHits()
    {
        var body = Game.Start("CommandoDrone");
        var victim = Game.Sturdy(Game.Enemy(0f, 15f));
        var other = Game.Sturdy(Game.Enemy(5f, 15f));
        var shock = victim.GetComponent<SetStateOnHurt>();
        // Deals 1 damage with DamageType.Shock5s from the given attacker, or with no attacker when
        // null is passed.
        void Zap(CharacterBody attacker) => victim.healthComponent.TakeDamage(new DamageInfo
        {
            attacker = attacker ? attacker.gameObject : null, damage = 1f, position = victim.corePosition, damageType = DamageType.Shock5s,
        });
        // Only this body's hit shortens the shock to 2 s; a hit from another enemy, or with no
        // attacker, gets SetStateOnHurt.ShockDuration.
        Zap(body);
        Assert.Equal(2f, shock.lastShockDuration, 3);
        Zap(other);
        Assert.Equal(SetStateOnHurt.ShockDuration, shock.lastShockDuration, 3);
        Zap(null);
        Assert.Equal(SetStateOnHurt.ShockDuration, shock.lastShockDuration, 3);
        // The flag never outlives the hit: a shock set by hand afterwards keeps its length.
        Zap(body);
        // A SetShock call right after this body's hit keeps the 5 s asked for, so the shortening
        // applies only while that hit is processed.
        shock.SetShock(5f);
        Assert.Equal(5f, shock.lastShockDuration, 3);
    }
}
