// Stand-in for the game's own entity states (not the real game): plain value holders, a shock, a drone's death fall, the drone gun and a plain flamethrower.
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace EntityStates
{
    // Stand-in only: the plain values the catalog puts on the game's states, and the asset keys they load.
    public static class GameStateValues
    {
        public const string MuzzleFlashKey = "RoR2/Base/Common/VFX/MuzzleflashStandard.prefab";
        public const string TracerKey = "RoR2/Base/Common/VFX/TracerStandard.prefab";
        public const string HitSparkKey = "RoR2/Base/Common/VFX/HitsparkStandard.prefab";
        public const string FlamethrowerEffectKey = "RoR2/Base/Drones/FlamethrowerEffect.prefab";
        public const string TazerProjectileKey = "RoR2/Base/Captain/TazerProjectile.prefab";
        public const string TwinRocketProjectileKey = "RoR2/Base/Drones/TwinRocketProjectile.prefab";
        public const string JunkProjectileKey = "RoR2/DLC3/Drones/JunkProjectile.prefab";
        public const string SwordImpactSoundKey = "RoR2/Base/Merc/nseSwordImpact.asset";

        public static GameObject Prefab(string key) => GameAssets.Load(key) as GameObject;

        static void Set<T>(Dictionary<Type, Action<EntityState>> table, Action<T> configure) where T : EntityState =>
            table[typeof(T)] = state => configure((T)state);

        // Applied by EntityStateCatalog.InstantiateState to a new state of exactly that type.
        public static readonly Dictionary<Type, Action<EntityState>> configurations = Build();

        static Dictionary<Type, Action<EntityState>> Build()
        {
            var table = new Dictionary<Type, Action<EntityState>>();
            Set<Merc.Assaulter2>(table, s =>
            {
                s.beginSwingSoundString = "Play_StandIn_SwordSwing";
                s.hitEffectPrefab = Prefab(HitSparkKey);
                s.impactSound = GameAssets.Load(SwordImpactSoundKey) as NetworkSoundEventDef;
            });
            Set<Drifter.BluntForceHit3>(table, s => s.beginSwingSoundString = "Play_StandIn_HeavySwing");
            Set<Bandit2.Weapon.FireSidearmResetRevolver>(table, s =>
            {
                s.attackSoundString = "Play_StandIn_RevolverFire";
                s.effectPrefab = Prefab(MuzzleFlashKey);
                s.force = 1500f;
                s.bulletRadius = 1f;
                s.tracerEffectPrefab = Prefab(TracerKey);
                s.hitEffectPrefab = Prefab(HitSparkKey);
            });
            Set<Bandit2.Weapon.FireShotgun2>(table, s =>
            {
                s.fireSoundString = "Play_StandIn_ShotgunFire";
                s.muzzleFlashPrefab = Prefab(MuzzleFlashKey);
                s.force = 200f;
                s.bulletRadius = 0.3f;
                s.tracerEffectPrefab = Prefab(TracerKey);
                s.hitEffectPrefab = Prefab(HitSparkKey);
            });
            Set<Toolbot.FireSpear>(table, s =>
            {
                s.fireSoundString = "Play_StandIn_SpearFire";
                s.muzzleFlashPrefab = Prefab(MuzzleFlashKey);
                s.force = 2000f;
                s.bulletRadius = 0.5f;
                s.tracerEffectPrefab = Prefab(TracerKey);
                s.hitEffectPrefab = Prefab(HitSparkKey);
            });
            Set<Toolbot.FireGrenadeLauncher>(table, s =>
            {
                s.attackSoundString = "Play_StandIn_GrenadeFire";
                s.effectPrefab = Prefab(MuzzleFlashKey);
            });
            Set<Drone.Command.CommandFireJunk>(table, s =>
            {
                s.projectilePrefab = Prefab(JunkProjectileKey);
                s.projectileSpeed = 40f;
                s.fireTime = 0.4f;
                s.effectPrefab = Prefab(MuzzleFlashKey);
                s.muzzleString = "Muzzle";
                s.fireSoundString = "Play_StandIn_JunkFire";
                s.force = 500f;
            });
            Set<Drone.DroneWeapon.Flamethrower>(table, s =>
            {
                s.flamethrowerEffectPrefab = Prefab(FlamethrowerEffectKey);
                s.maxDistance = 20f;
                s.baseFlamethrowerDuration = 3f;
                s.tickFrequency = 8f;
                s.totalDamageCoefficient = 10f;
            });
            return table;
        }
    }
}

