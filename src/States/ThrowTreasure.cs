using EntityStates;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace CommandoDrone.States {
  public class ThrowTreasure : BaseSkillState {
    private const float BaseDuration = .4f;
    private const float HorizontalSpeed = 30;
    private const float MaxThrowDistance = 60;

    public override void OnEnter() {
      base.OnEnter();
      characterBody.SetAimTimer(2);
      Util.PlaySound("Play_commando_M2_grenade_throw", gameObject);
      if (!isAuthority) return;
      Ray aim = GetAimRay();
      // If the ray hits nothing within 60 units, the throw aims at the point at that distance
      // along the aim.
      Vector3 inaccurateTargetPosition = Util.CharacterRaycast(gameObject, aim, out RaycastHit hit, MaxThrowDistance,
        LayerIndex.CommonMasks.bullet, QueryTriggerInteraction.Ignore)
        ? hit.point
        : aim.GetPoint(MaxThrowDistance);
      Vector3 delta = inaccurateTargetPosition - aim.origin;
      Vector2 deltaX = new(delta.x, delta.z);
      // The floor on the distance keeps a straight-up or straight-down aim from dividing by zero.
      float flatDistance = Mathf.Max(deltaX.magnitude, .01f);
      // Flight time is the flat distance over horizontal speed, so 30 units of flat distance gives
      // 1 second.
      float initialYSpeed = Trajectory.CalculateInitialYSpeed(flatDistance / HorizontalSpeed, delta.y);
      // The horizontal speed is always 30, and the vertical part is whatever lands the arc on the
      // target.
      Vector3 direction = new(deltaX.x / flatDistance * HorizontalSpeed, initialYSpeed, deltaX.y / flatDistance * HorizontalSpeed);
      Quaternion rotation = Util.QuaternionSafeLookRotation(direction);
      
      ProjectileManager.instance.FireProjectile(new FireProjectileInfo {
        projectilePrefab = FakeTreasure.Prefab,
        position = aim.origin,
        rotation = rotation,
        owner = gameObject,
        damage = damageStat * 4,
        crit = RollCrit(),
        speedOverride = direction.magnitude,
        damageTypeOverride = DamageTypeCombo.GenericSecondary
      });
    }

    public override void FixedUpdate() {
      base.FixedUpdate();
      if (isAuthority && fixedAge >= BaseDuration / attackSpeedStat) outer.SetNextStateToMain();
    }

    public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
  }
}
