// Stand-in for RoR2's entity state machines (not the real game): one EntityState at a time, stepped by the world's messages.
using EntityStates;
using UnityEngine;

namespace RoR2;

public class EntityStateMachine : MonoBehaviour
{
    public string customName;
    public SerializableEntityStateType initialStateType;
    public SerializableEntityStateType mainStateType;

    public EntityState state { get; private set; }
    public EntityState nextState { get; private set; }
    public bool destroying { get; private set; }

    public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName)
    {
        if (!gameObject) return null;
        foreach (var machine in gameObject.GetComponents<EntityStateMachine>())
            if (machine.customName == customName) return machine;
        return null;
    }

    // The Body machine starts in the body's preferred initial state when it has one.
    void Start()
    {
        if (state != null || nextState != null) return;
        var type = initialStateType.stateType;
        var body = GetComponent<CharacterBody>();
        if (customName == "Body" && body && body.preferredInitialStateType.stateType != null) type = body.preferredInitialStateType.stateType;
        var initial = type != null ? EntityStateCatalog.InstantiateState(type) : null;
        SetState(initial ?? new Idle());
    }

    void FixedUpdate()
    {
        if (nextState != null) SetState(nextState);
        state?.FixedUpdate();
    }

    void Update()
    {
        if (nextState != null) SetState(nextState);
        state?.Update();
    }

    // Leaves the current state and enters the new one now.
    public void SetState(EntityState newState)
    {
        if (newState == null) return;
        nextState = null;
        newState.outer = this;
        var old = state;
        state = null;
        old?.OnExit();
        if (destroying) return;
        state = newState;
        state.OnEnter();
    }

    // The new state is entered at the start of the next step.
    public void SetNextState(EntityState newNextState)
    {
        if (newNextState == null) return;
        newNextState.outer = this;
        nextState = newNextState;
    }

    public void SetNextStateToMain()
    {
        var main = mainStateType.stateType != null ? EntityStateCatalog.InstantiateState(mainStateType.stateType) : null;
        SetNextState(main ?? new Idle());
    }

    public bool HasPendingState() => nextState != null;

    // The (pending, else current) state's minimum priority must not exceed the given one.
    public bool CanInterruptState(InterruptPriority interruptPriority)
    {
        var current = nextState ?? state;
        return current == null || current.GetMinimumInterruptPriority() <= interruptPriority;
    }

    public bool SetInterruptState(EntityState newNextState, InterruptPriority interruptPriority)
    {
        if (!CanInterruptState(interruptPriority)) return false;
        SetNextState(newNextState);
        return true;
    }

    void OnDestroy()
    {
        destroying = true;
        var old = state;
        state = null;
        nextState = null;
        old?.OnExit();
    }
}

// Lists the machines whose states would be synced over the network (one machine here: nothing to sync).
public class NetworkStateMachine : MonoBehaviour
{
    public EntityStateMachine[] stateMachines = new EntityStateMachine[0];
}

// On death the death machine enters deathState and the idle machines go idle.
public class CharacterDeathBehavior : MonoBehaviour
{
    public EntityStateMachine deathStateMachine;
    public SerializableEntityStateType deathState;
    public EntityStateMachine[] idleStateMachine = new EntityStateMachine[0];

    public void OnDeath()
    {
        var machine = deathStateMachine ? deathStateMachine : EntityStateMachine.FindByCustomName(gameObject, "Body");
        var death = deathState.stateType != null ? EntityStateCatalog.InstantiateState(deathState.stateType) : null;
        if (!machine || death == null) { Destroy(gameObject); return; }
        machine.SetNextState(death);
        var idles = idleStateMachine != null && idleStateMachine.Length > 0 ? idleStateMachine : GetComponents<EntityStateMachine>();
        foreach (var other in idles) if (other && other != machine) other.SetNextState(new Idle());
    }
}
