// Stand-in for RoR2's teams (not the real game): team indices, masks and per-team member lists.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace RoR2;

public enum TeamIndex : sbyte { None = -1, Neutral = 0, Player = 1, Monster = 2, Lunar = 3, Void = 4, Count = 5 }

public struct TeamMask
{
    public byte a;

    public static TeamMask all => new TeamMask { a = (byte)((1 << (int)TeamIndex.Count) - 1) };

    public bool HasTeam(TeamIndex teamIndex) => teamIndex >= 0 && teamIndex < TeamIndex.Count && (a & (1 << (int)teamIndex)) != 0;
    public void RemoveTeam(TeamIndex teamIndex) { if (teamIndex >= 0 && teamIndex < TeamIndex.Count) a &= (byte)~(1 << (int)teamIndex); }

    // Every team other than the given one.
    public static TeamMask GetEnemyTeams(TeamIndex teamIndex) { var m = all; m.RemoveTeam(teamIndex); return m; }
}

public class TeamComponent : MonoBehaviour
{
    static readonly List<TeamComponent>[] members = NewLists();
    static readonly ReadOnlyCollection<TeamComponent>[] readOnlyMembers = Wrap();
    static readonly ReadOnlyCollection<TeamComponent> noMembers = new List<TeamComponent>().AsReadOnly();

    TeamIndex _teamIndex = TeamIndex.None;
    CharacterBody _body;

    public TeamIndex teamIndex
    {
        get => _teamIndex;
        set { Unregister(); _teamIndex = value; if (m_OnEnabled) Register(); }
    }

    public CharacterBody body => _body ? _body : (_body = GetComponent<CharacterBody>());

    public static ReadOnlyCollection<TeamComponent> GetTeamMembers(TeamIndex teamIndex) =>
        teamIndex >= 0 && teamIndex < TeamIndex.Count ? readOnlyMembers[(int)teamIndex] : noMembers;

    void OnEnable() { Unregister(); Register(); }
    void OnDisable() => Unregister();

    // Only live (enabled) components are listed; membership is the list itself, so clones and prefabs carry no state.
    void Register()
    {
        if (_teamIndex >= 0 && _teamIndex < TeamIndex.Count) members[(int)_teamIndex].Add(this);
    }

    bool Unregister()
    {
        var removed = false;
        foreach (var list in members) removed |= list.Remove(this);
        return removed;
    }

    static List<TeamComponent>[] NewLists()
    {
        var lists = new List<TeamComponent>[(int)TeamIndex.Count];
        for (var i = 0; i < lists.Length; i++) lists[i] = new List<TeamComponent>();
        return lists;
    }

    static ReadOnlyCollection<TeamComponent>[] Wrap()
    {
        var r = new ReadOnlyCollection<TeamComponent>[members.Length];
        for (var i = 0; i < r.Length; i++) r[i] = members[i].AsReadOnly();
        return r;
    }
}

public class TeamFilter : MonoBehaviour
{
    public TeamIndex teamIndex = TeamIndex.None;
}
