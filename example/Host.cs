// The loader's part, as the game and BepInEx do it on the stand-in host: loads the plug-in with its
// neighbours and runs the game's load, then describes what the plug-in registered.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using CommandoDrone;
using RoR2;
using UnityEngine;

namespace Example;

/// <summary>
/// Load runs first; Describe, Survivor, Pick and Play then read what the plug-ins registered
/// through the game's catalogs, and they write only to the TextWriter they are given.
/// </summary>
public static class Host
{
    /// <summary>Loads the plug-in from the game folder <paramref name="root"/> (its config lives in
    /// root/BepInEx/config), with RiskOfOptions and Survariants where asked, then the game's load.</summary>
    public static void Load(string root, bool riskOfOptions = true, bool survariants = true)
    {
        // List order does not decide load order, because the chainloader loads each plug-in's
        // listed dependencies before the plug-in itself. Passing false leaves that plug-in out,
        // since Type.EmptyTypes adds nothing to the sequence.
        var plugins = new[] { typeof(CommandoDronePlugin) }
            .Concat(riskOfOptions ? new[] { typeof(RiskOfOptions.RiskOfOptionsPlugin) } : Type.EmptyTypes)
            .Concat(survariants ? new[] { typeof(Survariants.SurvariantsPlugin) } : Type.EmptyTypes);
        // Start clears the chainloader's earlier lists and points the config folder at root, so
        // Load can be called again for a fresh folder.
        Chainloader.Start(root, plugins.ToArray());
        RoR2Application.LoadGame();
    }

    /// <summary>
    /// Strips rich-text tags from the translated string. Every '&lt;'…'&gt;' run with at least one
    /// character inside is removed, so "&lt;style=cIsDamage&gt;200%&lt;/style&gt; damage" becomes
    /// "200% damage", while a bare "&lt;&gt;" stays.
    /// </summary>
    public static string Text(string token) => Regex.Replace(Language.GetString(token), "<[^>]+>", "");

    /// <summary>Prints each survivor with its passive, skills and crew rows, then the options and variants.</summary>
    public static void Describe(TextWriter output)
    {
        foreach (var survivor in SurvivorCatalog.allSurvivorDefs)
        {
            var body = survivor.bodyPrefab.GetComponent<CharacterBody>();
            // Survivors flagged hidden are still listed, with "(hidden)" appended.
            output.WriteLine($"{survivor.name}: {Text(survivor.displayNameToken)}, {Text(body.subtitleNameToken)}{(survivor.hidden ? " (hidden)" : "")}");
            var skills = survivor.bodyPrefab.GetComponent<SkillLocator>();
            output.WriteLine($"  Passive {Text(skills.passiveSkill.skillNameToken)}: {Text(skills.passiveSkill.skillDescriptionToken)}");
            foreach (var (slot, skill) in new[] { ("Primary", skills.primary), ("Secondary", skills.secondary), ("Utility", skills.utility), ("Special", skills.special) })
            {
                // Only each slot's default skill is shown here; the crew rows below list every
                // variant instead.
                output.WriteLine($"  {slot} {Text(skill.skillFamily.defaultSkillDef.skillNameToken)}: {Text(skill.skillFamily.defaultSkillDef.skillDescriptionToken)}");
            }
            foreach (var row in new[] { "Drone1", "Drone2" })
            {
                // FindSkill looks the row up by its slot name. If it gives null for a survivor,
                // Describe stops with a NullReferenceException.
                var picks = skills.FindSkill(row).skillFamily.variants.Select(v => Text(v.skillDef.skillNameToken));
                output.WriteLine($"  {row}: {string.Join(", ", picks)}");
            }
        }
        foreach (var option in RiskOfOptions.ModSettingsManager.options)
        {
            // Every option is written as a checkbox, whatever its kind; only the restart note
            // comes from its config entry.
            output.WriteLine($"Option {option.Category} / {option.Name}: checkbox{(option.GetConfig().restartRequired ? ", restart required" : "")}");
        }
        foreach (var variant in Survariants.SurvivorVariantCatalog.SurvivorVariantDefs)
        {
            // The variant's description is plain text rather than a token, so the tag pattern is
            // applied to it directly instead of going through Text.
            output.WriteLine($"Variant {variant.DisplayName} of {Text(variant.TargetSurvivor.displayNameToken)}: {Regex.Replace(variant.Description, "<[^>]+>", "")}");
        }
    }

    /// <summary>
    /// Matches either the internal name or the translated display name. First throws
    /// InvalidOperationException when neither matches.
    /// </summary>
    public static SurvivorDef Survivor(string name) => SurvivorCatalog.allSurvivorDefs.First(s => s.name == name || Text(s.displayNameToken) == name);

    /// <summary>The crew pick of that display name among the survivor's Drone1 row.</summary>
    public static RoR2.Skills.SkillDef Pick(SurvivorDef survivor, string name) =>
        survivor.bodyPrefab.GetComponent<SkillLocator>().FindSkill("Drone1").skillFamily.variants.First(v => Text(v.skillDef.skillNameToken) == name).skillDef;

