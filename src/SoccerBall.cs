/*
 * A networked ball that drones pass around. Each call to Step, given the current team list,
 * advances it by one fixed timestep, either along an arc to the receiver's boot or, once it has
 * been shot, straight at its target. Every pass adds to a stored damage coefficient. Once that
 * reaches FullDamage, the holder shoots at the enemy in sight with the most combined health, and
 * the hit deals damage, raises the hit events and destroys the ball. Init builds the prefab, and
 * Spawn creates instances with their owner, team and starting point set.
 */
using System.Collections.Generic;
using System.Linq;
using R2API;
using RoR2;
using RoR2.Projectile;
using RoR2BepInExPack;
using UnityEngine;
using UnityEngine.Networking;
using RoR2BepInExPack.GameAssetPathsBetter;

namespace CommandoDrone;

/// <summary>
/// A soccer ball, passed from drone to drone, then shot at whatever happens
/// to be worth hitting.
/// </summary>
internal sealed class SoccerBall : MonoBehaviour
{
    /// <summary>
    /// Ten passes reach the 15 needed for a shot.
    /// </summary>
    public const float DamagePerPass = 1.5f;
    public const float FullDamage = 15f;
    /// <summary>
    /// Added per drone beyond the second, so 4 drones shoot for 15 + 2×5 = 25.
    /// </summary>
    public const float ExtraDroneDamage = 5f;
    /// <summary>
    /// Added per drone beyond the second, so 4 drones move at 1.6× speed.
    /// </summary>
    public const float ExtraDroneSpeed = 0.3f;
    public const float PassInterval = 1.5f;
    public const float ShotRange = 60f;

    /// <summary>
    /// At speed 1 the interval is 1.5 s, made up of 0.9 s in the air and 0.6 s resting at the
    /// receiver's boot.
    /// </summary>
    private const float FlightShare = 0.6f;  // The rest of the pass is waiting to be received.
    /// <summary>
    /// Peak height at mid-flight, where 4 × 2 × 0.5 × 0.5 = 2 m.
    /// </summary>
    private const float ArcHeight = 2f;
    private const float ShotSpeed = 70f;
    private const float ShotForce = 2000f;
    private const float BootDrop = 0.5f;     // Below the kicker's centre - the boot, not the chest.
    private const float GhostDiameter = 0.7f;
    private const float TumbleDegreesPerSecond = 360f;

    private static GameObject prefab;
    private static GameObject hitEffect;

    private CharacterBody receiver;
    private Vector3 from;
    /// <summary>
    /// Starting at a full interval makes the first Step decide at once, without waiting out a pass.
    /// </summary>
    private float age = PassInterval;
    private float stored;
    private bool shooting;
    private HurtBox shotTarget;
    private CharacterBody shooter;
    private float shotDamage;
    private bool shotCrit;

    internal static void Init()
    {
        // The NetworkIdentity is needed for a networked clone.
        var body = new GameObject("SoccerBall", typeof(NetworkIdentity));
        prefab = PrefabAPI.InstantiateClone(body, "CommandoDroneSoccerBall", networked: true);
        Object.Destroy(body);

        var controller = prefab.AddComponent<ProjectileController>();
        // No client prediction, immune to projectile deletion and not parriable.
        controller.allowPrediction = false;
        controller.cannotBeDeleted = true;
        controller.CanBeParried = false;
        // Syncs the position that this component sets each step.
        prefab.AddComponent<ProjectileNetworkTransform>();
        prefab.AddComponent<SoccerBall>();

        var model = CustomModel.InstantiateModel("Soccer Ball");
        model.transform.localScale *= GhostDiameter;
        var ghostPrefab = new GameObject("SoccerBallGhost");
        var ghost = PrefabAPI.InstantiateClone(ghostPrefab, "CommandoDroneSoccerBallGhost", false);
        Object.Destroy(ghostPrefab);
        model.transform.SetParent(ghost.transform, false);
        model.AddComponent<RotateObject>().rotationSpeed = new Vector3(TumbleDegreesPerSecond, 0f, TumbleDegreesPerSecond * 0.4f);
        ghost.AddComponent<ProjectileGhostController>();
        controller.ghostPrefab = ghost;

        hitEffect = DroneSurvivor.Load<GameObject>(RoR2_Base_Commando.OmniExplosionVFXFMJ_prefab);
        ContentAddition.AddProjectile(prefab);
    }

    internal static SoccerBall Spawn(CharacterBody kicker)
    {
        // Spawned at the kicker's boot, carrying the kicker's team so the target search knows who
        // counts as an enemy.
        var instance = Object.Instantiate(prefab, BootOf(kicker), Quaternion.identity);
        instance.GetComponent<ProjectileController>().Networkowner = kicker.gameObject;
        instance.GetComponent<TeamFilter>().teamIndex = kicker.teamComponent.teamIndex;
        NetworkServer.Spawn(instance);
        var ball = instance.GetComponent<SoccerBall>();
        // The kicker is the first holder, and the flight starts from where the ball appeared.
        ball.from = instance.transform.position;
        ball.receiver = kicker;
        return ball;
    }

    /// <summary>Where the ball is kicked from - the boot, underneath the kicker.</summary>
    private static Vector3 BootOf(CharacterBody body)
    {
        return body.corePosition + Vector3.down * BootDrop;
    }

