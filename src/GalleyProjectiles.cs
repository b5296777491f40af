/*
 * Turns copies of the Toolbot grenade launcher projectile into custom projectiles that show a
 * model, fly with or without gravity and explode on impact, then registers them as content. Init
 * builds the two fixed projectiles once, and other callers can use either Create overload with
 * their own model, size and blast. The string overload only turns a model name into an instance
 * and passes it on, so all the setup happens in the GameObject overload.
 */
using HG;
using RoR2;
using RoR2.Projectile;
using RoR2BepInExPack.GameAssetPathsBetter;
using UnityEngine;
using UnityEngine.AddressableAssets;
using R2API;

namespace CommandoDrone {
    // Two single-use projectiles: a harpoon that flies straight and an anchor that drops. Both are built on the Toolbot
    // grenade launcher's projectile.
    internal static class GalleyProjectiles {
        internal const float AnchorBlastRadius = 10f;
        const float HarpoonBlastRadius = 1.5f;
        const float HarpoonSize = 4f;
        const float AnchorSize = 4.4f;

        internal static GameObject Harpoon;
        internal static GameObject Anchor;

        internal static void Init() {
            // The harpoon gets the FMJ-style explosion and the anchor the generic one, and the
            // anchor is the only one created with gravity on.
            Harpoon = Create("GalleyDeRuyterHarpoon", "Galley Harpoon", HarpoonSize, false, HarpoonBlastRadius, DroneSurvivor.Load<GameObject>(RoR2_Base_Commando.OmniExplosionVFXFMJ_prefab));
            Anchor = Create("GalleyDeRuyterAnchor", "Galley Anchor", AnchorSize, true, AnchorBlastRadius, DroneSurvivor.Load<GameObject>(RoR2_Base_Common_VFX.OmniExplosionVFX_prefab));
        }

        internal static GameObject Create(string name, string modelName, float size, bool gravity, float blastRadius, GameObject explosionEffect, float tumbleDegreesPerSecond = 0f) {
            // Builds the named custom model and passes it to the overload below, so both paths
            // share one setup.
            return Create(name, CustomModel.InstantiateModel(modelName), size, gravity, blastRadius, explosionEffect, tumbleDegreesPerSecond);
        }

        internal static GameObject Create(string name, GameObject model, float size, bool gravity, float blastRadius, GameObject explosionEffect, float tumbleDegreesPerSecond = 0f) {
            GameObject projectile = PrefabAPI.InstantiateClone(DroneSurvivor.Load<GameObject>(RoR2_Base_Toolbot.ToolbotGrenadeLauncherProjectile_prefab), name, true);

            // This multiplies whatever scale the model already has, so a size of 4 makes a model
            // at scale 1 four times larger.
            model.transform.localScale *= size;
            // The ghost is a bare holder with the model under it.
            GameObject pivot = new GameObject(name + "Ghost");
            // The holder is cloned into a non-networked prefab and the temporary scene object is
            // destroyed, so only the prefab copy carries the model.
            GameObject ghostPivot = PrefabAPI.InstantiateClone(pivot, name + "Ghost", false);
            UnityEngine.Object.Destroy(pivot);
            model.transform.SetParent(ghostPivot.transform, false);
            // Tumbling is added only for a nonzero rate and spins about the model's local x axis
            // at that many degrees per second.
            if (tumbleDegreesPerSecond != 0f) model.AddComponent<RotateObject>().rotationSpeed = new Vector3(tumbleDegreesPerSecond, 0f, 0f);
            ghostPivot.AddComponent<ProjectileGhostController>();

            ProjectileController controller = projectile.GetComponent<ProjectileController>();
            // The inherited ghost address is cleared and the new holder is set as the ghost prefab
            // directly.
            controller.ghostPrefabAddress = new AssetReferenceT<GameObject>(string.Empty);
            controller.ghostPrefab = ghostPivot;

            // Drops with the anchor, flies true with the harpoon.
            projectile.GetComponent<Rigidbody>().useGravity = gravity;
            // Every AntiGravityForce copied from the grenade is removed, so the Rigidbody's
            // gravity flag alone decides how the projectile falls.
            foreach (AntiGravityForce forceField in projectile.GetComponents<AntiGravityForce>()) GameObject.DestroyImmediate(forceField);

            var simple = projectile.GetComponent<ProjectileSimple>();
            if (simple) {
                // This is set opposite to gravity: the straight flier keeps updating after firing
                // and the dropping one does not. The velocity curve is switched off, and the
                // projectile lasts 6 seconds.
                simple.updateAfterFiring = !gravity;
                simple.enableVelocityOverLifetime = false;
                simple.lifetime = 6f;
            }

            var explosion = projectile.GetComponent<ProjectileImpactExplosion>();
            explosion.blastRadius = blastRadius;
            // A coefficient of 1 makes the blast deal the projectile's full damage. It spawns no
            // child projectiles and goes off on either world or enemy contact.
            explosion.blastDamageCoefficient = 1f;
            explosion.fireChildren = false;
            explosion.destroyOnWorld = true;
            explosion.detonateOnEnemy = true;
            explosion.explosionEffect = explosionEffect;

            // The prefab is registered before it is returned, so callers get a projectile that is
            // already in the content set.
            ContentAddition.AddProjectile(projectile);
            return projectile;
        }
    }
}
