// Stand-in for RoR2's damage types (not the real game): hit carriers, damage flags, proc masks and the hit-event hub.
using System;
using UnityEngine;

namespace RoR2;

[Flags]
public enum DamageType : uint
{
    // Bit values are the stand-in's own.
    Generic = 0,
    NonLethal = 1 << 0,
    BypassArmor = 1 << 1,
    Stun1s = 1 << 5,
    IgniteOnHit = 1 << 7,
    WeakOnHit = 1 << 14,
    DoT = 1 << 20,
    Shock5s = 1 << 24,
}

[Flags]
public enum DamageTypeExtended : uint { Generic = 0 }

[Flags]
public enum DamageSource : uint
{
    NoneSpecified = 0,
    Primary = 1,
    Secondary = 2,
    Utility = 4,
    Special = 8,
    Equipment = 16,
    DOT = 32,
}

public enum DamageColorIndex : byte { Default, Heal, Item, Bleed, Poison, WeakPoint, DeathMark, Count }

public struct DamageTypeCombo
{
    public DamageType damageType;
    public DamageTypeExtended damageTypeExtended;
    public DamageSource damageSource;

    public DamageTypeCombo(DamageType damageType, DamageTypeExtended damageTypeExtended, DamageSource damageSource)
    {
        this.damageType = damageType;
        this.damageTypeExtended = damageTypeExtended;
        this.damageSource = damageSource;
    }

    public static DamageTypeCombo GenericPrimary => new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Primary);
    public static DamageTypeCombo GenericSecondary => new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Secondary);
    public static DamageTypeCombo GenericUtility => new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Utility);
    public static DamageTypeCombo GenericSpecial => new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Special);

    public bool HasType(DamageType type) => (damageType & type) != 0;

    public static implicit operator DamageTypeCombo(DamageType damageType) => new DamageTypeCombo(damageType, DamageTypeExtended.Generic, DamageSource.NoneSpecified);
}

/// <summary>
/// This stub's mask holds no data, so nothing here marks which procs are already in a chain. The
/// game's ProcChainMask records those procs so an item effect cannot set itself off again.
/// </summary>
public struct ProcChainMask { }

public enum AttackerFiltering { Default, AlwaysHit, NeverHitSelf, AlwaysHitSelf }

public class DamageInfo
{
    public GameObject attacker;
    public GameObject inflictor;
    public float damage;
    public bool crit;
    public Vector3 position;
    public Vector3 force;
    public float procCoefficient = 1f;
    public DamageTypeCombo damageType;
    public DamageColorIndex damageColorIndex;
    public DotController.DotIndex dotIndex = DotController.DotIndex.None;
    public ProcChainMask procChainMask;
    public bool rejected;
}

public class DamageReport
{
    public DamageInfo damageInfo;
    public HealthComponent victim;
    public CharacterBody victimBody;
    public CharacterMaster victimMaster;
    public GameObject attacker;
    public CharacterBody attackerBody;
    public CharacterMaster attackerMaster;
    public float damageDealt;
    public float combinedHealthBeforeDamage;

    public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt, float combinedHealthBeforeDamage)
    {
        this.damageInfo = damageInfo;
        this.victim = victim;
        this.damageDealt = damageDealt;
        this.combinedHealthBeforeDamage = combinedHealthBeforeDamage;
        victimBody = victim ? victim.body : null;
        victimMaster = victimBody ? victimBody.master : null;
        attacker = damageInfo.attacker;
        attackerBody = attacker ? attacker.GetComponent<CharacterBody>() : null;
        attackerMaster = attackerBody ? attackerBody.master : null;
    }
}

// Components on a damaged body that want every hit (server).
public interface IOnTakeDamageServerReceiver
{
    void OnTakeDamageServer(DamageReport damageReport);
}

// Puts a hit body into shock/stun; both steps run through the On.RoR2.SetStateOnHurt hook chains.
public class SetStateOnHurt : MonoBehaviour, IOnTakeDamageServerReceiver
{
    public const float ShockDuration = 5f;
    public const float StunDuration = 1f;
    public bool canBeStunned = true;
    public bool canBeShocked = true;
    public EntityStateMachine targetStateMachine;
    // Time (Time.fixedTime) until which the body is shocked / stunned, and the last lengths applied.
    public float shockedUntil;
    public float stunnedUntil;
    public float lastShockDuration;
    public float lastStunDuration;