    /// <summary>Carries the ball on; each drone beyond the second speeds it up.</summary>
    internal void Step(List<CharacterBody> team)
    {
        // Drones beyond the second: 1 or 2 drones give 0, and 5 drones give 3, for a speed of 1.9.
        var shared = Mathf.Max(0, team.Count - 2);
        var speed = 1f + ExtraDroneSpeed * shared;

        // The shot is checked before the empty-team check, so a ball already in flight still
        // reaches its target after every drone is gone.
        if (shooting)
        {
            FlyShot(speed);
            return;
        }
        if (team.Count == 0)
        {
            return;
        }
        // The receiver is no longer in the team. The flight restarts from here towards the first
        // drone listed, and the stored damage is kept.
        if (!team.Contains(receiver))
        {
            // Killed mid-flight - pass to whoever's left.
            from = transform.position;
            receiver = team[0];
            age = 0f;
        }

        age += Time.fixedDeltaTime;
        var interval = PassInterval / speed;
        // The flight is complete at 60% of the interval. At speed 1 that is 0.9 s, so an age of
        // 0.45 gives a fraction of 0.5.
        var fraction = Mathf.Clamp01(age / (interval * FlightShare));
        // The parabola 4h·f(1−f) is 0 at both ends and reaches ArcHeight at the middle.
        transform.position = Vector3.Lerp(from, BootOf(receiver), fraction)
            + Vector3.up * (4f * ArcHeight * fraction * (1f - fraction));

        if (age < interval)
        {
            return;
        }
        // A lone drone never passes, so its stored damage never grows.
        if (stored >= FullDamage)
        {
            Shoot(FullDamage + ExtraDroneDamage * shared);
            if (!shooting)
            {
                // Leaves the ball resting at the boot and tries the shot again after the remaining
                // 40% of the interval, 0.6 s at speed 1.
                age = interval * FlightShare;  // Nothing in range - keep it for the next one.
            }
        }
        else if (team.Count > 1)
        {
            // Passes to the next drone in the list, wrapping round: with 3 drones, index 2 passes
            // to index 0.
            Pass(team[(team.IndexOf(receiver) + 1) % team.Count]);
        }
    }

    private void Pass(CharacterBody next)
    {
        // The stored damage grows as each pass begins.
        stored += DamagePerPass;
        from = transform.position;
        receiver = next;
        age = 0f;
    }

    private void Shoot(float damageCoefficient)
    {
        shotTarget = FindTarget();
        // Shooting becomes true only when the search found a target.
        shooting = shotTarget;
        shooter = receiver;
        // Damage and crit are fixed when the shot is taken, using the current holder's stats.
        shotDamage = shooter.damage * damageCoefficient;
        shotCrit = shooter.RollCrit();
        from = transform.position;
    }

    private HurtBox FindTarget()
    {
        var search = new BullseyeSearch
        {
            searchOrigin = transform.position,
            maxDistanceFilter = ShotRange,
            teamMaskFilter = TeamMask.GetEnemyTeams(GetComponent<TeamFilter>().teamIndex),
            filterByLoS = true,  // A ball can't shoot round a corner.
            filterByDistinctEntity = true,
            sortMode = BullseyeSearch.SortMode.None,
        };
        search.RefreshCandidates();
        // The hurtbox with the most combined health comes first; when none qualify the result is
        // null.
        return search.GetResults().Where(h => h.healthComponent && h.healthComponent.alive)
            .OrderByDescending(h => h.healthComponent.combinedHealth).FirstOrDefault();
    }

    private void FlyShot(float speed)
    {
        // If the target is gone or died during the flight, the shot picks a new one.
        if (!shotTarget || !shotTarget.healthComponent.alive)
        {
            shotTarget = FindTarget();
            if (!shotTarget)
            {
                // Stored damage is not reset, so the next time a pass is due the holder shoots
                // again.
                shooting = false;  // Nothing left to shoot - back to the passes.
                from = transform.position;
                age = 0f;
                return;
            }
        }
        var goal = shotTarget.transform.position;
        // MoveTowards never overshoots, so the position becomes exactly equal to the goal on
        // arrival. At speed 1 and 50 steps a second the ball moves 1.4 m per step.
        transform.position = Vector3.MoveTowards(transform.position, goal, ShotSpeed * speed * Time.fixedDeltaTime);
        if (transform.position == goal)
        {
            Hit();
        }
    }

    private void Hit()
    {
        var health = shotTarget.healthComponent;
        var info = new DamageInfo
        {
            attacker = shooter ? shooter.gameObject : null,
            inflictor = gameObject,
            damage = shotDamage,
            crit = shotCrit,
            position = transform.position,
            force = (transform.position - from).normalized * ShotForce,
            procCoefficient = 1f,
            damageType = DamageTypeCombo.GenericPrimary,
        };
        health.TakeDamage(info);
        // Raised by hand so on-hit effects run, as they do for the thrown cards.
        GlobalEventManager.instance.OnHitEnemy(info, health.gameObject);
        GlobalEventManager.instance.OnHitAll(info, health.gameObject);
        EffectManager.SimpleEffect(hitEffect, transform.position, Quaternion.identity, transmit: true);
        // The shot uses up the ball.
        Destroy(gameObject);
    }
}