namespace EntityStates.Merc
{
    /// <summary>
    /// Only carries the values the catalog sets; unlike the game's state, it has no attack logic of
    /// its own, so entering it swings, dashes and hits nothing.
    /// </summary>
    public class Assaulter2 : BaseState
    {
        public string beginSwingSoundString;
        public GameObject hitEffectPrefab;
        public NetworkSoundEventDef impactSound;
    }
}

namespace EntityStates.Drifter
{
    public class BluntForceHit3 : BaseState
    {
        public string beginSwingSoundString;
    }
}

namespace EntityStates.Bandit2.Weapon
{
    /// <summary>
    /// Like the other field-only states in this file, this state fires nothing when entered; in the
    /// game it shoots.
    /// </summary>
    public class FireSidearmResetRevolver : BaseState
    {
        public string attackSoundString;
        public GameObject effectPrefab;
        public float force;
        public float bulletRadius;
        public GameObject tracerEffectPrefab;
        public GameObject hitEffectPrefab;
    }

    public class FireShotgun2 : BaseState
    {
        public string fireSoundString;
        public GameObject muzzleFlashPrefab;
        public float force;
        public float bulletRadius;
        public GameObject tracerEffectPrefab;
        public GameObject hitEffectPrefab;
    }
}

namespace EntityStates.Toolbot
{
    public class FireSpear : BaseState
    {
        public string fireSoundString;
        public GameObject muzzleFlashPrefab;
        public float force;
        public float bulletRadius;
        public GameObject tracerEffectPrefab;
        public GameObject hitEffectPrefab;
    }

    public class FireGrenadeLauncher : BaseState
    {
        public string attackSoundString;
        public GameObject effectPrefab;
    }
}

namespace EntityStates.Drone.Command
{
    public class CommandFireJunk : BaseState
    {
        public GameObject projectilePrefab;
        public float projectileSpeed;
        // Share of the firing duration at which the junk is released.
        public float fireTime;
        public GameObject effectPrefab;
        public string muzzleString;
        public string fireSoundString;
        public float force;
    }
}

namespace EntityStates.Captain.Weapon
{
    /// <summary>
    /// The static values are set at class load from the stub's assets, but the state has no firing
    /// logic, so no projectile is ever launched from it.
    /// </summary>
    public class FireTazer : BaseState
    {
        public static string attackString = "Play_StandIn_TazerFire";
        public static GameObject muzzleflashEffectPrefab = GameStateValues.Prefab(GameStateValues.MuzzleFlashKey);
        public static GameObject projectilePrefab = GameStateValues.Prefab(GameStateValues.TazerProjectileKey);
        public static float force = 400f;
    }
}

namespace EntityStates.Drone.DroneWeapon
{
    public class FireTurret : BaseState
    {
        public static int bulletCount = 4;
        public static float durationBetweenShots = 0.1f;
        public static float baseDuration = 0.5f;
        public static string attackSoundString = "Play_StandIn_DroneGunFire";
        public static GameObject effectPrefab = GameStateValues.Prefab(GameStateValues.MuzzleFlashKey);
        public static float minSpread = 0f;
        public static float maxSpread = 1f;
        public static float damageCoefficient = 0.5f;
        public static float force = 100f;
        public static GameObject tracerEffectPrefab = GameStateValues.Prefab(GameStateValues.TracerKey);
        public static GameObject hitEffectPrefab = GameStateValues.Prefab(GameStateValues.HitSparkKey);

