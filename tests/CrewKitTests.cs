using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CommandoDrone.States;
using EntityStates;
using Example;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using Xunit;

namespace CommandoDrone.Tests;

/// <summary>Jobs 24-26: Cook Hector, Scallywag Sam and Scallywag Will in a run on Capt. ARGH-HAT.</summary>
[Collection("game")]
public class CrewKitTests
{
    static CharacterBody Start() => Game.Start("CaptainArghHat", "Cook Hector", "The Scallywag Twins");

    static float Const(Type type, string name) => Convert.ToSingle(type.GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetRawConstantValue());

    static DamageReport[] HitsBy(CharacterBody attacker) => Game.Hits.Where(h => h.attackerBody == attacker).ToArray();

    // What a dish changes (move speed without the sprint).
    record Stats(float Damage, float Speed, float AttackSpeed, float Crit, float CritMultiplier, float Cooldown, float Health);
    static Stats Of(CharacterBody b) => new(b.damage, b.moveSpeed / (b.isSprinting ? CharacterBody.SprintingSpeedMultiplier : 1f), b.attackSpeed,
        b.crit, b.critMultiplier, b.skillLocator.primary.cooldownScale, b.healthComponent.health);

    // The dish the ally got, checked against its change in stats since `was`.
    static string Served(CharacterBody ally, Stats was)
    {
        var now = Of(ally);
        var eaten = CookBuffs.Dishes.Where(d => d.buff ? ally.HasBuff(d.buff) : now.Health - was.Health >= 0.6f * ally.healthComponent.fullHealth).ToArray();
        var dish = Assert.Single(eaten).name;
        switch (dish)
        {
            case "Pork": Assert.Equal(was.Damage * 1.5f, now.Damage, 3); break;
            case "Hardtack": Assert.Equal(was.Speed * 1.35f, now.Speed, 3); break;
            case "RumBottle": Assert.Equal(was.AttackSpeed * 2f, now.AttackSpeed, 3); break;
            case "BeerMug": Assert.Equal((was.Crit + 50f, was.CritMultiplier + 0.5f), (now.Crit, now.CritMultiplier)); break;
            case "Porridge": Assert.Equal(was.Cooldown * 0.5f, now.Cooldown, 3); break;
        }
        return dish;
    }

    // Times (Time.fixedTime) at which the cook's machine entered a new CookUp.
    static List<float> Serves(CharacterBody cook, float seconds, Action each = null)
    {
        var machine = EntityStateMachine.FindByCustomName(cook.gameObject, "Cook");
        var last = machine.state;
        var times = new List<float>();
        Game.Steps(seconds, () =>
        {
            if (machine.state != last && machine.state is CookUp) times.Add(Time.fixedTime);
            last = machine.state;
            each?.Invoke();
        });
        return times;
    }

    [Fact]
    public void Job24_CookLobsWeakeningRumCasksAndServesEachAllyADishEvery18Seconds()
    {
        var owner = Start();
        var cook = Game.Crew(owner, "Cook Hector");
        var allies = owner.GetMinionBodies().Where(b => b != cook).Append(owner).ToArray();
        var near = Game.Sturdy(Game.Enemy(0f, 25f));
        var beside = Game.Sturdy(Game.Enemy(-6.5f, 25f));
        Game.Sturdy(Game.Enemy(0f, 32.5f));
        DamageReport[] burst = null;
        var serves = Serves(cook, 18.5f, () => burst ??= HitsBy(cook) is { Length: > 0 } hits ? hits : null);

        // The first cask bursts on the near one and, in 7 m, the one 6.5 m beside it, not the one 7.5 m behind, for 150%, and weakens.
        Assert.Equal(new[] { beside, near }, burst.Select(h => h.victimBody).OrderBy(b => b.transform.position.x));
        Assert.All(burst, h => Assert.Equal(1.5f, Game.Share(h), 3));
        Assert.True(near.HasBuff(RoR2Content.Buffs.Weak) && beside.HasBuff(RoR2Content.Buffs.Weak));

        // The next serve (the first was on the first step) came when the 18 s cooldown was over...
        Assert.Equal(18f, Assert.Single(serves), 1);
        // ...and gave each ally a different dish, showing in its stats (or health).
        foreach (var ally in allies) ally.healthComponent.health = 0.3f * ally.healthComponent.fullHealth;
        var before = allies.ToDictionary(a => a, Of);
        Game.Steps(2.1f);
        Assert.Equal(allies.Length, allies.Select(a => Served(a, before[a])).Distinct().Count());
    }

