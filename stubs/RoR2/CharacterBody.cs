// Stand-in for RoR2's CharacterBody (not the real game): base stats turned into live stats, timed buffs, links to the body's parts.
using System;
using System.Collections.Generic;
using EntityStates;
using UnityEngine;

namespace RoR2;

public class CharacterBody : MonoBehaviour
{
    [Flags]
    public enum BodyFlags : uint
    {
        // Bit values are the stand-in's own.
        None = 0,
        IgniteImmune = 1 << 0,
        Mechanical = 1 << 1,
        ImmuneToExecutes = 1 << 2,
        SprintAnyDirection = 1 << 3,
    }

    public class TimedBuff
    {
        public BuffDef buffDef;
        public float timer;
    }

    public static event Action<CharacterBody> onBodyStartGlobal;
    public static readonly List<CharacterBody> instancesList = new List<CharacterBody>();

    public const float SprintingSpeedMultiplier = 1.45f;
    // Stand-in number: move speed added per KillMoveSpeed stack.
    public const float KillMoveSpeedPerStack = 0.25f;
    // Stand-in numbers of the weakened debuff: armor taken off, and the factor on damage and move speed.
    public const float WeakArmor = 30f;
    public const float WeakMultiplier = 0.6f;

    public BodyFlags bodyFlags;
    public string baseNameToken;
    public string subtitleNameToken;
    public Texture portraitIcon;
    public GameObject defaultCrosshairPrefab;
    public bool useSprintCrosshair;
    public SerializableEntityStateType preferredInitialStateType;
    public bool autoCalculateLevelStats;
    public float baseMaxHealth, baseRegen, baseMaxShield, baseDamage, baseAttackSpeed = 1f, baseCrit, baseArmor, baseMoveSpeed, baseAcceleration = 80f;
    public float levelMaxHealth, levelRegen, levelMaxShield, levelDamage, levelAttackSpeed, levelCrit, levelArmor, levelMoveSpeed;
    public bool isChampion;
    public bool isBoss;
    public float level = 1f;
    public Transform coreTransform;
    public float aimTimer;
    public float outOfCombatStopwatch;
    public float outOfDangerStopwatch;

    public float maxHealth { get; set; }
    public float regen { get; set; }
    public float maxShield { get; set; }
    public float damage { get; set; }
    public float attackSpeed { get; set; } = 1f;
    public float crit { get; set; }
    public float critMultiplier { get; set; } = 2f;
    public float armor { get; set; }
    public float moveSpeed { get; set; }
    public float acceleration { get; set; }
    public bool statsDirty { get; set; } = true;

    public readonly List<TimedBuff> timedBuffs = new List<TimedBuff>();

    CharacterMaster _master;
    HealthComponent _health;
    TeamComponent _team;
    SkillLocator _skills;
    InputBankTest _input;
    ModelLocator _modelLocator;
    bool _sprinting;

    public CharacterMaster master { get => _master; set => _master = value; }
    public HealthComponent healthComponent => _health ? _health : (_health = GetComponent<HealthComponent>());
    public TeamComponent teamComponent => _team ? _team : (_team = GetComponent<TeamComponent>());
    public SkillLocator skillLocator => _skills ? _skills : (_skills = GetComponent<SkillLocator>());
    public InputBankTest inputBank => _input ? _input : (_input = GetComponent<InputBankTest>());
    public ModelLocator modelLocator => _modelLocator ? _modelLocator : (_modelLocator = GetComponent<ModelLocator>());
    public BodyIndex bodyIndex => BodyCatalog.FindBodyIndex(gameObject);
    public bool isPlayerControlled => _master && _master.playerCharacterMasterController;
    // The stand-in host is the server and has authority over every body.
    public bool hasEffectiveAuthority => true;
    public bool IsDrone => DroneCatalog.GetDroneIndexFromBodyIndex(bodyIndex) != DroneIndex.None;
    public TeamIndex teamIndex => teamComponent ? teamComponent.teamIndex : TeamIndex.None;

    public HurtBox mainHurtBox
    {
        get
        {
            var model = modelLocator ? modelLocator.modelTransform : null;
            var boxes = (model ? model.gameObject : gameObject).GetComponentsInChildren<HurtBox>(true);
            if (boxes.Length == 0 && model) boxes = GetComponentsInChildren<HurtBox>(true);
            foreach (var box in boxes) if (box.isBullseye) return box;
            return boxes.Length > 0 ? boxes[0] : null;
        }
    }

    public Vector3 corePosition => coreTransform ? coreTransform.position : transform.position;
    public Vector3 footPosition => transform.position;
    public float radius
    {
        get
        {
            var sphere = GetComponent<SphereCollider>();
            if (sphere) return sphere.radius * Mathf.Abs(transform.lossyScale.x);
            var capsule = GetComponent<CapsuleCollider>();
            return capsule ? capsule.radius * Mathf.Abs(transform.lossyScale.x) : 1f;
        }
    }

    public bool isSprinting
    {
        get => _sprinting;
        set { if (_sprinting != value) { _sprinting = value; statsDirty = true; } }
    }

    void OnEnable() { if (!instancesList.Contains(this)) instancesList.Add(this); }
    void OnDisable() => instancesList.Remove(this);

    // Stats and a full pool are ready from Awake, so states entered before Start read real values.
    void Awake()
    {
        RecalculateStats();
        var health = healthComponent;
        if (health && !health.initialized) health.ResetHealth();
    }

    void Start()
    {
        RecalculateStats();
        var health = healthComponent;
        if (health && !health.initialized) health.ResetHealth();
        onBodyStartGlobal?.Invoke(this);
    }