        // The drone gun: bulletCount shots, durationBetweenShots apart (all due shots catch up in a long step),
        // leaving when all are out and baseDuration has passed; both scaled by attack speed.
        public int bulletsFired;
        float interval, duration;

        public override void OnEnter()
        {
            base.OnEnter();
            interval = durationBetweenShots / attackSpeedStat;
            duration = baseDuration / attackSpeedStat;
            if (characterBody) characterBody.SetAimTimer(2f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            while (bulletsFired < bulletCount && fixedAge >= bulletsFired * interval) FireBullet();
            if (isAuthority && bulletsFired >= bulletCount && fixedAge >= duration) outer.SetNextStateToMain();
        }

        void FireBullet()
        {
            bulletsFired++;
            Util.PlaySound(attackSoundString, gameObject);
            if (effectPrefab) EffectManager.SimpleMuzzleFlash(effectPrefab, gameObject, "Muzzle", false);
            if (!isAuthority) return;
            var aimRay = GetAimRay();
            new BulletAttack
            {
                owner = gameObject,
                weapon = gameObject,
                origin = aimRay.origin,
                aimVector = aimRay.direction,
                minSpread = minSpread,
                maxSpread = maxSpread,
                damage = damageCoefficient * damageStat,
                force = force,
                tracerEffectPrefab = tracerEffectPrefab,
                hitEffectPrefab = hitEffectPrefab,
                muzzleName = "Muzzle",
                isCrit = RollCrit(),
                damageType = DamageTypeCombo.GenericPrimary,
            }.Fire();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }

    /// <summary>
    /// Holds values only; unlike the game's drone rocket state, entering it launches no rockets.
    /// </summary>
    public class FireTwinRocket : BaseState
    {
        public static GameObject muzzleEffectPrefab = GameStateValues.Prefab(GameStateValues.MuzzleFlashKey);
        public static GameObject projectilePrefab = GameStateValues.Prefab(GameStateValues.TwinRocketProjectileKey);
        public static float force = 1000f;
    }

    // Ticks of flame along the aim over the duration, each igniting by chance. The catalog configures the effect, range,
    // duration, tick rate and total damage (read in OnEnter, after a subclass set them); the rest are the class's own.
    public class Flamethrower : BaseState
    {
        public GameObject flamethrowerEffectPrefab;
        public float maxDistance;
        public float baseFlamethrowerDuration;
        public float tickFrequency;
        public float totalDamageCoefficient;
        public GameObject impactEffectPrefab = GameStateValues.Prefab(GameStateValues.HitSparkKey);
        public float force = 20f;
        public float radius = 1.5f;
        public float ignitePercentChance = 50f;
        public string muzzleString = "Muzzle";
        public string startAttackSoundString = "Play_StandIn_FlameStart";
        public string endAttackSoundString = "Play_StandIn_FlameEnd";

        public float duration;
        public int tickCount;
        public int ticksFired;
        float tickInterval;
        float tickDamageCoefficient;
        GameObject flameEffect;

        public override void OnEnter()
        {
            base.OnEnter();
            duration = baseFlamethrowerDuration / attackSpeedStat;
            tickCount = Mathf.Max(1, Mathf.RoundToInt(baseFlamethrowerDuration * tickFrequency));
            tickInterval = duration / tickCount;
            tickDamageCoefficient = totalDamageCoefficient / tickCount;
            Util.PlaySound(startAttackSoundString, gameObject);
            if (characterBody) characterBody.SetAimTimer(duration + 1f);
            if (flamethrowerEffectPrefab)
            {
                var muzzle = FindModelChild(muzzleString);
                flameEffect = UnityEngine.Object.Instantiate(flamethrowerEffectPrefab, muzzle ? muzzle : transform);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            while (ticksFired < tickCount && fixedAge >= ticksFired * tickInterval) FireTick();
            if (isAuthority && ticksFired >= tickCount && fixedAge >= duration) outer.SetNextStateToMain();
        }

        void FireTick()
        {
            ticksFired++;
            if (!isAuthority) return;
            var aimRay = GetAimRay();
            var ignite = Util.CheckRoll(ignitePercentChance, characterBody ? characterBody.master : null);
            new BulletAttack
            {
                owner = gameObject,
                weapon = gameObject,
                origin = aimRay.origin,
                aimVector = aimRay.direction,
                minSpread = 0f,
                maxSpread = 0f,
                damage = tickDamageCoefficient * damageStat,
                force = force,
                muzzleName = muzzleString,
                hitEffectPrefab = impactEffectPrefab,
                isCrit = RollCrit(),
                radius = radius,
                maxDistance = maxDistance,
                smartCollision = true,
                damageType = new DamageTypeCombo(ignite ? DamageType.IgniteOnHit : DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Secondary),
            }.Fire();
        }

        public override void OnExit()
        {
            Util.PlaySound(endAttackSoundString, gameObject);
            if (flameEffect) UnityEngine.Object.Destroy(flameEffect);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }
}

namespace EntityStates
{
    // A shocked body: no moving or acting for shockDuration, then back to its main state.
    public class ShockState : BaseState
    {
        public float shockDuration;

        public override void OnEnter()
        {
            base.OnEnter();
            if (rigidbodyMotor) rigidbodyMotor.moveVector = Vector3.zero;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && fixedAge >= shockDuration) outer.SetNextStateToMain();
        }

        // A newer shock (or anything stronger) takes over.
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Pain;
    }
}

namespace EntityStates.Drone
{
    // Drops the drone until it hits the world (or the fall times out), then OnImpactServer and the body goes.
    public class DeathState : BaseState
    {
        public float maxFallDuration = 4f;
        public float impactDistance = 0.75f;
        public bool impacted;

        public override void OnEnter()
        {
            base.OnEnter();
            var motor = rigidbodyMotor;
            if (motor)
            {
                motor.moveVector = Vector3.zero;
                motor.enabled = false;
            }
            var rigid = GetComponent<Rigidbody>();
            if (rigid)
            {
                rigid.isKinematic = false;
                rigid.useGravity = true;
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (impacted || !transform) return;
            var rigid = GetComponent<Rigidbody>();
            var velocity = rigid ? rigid.velocity : Vector3.down;
            var direction = velocity.sqrMagnitude > 1e-4f ? velocity.normalized : Vector3.down;
            var reach = velocity.magnitude * Time.fixedDeltaTime + impactDistance;
            if (Physics.Raycast(transform.position, direction, out var hit, reach, (int)LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                Impact(hit.point);
            else if (rigid && Touching(rigid, direction, velocity.magnitude * Time.fixedDeltaTime + 0.05f, out var point))
                Impact(point);
            else if (fixedAge >= maxFallDuration)
                Impact(transform.position);
        }

        // The hull itself meets the world (a long hull can land on an end, far from the ray under its centre).
        static bool Touching(Rigidbody rigid, Vector3 direction, float reach, out Vector3 point)
        {
            foreach (var touch in rigid.SweepTestAll(direction, reach, QueryTriggerInteraction.Ignore))
            {
                if (touch.collider.gameObject.layer != LayerIndex.world.intVal) continue;
                point = touch.collider.ClosestPoint(rigid.position);
                return true;
            }
            point = default;
            return false;
        }

        void Impact(Vector3 contactPoint)
        {
            impacted = true;
            var body = gameObject;
            OnImpactServer(contactPoint);
            if (body) UnityEngine.Object.Destroy(body);
        }

        // Runs the subscribers of On.EntityStates.Drone.DeathState.OnImpactServer around the state's own impact.
        public void OnImpactServer(Vector3 contactPoint) =>
            global::On.EntityStates.Drone.DeathState.RunOnImpactServer(this, contactPoint, (self, point) => self.OnImpactServerOriginal(point));

        // The state's own impact: the stand-in leaves nothing behind.
        public virtual void OnImpactServerOriginal(Vector3 contactPoint) { }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}
