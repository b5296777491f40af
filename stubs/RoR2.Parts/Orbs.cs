// Stand-in for the game's RoR2.Orbs (not the real game): orbs begin when added and arrive after their duration.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2.Orbs;

public class Orb
{
    public Vector3 origin;
    public HurtBox target;
    public float duration;
    public float arrivalTime;

    public float distanceToTarget => target ? Vector3.Distance(origin, target.transform.position) : 0f;

    public virtual void Begin() { }
    public virtual void OnArrival() { }
}

public class OrbManager : MonoBehaviour
{
    static OrbManager _instance;
    readonly List<Orb> travelling = new List<Orb>();

    // Made on first use, so the orbs always have a manager stepping them.
    public static OrbManager instance
    {
        get
        {
            if (!_instance) _instance = new GameObject("OrbManager").AddComponent<OrbManager>();
            return _instance;
        }
    }

    void Awake()
    {
        if (!_instance) _instance = this;
    }

    public void AddOrb(Orb orb)
    {
        if (orb == null) return;
        orb.Begin();
        orb.arrivalTime = Time.fixedTime + orb.duration;
        travelling.Add(orb);
    }

    void FixedUpdate()
    {
        var now = Time.fixedTime;
        for (int i = 0; i < travelling.Count; i++)
        {
            var orb = travelling[i];
            if (now < orb.arrivalTime) continue;
            travelling.RemoveAt(i--);
            orb.OnArrival();
        }
    }
}
