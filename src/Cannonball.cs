/*
 * Builds a networked bouncing projectile from a clone of the FMJ projectile. Init swaps the ghost
 * for a scaled cannonball model and sets a fixed launch speed and lifetime. It also switches off
 * the rigidbody's gravity and every collider, and widens the hit boxes so the overlap attack hits
 * each body once as the ball passes through. The added Bounce component supplies what was switched
 * off: on the server it applies gravity each physics step and sphere-casts ahead against world
 * geometry, reflecting the velocity and damping its part into the surface.
 */
using System.Linq;
using R2API;
using RoR2BepInExPack.GameAssetPathsBetter;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using EntityStates;

namespace CommandoDrone
{
    // A heavy ball built from FMJ: it falls under its own gravity, bounces off the world, and passes
    // through the bodies it hits, hitting each once.
    internal static class Cannonball
    {
        private const float Speed = 90f;
        private const float MinImpactSpeed = 6f;
        private const float Gravity = 20f;
        private const float BounceRestitution = 0.3f;
        private const float GhostDiameter = 1.2f;
        private const float HitBoxSize = 3f;
        internal const float Lifetime = 3f;

        internal static GameObject Prefab;

        private sealed class Bounce : MonoBehaviour
        {
            private const float Radius = 0.6f;

            internal GameObject impactEffect;
            private Rigidbody rigid;

            private void Awake()
            {
                rigid = GetComponent<Rigidbody>();
            }

            private void FixedUpdate()
            {
                if (!NetworkServer.active)
                    return;

                // At 20 units/s² and a 0.02 s step, each step adds 0.4 units/s downward.
                rigid.velocity += Vector3.down * (Gravity * Time.fixedDeltaTime);
                // Keeps the projectile facing its direction of travel.
                transform.forward = rigid.velocity;
                Vector3 step = rigid.velocity * Time.fixedDeltaTime;
                if (step == Vector3.zero)
                    return;

                Vector3 direction = step.normalized;
                // The cast starts one radius behind the ball and runs the step plus that radius,
                // so a surface the ball already touches is still found ahead of it.
                Vector3 start = transform.position - direction * Radius;
                // Hits at distance zero and any collider belonging to a character are ignored. The
                // nearest remaining hit is used, and with none the default hit has no collider.
                RaycastHit hit = Physics.SphereCastAll(start, Radius, direction, step.magnitude + Radius, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                    .Where(h => h.distance > 0f && !h.collider.GetComponentInParent<CharacterBody>())
                    .OrderBy(h => h.distance)
                    .FirstOrDefault();
                if (!hit.collider)
                    return;

                // The effect plays only when the speed into the surface tops 6, so grazing
                // contacts stay quiet.
                if (impactEffect && -Vector3.Dot(rigid.velocity, hit.normal) > MinImpactSpeed)
                    EffectManager.SimpleEffect(impactEffect, hit.point, Util.QuaternionSafeLookRotation(hit.normal), true);

                // Moved to the contact point and 0.05 out along the normal, so the next cast does
                // not start inside the surface.
                transform.position = rigid.position = start + direction * hit.distance + hit.normal * 0.05f;
                Vector3 reflected = Vector3.Reflect(rigid.velocity, hit.normal);
                Vector3 intoWall = Vector3.Project(reflected, hit.normal);
                // Keeps the along-surface part and 30% of the rebound: a velocity of (10, -20, 0)
                // on a floor reflects to (10, 20, 0) and leaves as (10, 6, 0).
                rigid.velocity = reflected - intoWall + intoWall * BounceRestitution;
                transform.forward = rigid.velocity;
            }
        }

        internal static void Init()
        {
            Prefab = PrefabAPI.InstantiateClone(DroneSurvivor.Load<GameObject>(RoR2_Base_Commando.FMJRamping_prefab), "CaptainArghHatCannonball", true);

            // The ghost is the cannonball model, scaled to the ball's diameter.
            GameObject sphere = CustomModel.InstantiateModel("Cannonball");
            sphere.transform.localScale *= GhostDiameter;
            GameObject ghost = PrefabAPI.InstantiateClone(sphere, "CaptainArghHatCannonballGhost", false);
            // The scene instance only serves as a source for the clone and is removed once copied.
            UnityEngine.Object.Destroy(sphere);
            ghost.AddComponent<ProjectileGhostController>();

            ProjectileController controller = Prefab.GetComponent<ProjectileController>();
            controller.ghostPrefabAddress = new UnityEngine.AddressableAssets.AssetReferenceT<GameObject>("");
            controller.ghostPrefab = ghost;
            ProjectileSimple motion = Prefab.GetComponent<ProjectileSimple>();
            motion.desiredForwardSpeed = Speed;
            motion.lifetime = Lifetime;
            motion.lifetimeExpiredEffect = DroneSurvivor.Load<GameObject>(RoR2_Base_Commando.OmniExplosionVFXFMJ_prefab);
            // Speed over lifetime and re-applied forward speed are off, so the ball keeps the motion
            // it is given.
            motion.enableVelocityOverLifetime = false;
            motion.updateAfterFiring = false;
            Prefab.GetComponent<Rigidbody>().useGravity = false;
            ProjectileOverlapAttack attack = Prefab.GetComponent<ProjectileOverlapAttack>();
            attack.damageCoefficient = 1f;
            attack.resetInterval = -1f;          // a body can be hit once, and only once
            // Replaces the inherited hit event with an empty one.
            attack.onServerHit = new UnityEngine.Events.UnityEvent();

            foreach (HitBox hitBox in Prefab.GetComponent<HitBoxGroup>().hitBoxes)
                hitBox.transform.localScale = Vector3.one * HitBoxSize;   // wide, not just long
            // With colliders off, the physics engine does not stop the ball at walls; Bounce
            // handles world contact.
            foreach (UnityEngine.Collider collider in Prefab.GetComponentsInChildren<UnityEngine.Collider>(true))
                collider.enabled = false;

            Prefab.AddComponent<Bounce>().impactEffect = DroneSurvivor.Load<GameObject>(RoR2_Base_Commando.OmniExplosionVFXFMJ_prefab);
            ContentAddition.AddProjectile(Prefab);
        }
    }
}
