// Stand-in for R2API's modules (not the real library): prefab cloning, language tokens, content lists, stat and visual hooks.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Logging;
using EntityStates;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace R2API;

/// Stand-in only: R2API's modules, which the chainloader always lists as installed plug-ins.
public static class R2APIModules
{
    public static readonly Type[] PluginTypes =
    {
        typeof(R2APIPlugin), typeof(PrefabPlugin), typeof(LanguagePlugin), typeof(ContentManagementPlugin),
        typeof(RecalculateStatsPlugin), typeof(TempVisualEffectPlugin),
    };
    internal static readonly ManualLogSource Log = new("R2API");
}

[BepInPlugin("com.bepis.r2api", "R2API", "1.0.0")] public sealed class R2APIPlugin : BaseUnityPlugin { }
[BepInPlugin("com.bepis.r2api.prefab", "R2API.Prefab", "1.0.0")] public sealed class PrefabPlugin : BaseUnityPlugin { }
[BepInPlugin("com.bepis.r2api.language", "R2API.Language", "1.0.0")] public sealed class LanguagePlugin : BaseUnityPlugin { }
[BepInPlugin("com.bepis.r2api.content_management", "R2API.ContentManagement", "1.0.0")] public sealed class ContentManagementPlugin : BaseUnityPlugin { }
[BepInPlugin("com.bepis.r2api.recalculatestats", "R2API.RecalculateStats", "1.0.0")] public sealed class RecalculateStatsPlugin : BaseUnityPlugin { }
[BepInPlugin("com.bepis.r2api.tempvisualeffect", "R2API.TempVisualEffect", "1.0.0")] public sealed class TempVisualEffectPlugin : BaseUnityPlugin { }

public static class PrefabAPI
{
    public static GameObject InstantiateClone(this GameObject g, string nameToSet) => InstantiateClone(g, nameToSet, true);

    /// A new, independent, dormant prefab copy of the hierarchy; the source is left untouched.
    public static GameObject InstantiateClone(this GameObject g, string nameToSet, bool networked)
    {
        if (!g) throw new ArgumentNullException(nameof(g));
        var clone = World.ClonePrefab(g, nameToSet);
        if (networked)
        {
            // Only adds a NetworkIdentity when the clone has none; unlike R2API, this stub gives
            // the clone no network asset id and registers nothing with the network.
            if (!clone.GetComponent<NetworkIdentity>()) clone.AddComponent<NetworkIdentity>();
        }
        return clone;
    }
}

public static class LanguageAPI
{
    /// Stand-in only: every token added, applied to whichever language is current.
    public static readonly Dictionary<string, string> strings = new();

    static LanguageAPI() => Language.onCurrentLanguageChanged += ApplyAll;

    public static void Add(string key, string value)
    {
        if (string.IsNullOrEmpty(key)) throw new ArgumentNullException(nameof(key));
        strings[key] = value;
        Language.currentLanguage?.SetStringByToken(key, value);
    }

    static void ApplyAll()
    {
        var language = Language.currentLanguage;
        if (language == null) return;
        foreach (var pair in strings) language.SetStringByToken(pair.Key, pair.Value);
    }
}

public static class ContentAddition
{
    public static readonly List<GameObject> bodyPrefabs = new();
    public static readonly List<GameObject> masterPrefabs = new();
    public static readonly List<GameObject> projectilePrefabs = new();
    public static readonly List<GameObject> effectPrefabs = new();
    public static readonly List<SkillDef> skillDefs = new();
    public static readonly List<SkillFamily> skillFamilies = new();
    public static readonly List<BuffDef> buffDefs = new();
    public static readonly List<SurvivorDef> survivorDefs = new();
    public static readonly List<Type> entityStateTypes = new();

    static ManualLogSource Log => R2APIModules.Log;