    [Fact]
    public void DishTooltipsAreSetForTheLoadedLanguageAndAnyLanguageSwitchedTo()
    {
        var titles = new[] { "Salted Pork", "Hardtack", "Bottle o' Rum", "Mug of Beer", "Red Pepper", "Porridge" };
        // Set in that language itself, not read through English.
        string[] Titles(Language language) => CookBuffs.Dishes.Where(d => d.buff && language.TokenIsRegistered("LG_TOKEN_NAME_" + d.buff.name))
            .Select(d => language.GetLocalizedStringByToken("LG_TOKEN_NAME_" + d.buff.name)).ToArray();
        Assert.Equal(titles, Titles(Language.english));
        var other = Language.GetOrCreateLanguage("crew-kit-test");
        try { Language.SetCurrentLanguage(other); Assert.Equal(titles, Titles(other)); }
        finally { Language.SetCurrentLanguage(Language.english); }
    }

    [Fact]
    public void DishesWrapPastSevenAllies()
    {
        var owner = Start();
        var cook = Game.Crew(owner, "Cook Hector");
        // Six more allies beside the captain make nine with him and the twins.
        for (var i = 0; i < 6; i++) Game.Enemy(-6f + 2f * i, -3f).teamComponent.teamIndex = TeamIndex.Player;
        var allies = TeamComponent.GetTeamMembers(TeamIndex.Player).Select(t => t.body).Where(b => b != cook).ToArray();
        Assert.Equal(9, allies.Length);

        // The first serve's dishes last 10 s, so are gone before the next serve, 18 s on.
        var fed = allies.ToDictionary(a => a, a => 0f);
        Game.Steps(17.5f, () => { foreach (var a in allies.Where(a => CookBuffs.Dishes.Any(d => d.buff && a.HasBuff(d.buff)))) fed[a] += Time.fixedDeltaTime; });
        Assert.Equal(new[] { 10f }, fed.Values.Where(t => t > 0f).Select(t => MathF.Round(t, 1)).Distinct());
        foreach (var ally in allies) ally.healthComponent.health = 0.3f * ally.healthComponent.fullHealth;
        var before = allies.ToDictionary(a => a, Of);
        Game.Steps(2.6f);

        // Every dish served, two of them twice.
        var dishes = allies.Select(a => Served(a, before[a])).ToArray();
        Assert.Equal(CookBuffs.Dishes.Select(d => d.name).OrderBy(n => n), dishes.Distinct().OrderBy(n => n));
        Assert.Equal(new[] { 1, 1, 1, 1, 1, 2, 2 }, dishes.GroupBy(d => d).Select(g => g.Count()).OrderBy(c => c));
    }

    [Fact]
    public void PepperIgnitesOnHitButNotOnDamageOverTime()
    {
        var owner = Start();
        var enemy = Game.Sturdy(Game.Enemy(0f, 10f));
        var pepper = CookBuffs.Dishes.First(d => d.name == "Pepper").buff;
        owner.AddTimedBuff(pepper, 10f);
        IEnumerable<DotController.DotStack> Burns() => enemy.GetComponent<DotController>().dotStackList.Where(s => s.attackerObject == owner.gameObject);

        // The captain's Flintlock ignites...
        Game.Press(owner, 1, 0.02f);
        var shot = Assert.Single(HitsBy(owner));
        Assert.Equal(DotController.DotIndex.Burn, Assert.Single(Burns()).dotIndex);
        // ...and the burn ticks, carrying a DoT index, light no more stacks, proc coefficient or not.
        Game.Steps(1f);
        Assert.Contains(HitsBy(owner), h => h.damageInfo.dotIndex == DotController.DotIndex.Burn);
        enemy.healthComponent.TakeDamage(new DamageInfo { attacker = owner.gameObject, damage = 1f, position = enemy.corePosition, procCoefficient = 1f, dotIndex = DotController.DotIndex.Burn });
        Assert.Single(Burns());
        // It burns out after 4 s x the shot's proc coefficient.
        Game.Steps(4f * shot.damageInfo.procCoefficient - 1f);
        Assert.Empty(Burns());
    }

    // A state nothing can cut into.
    sealed class Busy : EntityState { public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death; }

