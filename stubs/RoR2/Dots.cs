// Stand-in for RoR2's damage-over-time (not the real game): stacks of burn ticking on the victim.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2;

public struct InflictDotInfo
{
    public GameObject victimObject;
    public GameObject attackerObject;
    public DotController.DotIndex dotIndex;
    public float duration;
    public float damageMultiplier;
}

public class DotController : MonoBehaviour
{
    public enum DotIndex { None = -1, Bleed = 0, Burn = 1, Count = 2 }

    public class DotStack
    {
        public DotIndex dotIndex;
        public GameObject attackerObject;
        public float timer;
        public float damagePerSecond;
    }

    // Stand-in numbers: each stack deals this share of the attacker's damage per second, ticking every interval.
    public const float TickInterval = 0.2f;
    public static readonly float[] damageCoefficientPerSecond = { 0.8f, 0.5f };

    public readonly List<DotStack> dotStackList = new List<DotStack>();
    public HealthComponent victimHealthComponent;
    float tickTimer;

    public static void InflictDot(ref InflictDotInfo inflictDotInfo)
    {
        var victim = inflictDotInfo.victimObject;
        if (!victim || inflictDotInfo.dotIndex <= DotIndex.None || inflictDotInfo.dotIndex >= DotIndex.Count || inflictDotInfo.duration <= 0f) return;
        var health = victim.GetComponent<HealthComponent>();
        if (!health || !health.alive) return;
        var controller = victim.GetComponent<DotController>();
        // The controller is added to the victim's own object, while the game's InflictDot spawns a
        // separate networked DotController object that tracks the victim.
        if (!controller) controller = victim.AddComponent<DotController>();
        controller.victimHealthComponent = health;
        var attackerBody = inflictDotInfo.attackerObject ? inflictDotInfo.attackerObject.GetComponent<CharacterBody>() : null;
        var baseDamage = attackerBody ? attackerBody.damage : 0f;
        controller.dotStackList.Add(new DotStack
        {
            dotIndex = inflictDotInfo.dotIndex,
            attackerObject = inflictDotInfo.attackerObject,
            timer = inflictDotInfo.duration,
            damagePerSecond = baseDamage * damageCoefficientPerSecond[(int)inflictDotInfo.dotIndex] * inflictDotInfo.damageMultiplier,
        });
    }

    void FixedUpdate()
    {
        if (dotStackList.Count == 0) return;
        tickTimer += Time.fixedDeltaTime;
        while (tickTimer >= TickInterval && dotStackList.Count > 0)
        {
            tickTimer -= TickInterval;
            foreach (var stack in dotStackList.ToArray())
            {
                if (victimHealthComponent && victimHealthComponent.alive && stack.damagePerSecond > 0f)
                {
                    victimHealthComponent.TakeDamage(new DamageInfo
                    {
                        attacker = stack.attackerObject,
                        inflictor = stack.attackerObject,
                        damage = stack.damagePerSecond * TickInterval,
                        position = victimHealthComponent.body ? victimHealthComponent.body.corePosition : transform.position,
                        procCoefficient = 0f,
                        damageType = new DamageTypeCombo(DamageType.DoT, DamageTypeExtended.Generic, DamageSource.DOT),
                        dotIndex = stack.dotIndex,
                    });
                }
                stack.timer -= TickInterval;
            }
            dotStackList.RemoveAll(s => s.timer <= 0f);
        }
        if (dotStackList.Count == 0) tickTimer = 0f;
    }
}
