/*
 * Builds the rum cask projectile by cloning the grenade launcher projectile, swapping its visual
 * for a tumbling barrel, making it fall under gravity and turning its impact into a 7 m
 * rum-coloured burst. CreateExplosion and Tint are shared helpers: CreateExplosion clones the
 * generic burst, tints it and registers it, and Tint recolours the particles, materials and lights
 * of any effect prefab. Referee calls both for the whistle aura and the whistle blast.
 */
using R2API;
using RoR2;
using RoR2.Projectile;
using RoR2BepInExPack;
using UnityEngine;
using RoR2BepInExPack.GameAssetPathsBetter;

namespace CommandoDrone;

/// <summary>
/// Sarge Hector's barrel of rum, which bursts wherever it lands.
/// </summary>
internal static class RumCask
{
    private const float BlastRadius = 7f;
    private const float GhostSize = 1.1f;
    private const float TumbleDegreesPerSecond = 540f;

    private static readonly Color Rum = new Color(1f, 0.62f, 0.18f);

    internal static GameObject Prefab;

    internal static void Init()
    {
        // Cloned as a networked prefab so the projectile can be spawned across the network.
        Prefab = PrefabAPI.InstantiateClone(
            DroneSurvivor.Load<GameObject>(RoR2_Base_Toolbot.ToolbotGrenadeLauncherProjectile_prefab),
            "CookHectorRumCask", true);

        var model = CustomModel.InstantiateModel("Rum Barrel");
        model.transform.localScale *= GhostSize;
        var ghostPrefab = new GameObject("RumCaskGhost");
        // The clone is kept as the ghost prefab, and the temporary object is destroyed.
        var ghost = PrefabAPI.InstantiateClone(ghostPrefab, "CookHectorRumCaskGhost", false);
        Object.Destroy(ghostPrefab);
        model.transform.SetParent(ghost.transform, false);
        // Tumbles on two axes, 540°/s about x and 216°/s about z.
        model.AddComponent<RotateObject>().rotationSpeed = new Vector3(
            TumbleDegreesPerSecond, 0f, TumbleDegreesPerSecond * 0.4f);
        // Lets the projectile drive the ghost's position.
        ghost.AddComponent<ProjectileGhostController>();

        var controller = Prefab.GetComponent<ProjectileController>();
        controller.ghostPrefab = ghost;
        // The grenade's own ghost prefab is addressable too, and would win out if left set.
        controller.ghostPrefabAddress = new UnityEngine.AddressableAssets.AssetReferenceT<GameObject>("");

        // Turning gravity on and removing the anti-gravity forces makes the cask arc down and not
        // float.
        Prefab.GetComponent<Rigidbody>().useGravity = true;
        foreach (var antiGravity in Prefab.GetComponents<AntiGravityForce>())
        {
            // DestroyImmediate removes the components at once, so the prefab is already free of
            // them when it is registered below.
            Object.DestroyImmediate(antiGravity);
        }
        var projectileSimple = Prefab.GetComponent<ProjectileSimple>();
        // Not every clone is guaranteed this component; when it is missing these settings are
        // skipped.
        if (projectileSimple)
        {
            // The velocity stays fixed after launch, and the cask lasts 6 s at most.
            projectileSimple.updateAfterFiring = false;
            projectileSimple.enableVelocityOverLifetime = false;
            projectileSimple.lifetime = 6f;
        }

        var explosion = Prefab.GetComponent<ProjectileImpactExplosion>();
        // A coefficient of 1 gives the blast the projectile's full damage.
        explosion.blastRadius = BlastRadius;
        explosion.blastDamageCoefficient = 1f;
        // The blast spawns no child projectiles and goes off on hitting either the world or an
        // enemy.
        explosion.fireChildren = false;
        explosion.destroyOnWorld = true;
        explosion.detonateOnEnemy = true;
        // The darker shade is the rum colour moved 60% of the way towards brown.
        explosion.explosionEffect = CreateExplosion("CookHectorRumExplosion",
            Rum, Color.Lerp(Rum, new Color(0.45f, 0.22f, 0.06f), 0.6f));
        ContentAddition.AddProjectile(Prefab);
    }

    /// <summary>A copy of RoR2's generic FX burst, re-tinted.</summary>
    internal static GameObject CreateExplosion(string name, Color color, Color darker, Texture remap = null)
    {
        var effect = PrefabAPI.InstantiateClone(
            DroneSurvivor.Load<GameObject>(RoR2_Base_Common_VFX.OmniExplosionVFX_prefab), name, false);
        Tint(effect, color, darker, remap);
        // Registered so the effect can be spawned like any other.
        ContentAddition.AddEffect(effect);
        return effect;
    }

    /// <summary>
    /// Tints everything coloured that a burst prefab draws with - particles, materials and
    /// lights alike.
    /// <paramref name="remap"/>, if given, is what RemapTex maps through instead.
    /// </summary>
    internal static void Tint(GameObject effect, Color color, Color darker, Texture remap = null)
    {
        // The true argument includes inactive children too.
        foreach (var particle in effect.GetComponentsInChildren<ParticleSystem>(true))
        {
            var main = particle.main;
            // Each particle starts at a random colour between the two given.
            main.startColor = new ParticleSystem.MinMaxGradient(color, darker);
        }
        foreach (var renderer in effect.GetComponentsInChildren<Renderer>(true))
        {
            // Renderers without a material are left alone.
            var material = renderer.sharedMaterial;
            if (!material)
            {
                continue;
            }
            // Copying the material leaves the shared game asset unchanged for other effects that
            // use it.
            var tinted = new Material(material);
            // Sets whichever of the two colour properties the shader has, or both.
            foreach (var property in new[] { "_TintColor", "_Color" })
            {
                if (tinted.HasProperty(property))
                {
                    tinted.SetColor(property, color);
                }
            }
            // The remap texture goes in only when one is given and the shader has that slot.
            if (remap && tinted.HasProperty("_RemapTex"))
            {
                tinted.SetTexture("_RemapTex", remap);
            }
            renderer.sharedMaterial = tinted;
        }
        foreach (var light in effect.GetComponentsInChildren<Light>(true))
        {
            // Lights take the main colour, not the darker one.
            light.color = color;
        }
    }
}