    [Fact]
    public void AutoServeWaits10SecondsAfterARealServeOnlyAndNeedsAlliesNear()
    {
        var owner = Start();
        var cook = Game.Crew(owner, "Cook Hector");
        var skill = cook.skillLocator.secondary;
        var machine = EntityStateMachine.FindByCustomName(cook.gameObject, "Cook");
        var first = Time.fixedTime;

        // Ready again at once, it still waits 10 s after the serve at the start.
        skill.Reset();
        Assert.Equal(first + 10f, Assert.Single(Serves(cook, 10.5f)), 1);

        // Tried while the machine can't take it: no serve, and no new wait once it can.
        skill.Reset();
        machine.SetState(new Busy());
        Assert.Empty(Serves(cook, 11f));
        machine.SetNextStateToMain();
        Assert.Single(Serves(cook, 0.1f));

        // Alone (no ally within 50 m), he keeps it.
        cook.master.GetComponent<BaseAI>().enabled = false;
        skill.Reset();
        Assert.Empty(Serves(cook, 11f, () => cook.transform.position = new Vector3(0f, 3f, 55f)));
        Assert.Single(Serves(cook, 0.1f, () => cook.transform.position = new Vector3(0f, 3f, 45f)));
    }

    [Fact]
    public void Job25_SamFiresEightPelletsOf100PercentAndIsKickedBack()
    {
        var sam = Game.Crew(Start(), "Scallywag Sam");
        Game.Sturdy(Game.Enemy(0f, 20f));
        var machine = EntityStateMachine.FindByCustomName(sam.gameObject, "Weapon");
        var shots = new List<(DamageReport[] pellets, Vector3 kick, Vector3 aim)>();
        var last = machine.state;
        Game.Steps(4f, () =>
        {
            if (machine.state != last && machine.state is FireBlunderbuss)
                shots.Add((HitsBy(sam).Where(h => h.damageInfo.dotIndex == DotController.DotIndex.None).ToArray(), sam.GetComponent<Rigidbody>().velocity, sam.inputBank.aimDirection));
            last = machine.state;
            Game.Hits.Clear();
        });

        // Up close every pellet lands, for 100%.
        var close = shots.MaxBy(s => s.pellets.Length).pellets;
        Assert.Equal(8, close.Length);
        Assert.All(close, h => Assert.Equal(1f, Game.Share(h), 3));
        // Each shot throws him back against his aim.
        Assert.All(shots, s => Assert.InRange(Vector3.Angle(s.kick, -s.aim), 0f, 5f));
        Assert.All(shots, s => Assert.True(s.kick.magnitude > 0.8f * Const(typeof(FireBlunderbuss), "RecoilSpeed")));
    }

    [Fact]
    public void BlunderbussPelletsFallOffAndReachNoFurtherThan40Metres()
    {
        var sam = Game.Crew(Start(), "Scallywag Sam");
        sam.master.GetComponent<BaseAI>().enabled = false;
        // A target wide enough to catch the whole spread.
        var wall = Game.Sturdy(Game.Enemy(0f, 0f));
        wall.transform.localScale = Vector3.one * 20f;
        DamageReport[] Pellets(float distance)
        {
            Game.Steps(2f);
            // Its near face that far ahead.
            wall.transform.position = sam.corePosition;
            wall.transform.position += Vector3.forward * (sam.corePosition.z + distance - wall.GetComponent<Collider>().bounds.min.z);
            Game.Hits.Clear();
            sam.skillLocator.primary.Reset();
            Game.Press(sam, 1, 0.02f);
            return HitsBy(sam);
        }
        var at37 = Pellets(37f);
        Assert.Equal(8, at37.Length);
        Assert.All(at37, h => Assert.InRange(Game.Share(h), 0.01f, 0.5f));
        Assert.Empty(Pellets(42f));
    }

    [Fact]
    public void Job26_WillLungesAndCutsFor300Percent()
    {
        var will = Game.Crew(Start(), "Scallywag Will");
        var enemy = Game.Sturdy(Game.Enemy(0f, 20f));
        DamageReport cut = null;
        Vector3 lunge = default, aim = default;
        Game.Steps(3f, () =>
        {
            if (cut != null) return;
            cut = HitsBy(will).FirstOrDefault(h => h.victimBody == enemy);
            (lunge, aim) = (will.GetComponent<Rigidbody>().velocity, will.inputBank.aimDirection);
        });

        Assert.Equal(3f, Game.Share(cut), 3);
        // As the blade lands he lunges along his aim.
        Assert.InRange(Vector3.Angle(lunge, aim), 0f, 5f);
        Assert.Equal(Const(typeof(SwingCutlass), "LungeSpeed"), lunge.magnitude, 0);
    }
}