    void FixedUpdate()
    {
        var dt = Time.fixedDeltaTime;
        if (aimTimer > 0f) aimTimer = Mathf.Max(0f, aimTimer - dt);
        outOfCombatStopwatch += dt;
        outOfDangerStopwatch += dt;
        for (var i = timedBuffs.Count - 1; i >= 0; i--)
        {
            timedBuffs[i].timer -= dt;
            if (timedBuffs[i].timer <= 0f) { timedBuffs.RemoveAt(i); statsDirty = true; }
        }
        if (statsDirty) RecalculateStats();
        R2API.TempVisualEffectAPI.UpdateVisualEffects(this);
    }

    // Base stats + level stats, then the R2API stat hooks' coefficients.
    public void RecalculateStats()
    {
        statsDirty = false;
        if (autoCalculateLevelStats)
        {
            levelMaxHealth = Mathf.Round(baseMaxHealth * 0.3f);
            levelMaxShield = Mathf.Round(baseMaxShield * 0.3f);
            levelRegen = baseRegen * 0.2f;
            levelDamage = baseDamage * 0.2f;
        }
        var levels = Mathf.Max(0f, level - 1f);
        var args = R2API.RecalculateStatsAPI.Collect(this);
        var oldMaxHealth = maxHealth;
        // Inventory items play no part in these stats, unlike the game, where item counts add to
        // most of them. Here only the R2API hook totals and the Weak and KillMoveSpeed buffs
        // change the base-plus-level values.
        maxHealth = Mathf.Max(1f, baseMaxHealth + levelMaxHealth * levels);
        maxShield = Mathf.Max(0f, baseMaxShield + levelMaxShield * levels);
        regen = (baseRegen + levelRegen * levels) * args.regenTotalMult;
        var weak = HasBuff(RoR2Content.Buffs.Weak);
        damage = Mathf.Max(0f, (baseDamage + levelDamage * levels) * (1f + args.damageMultAdd) * (weak ? WeakMultiplier : 1f));
        attackSpeed = Mathf.Max(0.01f, (baseAttackSpeed + levelAttackSpeed * levels) * (1f + args.attackSpeedMultAdd));
        crit = baseCrit + levelCrit * levels + args.critAdd;
        critMultiplier = 2f + args.critDamageMultAdd;
        armor = baseArmor + levelArmor * levels + args.armorAdd - (weak ? WeakArmor : 0f);
        var speedMult = 1f + args.moveSpeedMultAdd + KillMoveSpeedPerStack * GetBuffCount(DLC1Content.Buffs.KillMoveSpeed);
        moveSpeed = Mathf.Max(0f, (baseMoveSpeed + levelMoveSpeed * levels) * speedMult * (weak ? WeakMultiplier : 1f) * (_sprinting ? SprintingSpeedMultiplier : 1f));
        acceleration = baseAcceleration;
        foreach (var skill in GetComponents<GenericSkill>()) skill.cooldownScale = args.allSkills.cooldownMultiplier;
        // A raised maximum raises current health by the same amount.
        var health = healthComponent;
        if (health && health.initialized && health.alive)
        {
            if (maxHealth > oldMaxHealth && oldMaxHealth > 0f) health.health += maxHealth - oldMaxHealth;
            health.health = Mathf.Min(health.health, maxHealth);
            health.shield = Mathf.Min(health.shield, maxShield);
        }
    }

    // Buffs are counted per BuffDef reference, so defs work whether or not the catalog holds them.
    public int GetBuffCount(BuffDef buffDef)
    {
        if (!buffDef) return 0;
        var count = 0;
        foreach (var timed in timedBuffs) if (timed.buffDef == buffDef) count++;
        return buffDef.canStack ? count : Mathf.Min(count, 1);
    }

    public bool HasBuff(BuffDef buffDef) => GetBuffCount(buffDef) > 0;

    // A stackable buff gets one more stack with its own timer; a non-stackable one has its timer refreshed.
    public void AddTimedBuff(BuffDef buffDef, float duration)
    {
        if (!buffDef) return;
        if (!buffDef.canStack)
        {
            var existing = timedBuffs.Find(t => t.buffDef == buffDef);
            if (existing != null) { existing.timer = Mathf.Max(existing.timer, duration); return; }
        }
        timedBuffs.Add(new TimedBuff { buffDef = buffDef, timer = duration });
        statsDirty = true;
    }

    public void ClearTimedBuffs(BuffDef buffDef)
    {
        if (timedBuffs.RemoveAll(t => t.buffDef == buffDef) > 0) statsDirty = true;
    }

    // Removes the stack with the least time left.
    public void RemoveOldestTimedBuff(BuffDef buffDef)
    {
        TimedBuff oldest = null;
        foreach (var timed in timedBuffs)
            if (timed.buffDef == buffDef && (oldest == null || timed.timer < oldest.timer)) oldest = timed;
        if (oldest == null) return;
        timedBuffs.Remove(oldest);
        statsDirty = true;
    }

    public bool RollCrit() => Util.CheckRoll(crit, _master);

    public void SetAimTimer(float duration) => aimTimer = Mathf.Max(aimTimer, duration);

    public void OnSkillActivated(GenericSkill skill)
    {
        if (skill && skill.isCombatSkill) outOfCombatStopwatch = 0f;
    }

    public void OnTakeDamage() => outOfDangerStopwatch = 0f;

    // Bodies of every master this body's master owns as minions.
    public IEnumerable<CharacterBody> GetMinionBodies()
    {
        if (!_master) yield break;
        foreach (var minion in CharacterMaster.instancesList.ToArray())
        {
            if (!minion || minion == _master || !minion.minionOwnership || minion.minionOwnership.ownerMaster != _master) continue;
            var body = minion.GetBody();
            if (body) yield return body;
        }
    }
}