    public bool isShocked => Time.fixedTime < shockedUntil;

    public void OnTakeDamageServer(DamageReport damageReport) =>
        On.RoR2.SetStateOnHurt.RunOnTakeDamageServer(this, damageReport, OnTakeDamageServerOriginal);

    static void OnTakeDamageServerOriginal(SetStateOnHurt self, DamageReport damageReport)
    {
        var info = damageReport.damageInfo;
        if (info == null || damageReport.victim && !damageReport.victim.alive) return;
        if (info.damageType.HasType(DamageType.Shock5s)) self.SetShock(ShockDuration);
        else if (info.damageType.HasType(DamageType.Stun1s)) self.SetStun(StunDuration);
    }

    public void SetShock(float duration) => On.RoR2.SetStateOnHurt.RunSetShock(this, duration, SetShockOriginal);

    static void SetShockOriginal(SetStateOnHurt self, float duration)
    {
        if (!self.canBeShocked) return;
        self.lastShockDuration = duration;
        self.shockedUntil = Mathf.Max(self.shockedUntil, Time.fixedTime + duration);
        // The body's machine is held in a shock state until then.
        var machine = self.targetStateMachine ? self.targetStateMachine : EntityStateMachine.FindByCustomName(self.gameObject, "Body");
        if (machine) machine.SetInterruptState(new EntityStates.ShockState { shockDuration = self.shockedUntil - Time.fixedTime }, EntityStates.InterruptPriority.Pain);
    }

    public void SetStun(float duration)
    {
        if (!canBeStunned) return;
        lastStunDuration = duration;
        // The game's SetStun also puts the target state machine into a stun state. This stub only
        // records the stun's length and end time, so a stun never interrupts the body's current
        // state.
        stunnedUntil = Mathf.Max(stunnedUntil, Time.fixedTime + duration);
    }
}

// Global hit events and on-hit effects of hits dealt by hand or by attacks.
public class GlobalEventManager : MonoBehaviour
{
    static GlobalEventManager _instance;

    public static GlobalEventManager instance =>
        _instance ? _instance : (_instance = new GameObject("GlobalEventManager").AddComponent<GlobalEventManager>());

    public static event Action<DamageReport> onServerDamageDealt;
    public static event Action<DamageReport> onCharacterDeathGlobal;

    public static void ServerDamageDealt(DamageReport damageReport) => onServerDamageDealt?.Invoke(damageReport);

    public void OnCharacterDeath(DamageReport damageReport) => onCharacterDeathGlobal?.Invoke(damageReport);

    // Stand-in number: seconds of weakness a weak-on-hit hit gives at proc coefficient 1.
    public const float WeakDuration = 6f;

    // On-hit effects carried by the damage type (items are not modelled).
    public void OnHitEnemy(DamageInfo damageInfo, GameObject victim)
    {
        if (damageInfo == null || damageInfo.rejected || !victim || damageInfo.procCoefficient <= 0f) return;
        if (damageInfo.damageType.HasType(DamageType.IgniteOnHit) && damageInfo.attacker)
        {
            var dot = new InflictDotInfo
            {
                victimObject = victim,
                attackerObject = damageInfo.attacker,
                dotIndex = DotController.DotIndex.Burn,
                duration = 4f * damageInfo.procCoefficient,
                damageMultiplier = 1f,
            };
            DotController.InflictDot(ref dot);
        }
        var victimBody = victim.GetComponent<CharacterBody>();
        if (damageInfo.damageType.HasType(DamageType.WeakOnHit) && victimBody) victimBody.AddTimedBuff(RoR2Content.Buffs.Weak, WeakDuration * damageInfo.procCoefficient);
    }

    // Hit-anything effects (items are not modelled).
    public void OnHitAll(DamageInfo damageInfo, GameObject hitObject) { }
}