    /// <summary>
    /// Each asset goes into one flat list per kind, kept for the whole session; R2API instead files
    /// each asset under a content pack for the mod that added it.
    /// </summary>
    static bool Add<T>(List<T> list, T asset, string what, bool valid, string why)
    {
        if (asset == null) { Log.LogError($"Cannot add a null {what}"); return false; }
        if (!valid) { Log.LogError($"Cannot add {what} {Name(asset)}: {why}"); return false; }
        // Additions are accepted at any time here; R2API turns them away once the game's catalogs
        // have been built.
        if (list.Contains(asset)) { Log.LogWarning($"{what} {Name(asset)} was already added"); return false; }
        list.Add(asset);
        return true;
    }

    static string Name(object asset) => asset is UnityEngine.Object o ? o.name : asset.ToString();

    public static bool AddBody(GameObject bodyPrefab) =>
        Add(bodyPrefabs, bodyPrefab, "body", bodyPrefab && bodyPrefab.GetComponent<CharacterBody>(), "it has no CharacterBody");

    public static bool AddMaster(GameObject masterPrefab) =>
        Add(masterPrefabs, masterPrefab, "master", masterPrefab && masterPrefab.GetComponent<CharacterMaster>(), "it has no CharacterMaster");

    public static bool AddProjectile(GameObject projectilePrefab)
    {
        var controller = projectilePrefab ? projectilePrefab.GetComponent<ProjectileController>() : null;
        if (controller && !controller.ghostPrefab) Log.LogWarning($"Projectile {projectilePrefab.name} has no ghost prefab");
        return Add(projectilePrefabs, projectilePrefab, "projectile", controller, "it has no ProjectileController");
    }

    public static bool AddEffect(GameObject effectPrefab)
    {
        if (effectPrefab && !effectPrefab.GetComponent<VFXAttributes>()) Log.LogWarning($"Effect {effectPrefab.name} has no VFXAttributes");
        return Add(effectPrefabs, effectPrefab, "effect", effectPrefab && effectPrefab.GetComponent<EffectComponent>(), "it has no EffectComponent");
    }

    public static bool AddBuffDef(BuffDef buffDef) => Add(buffDefs, buffDef, "buff", true, "");

    public static bool AddSkillDef(SkillDef skillDef) =>
        Add(skillDefs, skillDef, "skill", skillDef && skillDef.activationState.stateType != null && !string.IsNullOrEmpty(skillDef.activationStateMachineName),
            "its activation state or state machine name is not set");

    public static bool AddSkillFamily(SkillFamily skillFamily) =>
        Add(skillFamilies, skillFamily, "skill family", skillFamily && skillFamily.variants != null && skillFamily.variants.All(v => v.skillDef),
            "a variant has no skill");

    public static bool AddSurvivorDef(SurvivorDef survivorDef) =>
        Add(survivorDefs, survivorDef, "survivor", survivorDef && survivorDef.bodyPrefab && survivorDef.bodyPrefab.GetComponent<CharacterBody>(),
            "its bodyPrefab has no CharacterBody");

    public static SerializableEntityStateType AddEntityState<T>(out bool wasAdded) where T : EntityState
    {
        var type = typeof(T);
        wasAdded = !type.IsAbstract && !entityStateTypes.Contains(type);
        if (type.IsAbstract) Log.LogError($"Cannot add entity state {type.FullName}: it is abstract");
        else if (wasAdded) entityStateTypes.Add(type);
        return new SerializableEntityStateType(type);
    }
}

public static class RecalculateStatsAPI
{
    public delegate void StatHookEventHandler(CharacterBody sender, StatHookEventArgs args);

    public static event StatHookEventHandler GetStatCoefficients;

    public class StatHookEventArgs
    {
        public float moveSpeedMultAdd;
        public float attackSpeedMultAdd;
        public float damageMultAdd;
        public float critAdd;
        public float critDamageMultAdd;
        public float regenTotalMult = 1f;
        public float armorAdd;
        public SkillModifiers allSkills = new();
    }

    public class SkillModifiers
    {
        public float cooldownMultiplier = 1f;
    }

