// Stand-in for RoR2's Util, LayerIndex, Trajectory and MissileUtils (not the real game): small helpers over the stand-in physics.
using RoR2.Projectile;
using UnityEngine;

namespace RoR2;

public static class Util
{
    // No sound in the stand-in.
    public static uint PlaySound(string soundString, GameObject gameObject) => 0u;

    public static Quaternion QuaternionSafeLookRotation(Vector3 forward) => QuaternionSafeLookRotation(forward, Vector3.up);

    public static Quaternion QuaternionSafeLookRotation(Vector3 forward, Vector3 upwards) =>
        forward.sqrMagnitude > 1e-10f ? Quaternion.LookRotation(forward, upwards) : Quaternion.identity;

    // Percent chance (0-100).
    public static bool CheckRoll(float percentChance, CharacterMaster effectOriginMaster = null) =>
        percentChance >= 100f || percentChance > 0f && Random.value * 100f < percentChance;

    // A raycast that passes through the caster's own colliders.
    public static bool CharacterRaycast(GameObject bodyObject, Ray ray, out RaycastHit hitInfo, float maxDistance, LayerMask layerMask, QueryTriggerInteraction queryTriggerInteraction)
    {
        var origin = ray.origin;
        var travelled = 0f;
        for (var i = 0; i < 16; i++)
        {
            if (!Physics.Raycast(origin, ray.direction, out hitInfo, maxDistance - travelled, layerMask, queryTriggerInteraction)) return false;
            var owner = hitInfo.collider ? hitInfo.collider.GetComponentInParent<CharacterBody>() : null;
            if (!bodyObject || !owner || owner.gameObject != bodyObject)
            {
                hitInfo.distance += travelled;
                return true;
            }
            var step = hitInfo.distance + 0.01f;
            travelled += step;
            origin += ray.direction * step;
            if (travelled >= maxDistance) break;
        }
        hitInfo = default;
        return false;
    }
}

public struct LayerIndex
{
    public int intVal;

    public LayerIndex(int intVal) { this.intVal = intVal; }

    public LayerMask mask => intVal >= 0 ? (LayerMask)(1 << intVal) : (LayerMask)0;

    // Layer numbers are the stand-in's own, except world = 11 (the ground) and hurt boxes on entityPrecise.
    public static readonly LayerIndex world = new LayerIndex(11);
    public static readonly LayerIndex projectile = new LayerIndex(14);
    public static readonly LayerIndex entityPrecise = new LayerIndex(22);
    public static readonly LayerIndex fakeActor = new LayerIndex(23);
    public static readonly LayerIndex playerFakeActor = new LayerIndex(24);

    // The layer a body uses to pass through characters.
    public static LayerIndex GetAppropriateFakeLayerForTeam(TeamIndex teamIndex) => teamIndex == TeamIndex.Player ? playerFakeActor : fakeActor;

    public static class CommonMasks
    {
        // What bullets and aim rays stop on: terrain and hurt boxes.
        public static readonly LayerMask bullet = (1 << 11) | (1 << 22);
    }
}

public static class Trajectory
{
    // Gravity of the stand-in world (negative: down).
    public static float gravity => Physics.gravity.y;

    // Upward launch speed that ends destinationYOffset higher after timeToTarget under gravity.
    public static float CalculateInitialYSpeed(float timeToTarget, float destinationYOffset) =>
        timeToTarget > 0f ? (destinationYOffset - 0.5f * gravity * timeToTarget * timeToTarget) / timeToTarget : 0f;
}

public static class MissileUtils
{
    // One homing missile, launched upward, credited to the attacker.
    public static void FireMissile(Vector3 position, CharacterBody attackerBody, ProcChainMask procChainMask, GameObject victim, float missileDamage, bool isCrit,
        GameObject projectilePrefab, DamageColorIndex damageColorIndex = DamageColorIndex.Default, bool addMissileProc = true)
    {
        if (!projectilePrefab || !attackerBody) return;
        var up = (Vector3.up + Random.insideUnitSphere * 0.2f).normalized;
        ProjectileManager.instance.FireProjectile(projectilePrefab, position, Util.QuaternionSafeLookRotation(up), attackerBody.gameObject,
            missileDamage, 200f, isCrit, damageColorIndex, victim);
    }
}
