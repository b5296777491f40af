// Stand-in for RoR2's CharacterMaster and summoning (not the real game): a master spawns and respawns its body and owns the inventory.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2;

public class CharacterMaster : MonoBehaviour
{
    public static readonly List<CharacterMaster> instancesList = new List<CharacterMaster>();

    public GameObject bodyPrefab;
    public bool destroyOnBodyDeath = true;
    public TeamIndex teamIndex = TeamIndex.None;
    public GameObject bodyInstanceObject;
    MinionOwnership _minionOwnership;

    public Inventory inventory => GetComponent<Inventory>();
    public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();
    public MinionOwnership minionOwnership => _minionOwnership ? _minionOwnership : (_minionOwnership = GetComponent<MinionOwnership>());

    void OnEnable() { if (!instancesList.Contains(this)) instancesList.Add(this); }
    void OnDisable() => instancesList.Remove(this);

    public CharacterBody GetBody() => bodyInstanceObject ? bodyInstanceObject.GetComponent<CharacterBody>() : null;

    public GameObject GetBodyObject() => bodyInstanceObject ? bodyInstanceObject : null;

    // Puts a new instance of the current bodyPrefab at the spot, on this master's team.
    public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
    {
        if (!bodyPrefab) return null;
        var bodyObject = Instantiate(bodyPrefab, position, rotation);
        var body = bodyObject.GetComponent<CharacterBody>();
        if (!body) { Destroy(bodyObject); return null; }
        body.master = this;
        var team = body.teamComponent;
        if (team) team.teamIndex = teamIndex;
        bodyInstanceObject = bodyObject;
        return body;
    }

    // Replaces the current body (if any) with a new one read from bodyPrefab at call time.
    public CharacterBody Respawn(Vector3 footPosition, Quaternion rotation, bool wasRevivedMidStage = false)
    {
        var old = bodyInstanceObject;
        bodyInstanceObject = null;
        if (old) Destroy(old);
        return SpawnBody(footPosition, rotation);
    }

    public void OnBodyDeath(CharacterBody body)
    {
        if (body && body.gameObject != bodyInstanceObject) return;
        if (destroyOnBodyDeath) Destroy(gameObject);
    }

    // Kills the body and removes the master for good.
    public void TrueKill()
    {
        destroyOnBodyDeath = true;
        var body = GetBody();
        if (body && body.healthComponent && body.healthComponent.alive) body.healthComponent.Suicide();
        if (bodyInstanceObject) Destroy(bodyInstanceObject);
        Destroy(gameObject);
    }
}

// Present only on player-controlled masters.
public class PlayerCharacterMasterController : MonoBehaviour { }

// Links a minion's master to the master that owns it.
public class MinionOwnership : MonoBehaviour
{
    public CharacterMaster ownerMaster;

    public void SetOwner(CharacterMaster newOwnerMaster) => ownerMaster = newOwnerMaster;
}

// Spawns a master and its body on the summoner's team, owned by the summoner's master.
public class MasterSummon
{
    public GameObject masterPrefab;
    public Vector3 position;
    public Quaternion rotation = Quaternion.identity;
    public GameObject summonerBodyObject;
    public TeamIndex? teamIndexOverride;
    public bool ignoreTeamMemberLimit;
    public bool? useAmbientLevel;

    public CharacterMaster Perform()
    {
        if (!masterPrefab || !masterPrefab.GetComponent<CharacterMaster>()) return null;
        var summonerBody = summonerBodyObject ? summonerBodyObject.GetComponent<CharacterBody>() : null;
        var summonerMaster = summonerBody ? summonerBody.master : null;
        var master = Object.Instantiate(masterPrefab, position, rotation).GetComponent<CharacterMaster>();
        master.teamIndex = teamIndexOverride ?? (summonerBody ? summonerBody.teamIndex : master.teamIndex);
        if (summonerMaster)
        {
            var ownership = master.minionOwnership;
            if (!ownership) ownership = master.gameObject.AddComponent<MinionOwnership>();
            ownership.SetOwner(summonerMaster);
        }
        if (summonerBody) foreach (var ai in master.GetComponents<CharacterAI.BaseAI>()) if (ai.leader != null) ai.leader.gameObject = summonerBody.gameObject;
        master.SpawnBody(position, rotation);
        return master;
    }
}
