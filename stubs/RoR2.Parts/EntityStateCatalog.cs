// Stand-in for the game's RoR2.EntityStateCatalog (not the real game): makes states and puts the stand-in's plain values on them.
using System;
using EntityStates;

namespace RoR2;

public static class EntityStateCatalog
{
    // A new instance of exactly that type, with the values configured for that type (GameStateValues) applied.
    public static EntityState InstantiateState(Type stateType)
    {
        if (stateType == null || stateType.IsAbstract || !typeof(EntityState).IsAssignableFrom(stateType)) return null;
        var state = (EntityState)Activator.CreateInstance(stateType);
        if (GameStateValues.configurations.TryGetValue(stateType, out var configure)) configure(state);
        return state;
    }

    public static EntityState InstantiateState(SerializableEntityStateType serializableStateType) =>
        InstantiateState(serializableStateType.stateType);
}