    /// Stand-in only: runs every handler on fresh args for one stat recalculation of the body (CharacterBody.RecalculateStats uses it).
    public static StatHookEventArgs Collect(CharacterBody body)
    {
        var args = new StatHookEventArgs();
        if (GetStatCoefficients == null) return args;
        foreach (StatHookEventHandler handler in GetStatCoefficients.GetInvocationList())
        {
            try { handler(body, args); }
            catch (Exception e) { R2APIModules.Log.LogError($"GetStatCoefficients handler {handler.Method.Name} failed: {e}"); }
        }
        return args;
    }
}

public static class TempVisualEffectAPI
{
    public delegate bool EffectCondition(CharacterBody body);

    /// Stand-in only: one entry per registered effect.
    public class TemporaryVisualEffectInfo
    {
        public GameObject effectPrefab;
        public EffectCondition condition;
        public bool useBestFitRadius;
        public string childLocatorOverride;
    }

    public static readonly List<TemporaryVisualEffectInfo> temporaryVisualEffects = new();
    static readonly ConditionalWeakTable<CharacterBody, Dictionary<TemporaryVisualEffectInfo, GameObject>> shown = new();

    public static bool AddTemporaryVisualEffect(GameObject effectPrefab, EffectCondition condition, bool useBestFitRadius = false, string childLocatorOverride = "")
    {
        var log = R2APIModules.Log;
        if (!effectPrefab) { log.LogError("Cannot add a null temporary visual effect"); return false; }
        if (condition == null) { log.LogError($"Temporary visual effect {effectPrefab.name} has no condition"); return false; }
        if (!effectPrefab.GetComponent<TemporaryVisualEffect>()) { log.LogError($"{effectPrefab.name} has no TemporaryVisualEffect"); return false; }
        if (temporaryVisualEffects.Any(e => e.effectPrefab.name == effectPrefab.name)) { log.LogError($"A temporary visual effect named {effectPrefab.name} already exists"); return false; }
        temporaryVisualEffects.Add(new TemporaryVisualEffectInfo
        {
            effectPrefab = effectPrefab, condition = condition, useBestFitRadius = useBestFitRadius, childLocatorOverride = childLocatorOverride ?? "",
        });
        return true;
    }

    /// Stand-in only: shows each registered effect on the body while its condition holds, removes it otherwise (the body's update calls this).
    public static void UpdateVisualEffects(CharacterBody body)
    {
        if (!body) return;
        var effects = shown.GetOrCreateValue(body);
        foreach (var info in temporaryVisualEffects)
        {
            bool on;
            try { on = info.condition(body); }
            catch (Exception e) { R2APIModules.Log.LogError($"Condition of {info.effectPrefab.name} failed: {e}"); on = false; }
            effects.TryGetValue(info, out var instance);
            if (on && !instance)
            {
                var parent = Anchor(body, info.childLocatorOverride);
                instance = UnityEngine.Object.Instantiate(info.effectPrefab, parent.position, parent.rotation);
                instance.transform.SetParent(parent, true);
                var effect = instance.GetComponent<TemporaryVisualEffect>();
                effect.parentTransform = parent;
                effect.healthComponent = body.healthComponent;
                effect.radius = info.useBestFitRadius ? body.radius : 1f;
                effect.visualState = TemporaryVisualEffect.VisualState.Enter;
                effects[info] = instance;
            }
            else if (!on && instance)
            {
                // Destroying the instance right after setting Exit cuts its exit short; in the
                // game, an effect set to Exit plays its exit components and then removes itself.
                instance.GetComponent<TemporaryVisualEffect>().visualState = TemporaryVisualEffect.VisualState.Exit;
                UnityEngine.Object.Destroy(instance);
                effects.Remove(info);
            }
        }
    }

    // The named child of the body's model when one is given, else the body's core.
    static Transform Anchor(CharacterBody body, string childName)
    {
        var model = body.modelLocator ? body.modelLocator.modelTransform : null;
        var locator = model && !string.IsNullOrEmpty(childName) ? model.GetComponent<ChildLocator>() : null;
        var child = locator ? locator.FindChild(childName) : null;
        return child ? child : body.coreTransform ? body.coreTransform : body.transform;
    }
}
