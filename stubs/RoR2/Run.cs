// Stand-in for the game's run (not the real game): a flat stage, one local player on a survivor with the
// loadout he picked, and monsters the host places. Begin and SpawnMonster are stand-in entry points.
using RoR2.Skills;
using UnityEngine;

namespace RoR2;

public class Run : MonoBehaviour
{
    public static Run instance;

    // Clears the scene, lays the ground and spawns the player's body at the origin, facing +Z. Each of
    // `picks` becomes the base skill of the first slot of the body whose family holds it and that no earlier
    // pick took (so the crew picks fill Drone1, then Drone2); every other slot keeps its family's default.
    public static CharacterMaster Begin(SurvivorDef survivor, params SkillDef[] picks)
    {
        World.Reset();
        World.AddGround();
        instance = new GameObject("Run").AddComponent<Run>();
        var master = NewMaster("PlayerMaster", survivor.bodyPrefab, TeamIndex.Player);
        master.gameObject.AddComponent<PlayerCharacterMasterController>();
        // A player's master outlives his body (it waits for a respawn).
        master.destroyOnBodyDeath = false;
        var body = master.SpawnBody(Vector3.up, Quaternion.identity);
        var taken = new System.Collections.Generic.List<GenericSkill>();
        foreach (var pick in picks)
        {
            foreach (var slot in body.GetComponents<GenericSkill>())
            {
                if (taken.Contains(slot) || !slot.skillFamily || System.Array.FindIndex(slot.skillFamily.variants, v => v.skillDef == pick) < 0) continue;
                slot.SetBaseSkill(pick);
                taken.Add(slot);
                break;
            }
        }
        return master;
    }

    // A monster-team body of the given prefab standing at `position`, facing the origin; it has no AI.
    public static CharacterBody SpawnMonster(GameObject bodyPrefab, Vector3 position)
    {
        var facing = Vector3.ProjectOnPlane(-position, Vector3.up);
        return NewMaster("MonsterMaster", bodyPrefab, TeamIndex.Monster)
            .SpawnBody(position, facing == Vector3.zero ? Quaternion.identity : Quaternion.LookRotation(facing));
    }

    static CharacterMaster NewMaster(string name, GameObject bodyPrefab, TeamIndex team)
    {
        var go = new GameObject(name);
        go.AddComponent<Inventory>();
        var master = go.AddComponent<CharacterMaster>();
        master.bodyPrefab = bodyPrefab;
        master.teamIndex = team;
        return master;
    }
}
