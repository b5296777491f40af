// Stand-in for the game's EntityStates base classes (not the real game): plain state lifecycle over a body's components.
using System;
using RoR2;
using UnityEngine;

namespace EntityStates;

// Order matters: a state can be cut off by a new state of at least its minimum priority.
public enum InterruptPriority { Any, Skill, PrioritySkill, Pain, Stun, Frozen, Vehicle, Death }

// Names a state type so prefabs and skill defs can say which state to enter.
public struct SerializableEntityStateType
{
    public SerializableEntityStateType(Type stateType) { this.stateType = stateType; }
    public Type stateType { get; set; }
}

public class EntityState
{
    public EntityStateMachine outer;
    public float fixedAge;
    public float age;
    bool inFixedStep;

    CharacterBody _characterBody;
    InputBankTest _inputBank;
    RigidbodyMotor _rigidbodyMotor;
    RigidbodyDirection _rigidbodyDirection;
    SkillLocator _skillLocator;
    TeamComponent _teamComponent;
    ModelLocator _modelLocator;

    public EntityState() { }

    public virtual void OnEnter() { }
    public virtual void OnExit() { }

    public virtual void FixedUpdate()
    {
        inFixedStep = true;
        fixedAge += Time.fixedDeltaTime;
    }

    public virtual void Update()
    {
        inFixedStep = false;
        age += Time.deltaTime;
    }

    public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;

    public GameObject gameObject => outer ? outer.gameObject : null;
    public Transform transform => outer ? outer.transform : null;
    // The stand-in host is the server and owns every body.
    public bool isAuthority => true;

    T Cached<T>(ref T cache) where T : Component
    {
        if (!cache && outer) cache = outer.GetComponent<T>();
        return cache;
    }

    public CharacterBody characterBody => Cached(ref _characterBody);
    public InputBankTest inputBank => Cached(ref _inputBank);
    public RigidbodyMotor rigidbodyMotor => Cached(ref _rigidbodyMotor);
    public RigidbodyDirection rigidbodyDirection => Cached(ref _rigidbodyDirection);
    public SkillLocator skillLocator => Cached(ref _skillLocator);
    public TeamComponent teamComponent => Cached(ref _teamComponent);
    public ModelLocator modelLocator => Cached(ref _modelLocator);

    public T GetComponent<T>() where T : Component => outer ? outer.GetComponent<T>() : null;

    public float GetDeltaTime() => inFixedStep ? Time.fixedDeltaTime : Time.deltaTime;

    public Transform GetModelTransform()
    {
        var locator = modelLocator;
        return locator ? locator.modelTransform : null;
    }

    public Transform FindModelChild(string childName)
    {
        var model = GetModelTransform();
        if (!model) return null;
        var childLocator = model.GetComponent<ChildLocator>();
        return childLocator ? childLocator.FindChild(childName) : null;
    }

    // The input bank's aim ray; without an input bank, from the body's core along its forward.
    public Ray GetAimRay()
    {
        var input = inputBank;
        if (input) return input.GetAimRay();
        var t = transform;
        if (!t) return new Ray(Vector3.zero, Vector3.forward);
        return new Ray(characterBody ? characterBody.corePosition : t.position, t.forward);
    }

    // No animation in the stand-in.
    public void PlayAnimation(string layerName, string animationStateName, string playbackRateParam, float duration, float transition = 0f) { }
}

public class BaseState : EntityState
{
    public float damageStat;
    public float attackSpeedStat = 1f;
    public float moveSpeedStat;
    public float critStat;

    public override void OnEnter()
    {
        base.OnEnter();
        var body = characterBody;
        if (body)
        {
            damageStat = body.damage;
            attackSpeedStat = body.attackSpeed;
            moveSpeedStat = body.moveSpeed;
            critStat = body.crit;
        }
        if (attackSpeedStat <= 0f) attackSpeedStat = 1f;
    }

    public bool RollCrit()
    {
        var body = characterBody;
        return body && body.RollCrit();
    }

    // Damage is the coefficient times damageStat; the hit boxes are the model's group with that name.
    public OverlapAttack InitMeleeOverlap(float damageCoefficient, GameObject hitEffectPrefab, Transform modelTransform, string hitboxGroupName)
    {
        var attack = new OverlapAttack
        {
            attacker = gameObject,
            inflictor = gameObject,
            damage = damageCoefficient * damageStat,
            isCrit = RollCrit(),
            hitEffectPrefab = hitEffectPrefab,
        };
        if (teamComponent) attack.teamIndex = teamComponent.teamIndex;
        if (modelTransform)
        {
            foreach (var group in modelTransform.GetComponents<HitBoxGroup>())
            {
                if (group.groupName == hitboxGroupName) { attack.hitBoxGroup = group; break; }
            }
        }
        return attack;
    }
}

public class BaseSkillState : BaseState { }

// Main state of flying bodies: every fixed step on the authority it turns input into motion and skills.
public class FlyState : BaseState
{
    public override void FixedUpdate()
    {
        base.FixedUpdate();
        if (isAuthority) PerformInputs();
    }

    public virtual void PerformInputs()
    {
        if (!isAuthority) return;
        var input = inputBank;
        if (!input) return;
        var body = characterBody;
        if (rigidbodyMotor) rigidbodyMotor.moveVector = input.moveVector * (body ? body.moveSpeed : moveSpeedStat);
        if (rigidbodyDirection) rigidbodyDirection.aimDirection = GetAimRay().direction;
        var skills = skillLocator;
        if (!skills) return;
        HandleSkill(skills.primary, ref input.skill1);
        HandleSkill(skills.secondary, ref input.skill2);
        HandleSkill(skills.utility, ref input.skill3);
        HandleSkill(skills.special, ref input.skill4);
    }

    // A held button fires its slot; a key-press slot fires once per press (the press is claimed).
    void HandleSkill(GenericSkill slot, ref InputBankTest.ButtonState button)
    {
        if (!slot || !button.down) return;
        if (slot.mustKeyPress && button.hasPressBeenClaimed) return;
        if (!CanExecuteSkill(slot)) return;
        if (slot.ExecuteIfReady() && slot.mustKeyPress) button.hasPressBeenClaimed = true;
    }

    public virtual bool CanExecuteSkill(GenericSkill skillSlot) => true;
}

// Does nothing and never ends on its own.
public class Idle : EntityState { }

public class BasicMeleeAttack : BaseState { }