    /// <summary>
    /// Unity's null check makes a missing or destroyed body print as "world", for example a hit
    /// with no attacker body. The suffix is the low 12 bits of the instance id in hex: an id of
    /// -12345 gives "fc7", so two bodies can share a suffix.
    /// </summary>
    static string Name(CharacterBody body) => body ? $"{Text(body.baseNameToken)}#{body.GetInstanceID() & 0xfff:x3}" : "world";

    /// <summary>Starts a run on the survivor with those crew picks, stands two enemies 15 m ahead, presses
    /// each skill for a second, waits 3 s more, and prints what happened.</summary>
    public static void Play(TextWriter output, string survivorName, params string[] pickNames)
    {
        var survivor = Survivor(survivorName);
        // Holds the last buff count seen for each body and buff, so Watch prints a buff only when
        // its count rises and stays quiet when it falls.
        var buffs = new Dictionary<(CharacterBody, BuffDef), int>();
        // Holds the last state type seen for each state machine, so a state is printed only when
        // it changes.
        var states = new Dictionary<EntityStateMachine, Type>();
        Action<CharacterBody> spawned = body => output.WriteLine($"spawned {Name(body)}");
        Action<DamageReport> hit = report => output.WriteLine($"hit {Name(report.attackerBody)} -> {Name(report.victimBody)} {report.damageDealt:0.#}");
        // Both handlers are removed in the finally block, so a later Play call does not print this
        // run's events a second time.
        CharacterBody.onBodyStartGlobal += spawned;
        GlobalEventManager.onServerDamageDealt += hit;
        try
        {
            // ToArray runs every Pick before Run.Begin is called, so an unknown pick name throws
            // before the run starts.
            var master = Run.Begin(survivor, pickNames.Select(name => Pick(survivor, name)).ToArray());
            var enemy = (GameObject)GameAssets.Load(RoR2BepInExPack.GameAssetPathsBetter.RoR2_Base_Drones.Drone1Body_prefab);
            // Places two copies of the same enemy body 4 m apart on x and 15 m ahead on z.
            var targets = new[] { Run.SpawnMonster(enemy, new Vector3(-2f, 1f, 15f)), Run.SpawnMonster(enemy, new Vector3(2f, 1f, 15f)) };
            void Watch()
            {
                foreach (var body in CharacterBody.instancesList.ToArray())
                {
                    foreach (var buff in BuffCatalog.allBuffDefs)
                    {
                        var count = body.GetBuffCount(buff);
                        buffs.TryGetValue((body, buff), out var had);
                        if (count > had) output.WriteLine($"buff {Name(body)} {buff.name} x{count}");
                        buffs[(body, buff)] = count;
                    }
                    foreach (var machine in body.GetComponents<EntityStateMachine>())
                    {
                        // A machine with no state records null, so the next state it enters is
                        // printed even if it has the same type as before.
                        var type = machine.state?.GetType();
                        if (type != null && (!states.TryGetValue(machine, out var was) || was != type)) output.WriteLine($"state {Name(body)} {machine.customName} {type.Name}");
                        states[machine] = type;
                    }
                }
            }
            // Phases 0 to 3 each hold one skill button for 50 steps. Phase 4 releases every button
            // for 150 steps; these are the summary's one second and three seconds.
            for (var skill = 0; skill < 5; skill++)
            {
                for (var step = 0; step < (skill < 4 ? 50 : 150); step++)
                {
                    // With no body (not spawned yet, or dead), the input is skipped but the world
                    // still steps.
                    var input = master.GetBody()?.inputBank;
                    if (input)
                    {
                        // Aims at the first enemy still standing, as a player would.
                        var target = targets.FirstOrDefault(t => t && t.healthComponent.alive);
                        // Aims from the aim origin to the target's core; when no target is alive,
                        // it aims straight forward.
                        input.aimDirection = target ? target.corePosition - input.aimOrigin : Vector3.forward;
                        // Only the current phase's button is pushed, so the previous phase's
                        // button is released as soon as the next phase begins.
                        input.skill1.PushState(skill == 0);
                        input.skill2.PushState(skill == 1);
                        input.skill3.PushState(skill == 2);
                        input.skill4.PushState(skill == 3);
                    }
                    // Watch runs after each step, so it sees the buffs and states that step
                    // produced.
                    World.Step();
                    Watch();
                }
            }
            // Writes one closing line per listed body: health over full health to one decimal,
            // then each held buff with its stack count.
            foreach (var body in CharacterBody.instancesList)
            {
                var held = BuffCatalog.allBuffDefs.Where(body.HasBuff).Select(b => $"{b.name} x{body.GetBuffCount(b)}");
                output.WriteLine($"{Name(body)}: {body.healthComponent.health:0.#}/{body.healthComponent.fullHealth:0.#} {string.Join(", ", held)}");
            }
        }
        finally
        {
            CharacterBody.onBodyStartGlobal -= spawned;
            GlobalEventManager.onServerDamageDealt -= hit;
        }
    }
}
