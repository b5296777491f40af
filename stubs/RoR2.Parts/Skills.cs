// Stand-in for the game's RoR2.Skills (not the real game): skill definitions read by GenericSkill slots.
using EntityStates;
using UnityEngine;

namespace RoR2.Skills;

public class SkillDef : ScriptableObject
{
    // Per-slot data a def keeps on the GenericSkill that holds it (see OnAssigned).
    public class BaseSkillInstanceData { }

    public string skillName;
    public string skillNameToken;
    public string skillDescriptionToken;
    public Sprite icon;
    public SerializableEntityStateType activationState;
    public string activationStateMachineName;
    public InterruptPriority interruptPriority = InterruptPriority.Any;
    public float baseRechargeInterval = 1f;
    public int baseMaxStock = 1;
    public int rechargeStock = 1;
    public int requiredStock = 1;
    public int stockToConsume = 1;
    public bool mustKeyPress;
    public bool isCombatSkill = true;
    public bool fullRestockOnAssign = true;
    public bool cancelSprintingOnActivation = true;
    public bool canceledFromSprinting;

    public virtual BaseSkillInstanceData OnAssigned(GenericSkill skillSlot) => null;

    public virtual void OnUnassigned(GenericSkill skillSlot) { }

    public virtual bool IsReady(GenericSkill skillSlot) => skillSlot.stock >= requiredStock;

    // Ready, and the slot's machine has no pending state and can be cut off at this priority.
    public virtual bool CanExecute(GenericSkill skillSlot)
    {
        if (!IsReady(skillSlot)) return false;
        var machine = skillSlot.stateMachine;
        return machine && !machine.HasPendingState() && machine.CanInterruptState(interruptPriority);
    }

    // Puts the activation state on the slot's machine, spends stock (the slot recharges it).
    public virtual void OnExecute(GenericSkill skillSlot)
    {
        var machine = skillSlot.stateMachine;
        if (machine)
        {
            var state = InstantiateNextState(skillSlot);
            if (state != null) machine.SetInterruptState(state, interruptPriority);
        }
        if (cancelSprintingOnActivation && skillSlot.characterBody) skillSlot.characterBody.isSprinting = false;
        skillSlot.DeductStock(stockToConsume);
    }

    public virtual EntityState InstantiateNextState(GenericSkill skillSlot) => EntityStateCatalog.InstantiateState(activationState);

    public virtual Sprite GetCurrentIcon(GenericSkill skillSlot) => icon;
}

// Executes only while the body's HuntressTracker has a target.
public class HuntressTrackingSkillDef : SkillDef
{
    static bool HasTarget(GenericSkill skillSlot)
    {
        var tracker = skillSlot.GetComponent<HuntressTracker>();
        return tracker && tracker.GetTrackingTarget();
    }

    public override bool IsReady(GenericSkill skillSlot) => HasTarget(skillSlot) && base.IsReady(skillSlot);
}

public class SkillFamily : ScriptableObject
{
    public struct Variant
    {
        public SkillDef skillDef;
        public ViewablesCatalog.Node viewableNode;
    }

    public Variant[] variants = new Variant[0];
    public uint defaultVariantIndex;

    public SkillDef defaultSkillDef =>
        variants != null && defaultVariantIndex < variants.Length ? variants[defaultVariantIndex].skillDef : null;
}
