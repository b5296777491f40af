// Stand-in for RoR2's skill slots (not the real game): a GenericSkill holds its family's chosen SkillDef, stock and recharge.
using RoR2.Skills;
using UnityEngine;

namespace RoR2;

public enum SkillSlot { None = -1, Primary, Secondary, Utility, Special }

public class GenericSkill : MonoBehaviour
{
    public string skillName;
    public SkillFamily _skillFamily;
    public string loadoutTitleToken;
    public bool hideInCharacterSelect;

    public int stock;
    public float rechargeStopwatch;
    public int bonusStockFromBody;
    public float cooldownScale = 1f;
    public float flatCooldownReduction;

    SkillDef _skillDef;
    EntityStateMachine _stateMachine;
    string _stateMachineName;
    CharacterBody _body;

    public SkillFamily skillFamily => _skillFamily;
    public SkillDef baseSkill { get; private set; }
    public SkillDef skillDef => _skillDef;
    public SkillDef.BaseSkillInstanceData skillInstanceData { get; set; }
    public CharacterBody characterBody => _body ? _body : (_body = GetComponent<CharacterBody>());

    public int maxStock => _skillDef ? Mathf.Max(0, _skillDef.baseMaxStock + bonusStockFromBody) : 0;
    public float baseRechargeInterval => _skillDef ? _skillDef.baseRechargeInterval : 0f;
    public float finalRechargeInterval => Mathf.Min(baseRechargeInterval, Mathf.Max(0.5f, baseRechargeInterval * cooldownScale - flatCooldownReduction));
    public float cooldownRemaining => stock >= maxStock ? 0f : Mathf.Max(0f, finalRechargeInterval - rechargeStopwatch);
    public bool mustKeyPress => _skillDef && _skillDef.mustKeyPress;
    public bool isCombatSkill => _skillDef && _skillDef.isCombatSkill;
    public Sprite icon => _skillDef ? _skillDef.GetCurrentIcon(this) : null;

    // The machine named by the def's activationStateMachineName on this body.
    public EntityStateMachine stateMachine
    {
        get
        {
            var machineName = _skillDef ? _skillDef.activationStateMachineName : null;
            if (!_stateMachine || _stateMachineName != machineName)
            {
                _stateMachineName = machineName;
                _stateMachine = machineName == null ? null : EntityStateMachine.FindByCustomName(gameObject, machineName);
            }
            return _stateMachine;
        }
    }

    // The family's default variant becomes the slot's skill.
    void Awake()
    {
        if (!baseSkill && _skillFamily) SetBaseSkill(_skillFamily.defaultSkillDef);
    }

    public void SetBaseSkill(SkillDef newSkillDef)
    {
        baseSkill = newSkillDef;
        AssignSkill(newSkillDef);
    }

    void AssignSkill(SkillDef newSkillDef)
    {
        if (_skillDef) _skillDef.OnUnassigned(this);
        skillInstanceData = null;
        _skillDef = newSkillDef;
        _stateMachine = null;
        rechargeStopwatch = 0f;
        if (!_skillDef) { stock = 0; return; }
        skillInstanceData = _skillDef.OnAssigned(this);
        stock = _skillDef.fullRestockOnAssign ? maxStock : Mathf.Min(stock, maxStock);
    }

    bool Disabled => characterBody && characterBody.HasBuff(DLC2Content.Buffs.DisableAllSkills);

    public bool IsReady() => _skillDef && !Disabled && _skillDef.IsReady(this);

    public bool CanExecute() => _skillDef && !Disabled && _skillDef.CanExecute(this);

    public void OnExecute()
    {
        _skillDef.OnExecute(this);
        if (characterBody) characterBody.OnSkillActivated(this);
    }

    public bool ExecuteIfReady()
    {
        if (!CanExecute()) return false;
        OnExecute();
        return true;
    }

    public void DeductStock(int count) => stock = Mathf.Max(0, stock - count);

    public void Reset()
    {
        stock = maxStock;
        rechargeStopwatch = 0f;
    }

    // Below max stock the stopwatch runs; each full interval gives rechargeStock.
    public void RunRecharge(float dt)
    {
        if (!_skillDef) return;
        if (stock >= maxStock) { rechargeStopwatch = 0f; return; }
        // The stopwatch runs even while the skill's own state is still active, whereas the game
        // holds it there when the def sets beginSkillCooldownOnSkillEnd.
        rechargeStopwatch += dt;
        var interval = finalRechargeInterval;
        while (stock < maxStock && rechargeStopwatch >= interval)
        {
            stock = Mathf.Min(stock + Mathf.Max(1, _skillDef.rechargeStock), maxStock);
            rechargeStopwatch = interval > 0f ? rechargeStopwatch - interval : 0f;
        }
        if (stock >= maxStock) rechargeStopwatch = 0f;
    }

    /// <summary>
    /// Recharge runs directly each physics step, whereas in the game this step goes through the
    /// SkillDef's OnFixedUpdate, so a def that overrides that hook changes recharge there but not
    /// here.
    /// </summary>
    void FixedUpdate() => RunRecharge(Time.fixedDeltaTime);
}

public class SkillLocator : MonoBehaviour
{
    public struct PassiveSkill
    {
        public bool enabled;
        public string skillNameToken;
        public string skillDescriptionToken;
        public Sprite icon;
    }

    public GenericSkill primary;
    public GenericSkill secondary;
    public GenericSkill utility;
    public GenericSkill special;
    public PassiveSkill passiveSkill;

    public GenericSkill[] allSkills => GetComponents<GenericSkill>();

    public GenericSkill FindSkill(string skillName)
    {
        foreach (var skill in GetComponents<GenericSkill>()) if (skill.skillName == skillName) return skill;
        return null;
    }

    public GenericSkill GetSkill(SkillSlot skillSlot) => skillSlot switch
    {
        SkillSlot.Primary => primary,
        SkillSlot.Secondary => secondary,
        SkillSlot.Utility => utility,
        SkillSlot.Special => special,
        _ => null,
    };
}
