/*
 * Throws a FakeTreasure projectile in an arc that lands where the aim ray hits, or 60 units along
 * the ray when nothing is hit. The authority fixes horizontal speed at 30 and solves for the
 * vertical launch speed from the resulting flight time. It fires with the combined velocity's
 * magnitude as the speed override. The state lasts 0.4 s divided by attack speed.
 */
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
      Vector3 target = Util.CharacterRaycast(gameObject, aim, out RaycastHit hit, MaxThrowDistance,
        LayerIndex.CommonMasks.bullet, QueryTriggerInteraction.Ignore)
        ? hit.point
        : aim.GetPoint(MaxThrowDistance);
      // Example: a level target 30 units away gives a flight time of 1 s. The velocity is then 30
      // along the flat direction plus whatever vertical speed Trajectory returns for 1 s and zero
      // rise.
      Vector3 delta = target - aim.origin;
      Vector2 flatDelta = new(delta.x, delta.z);
      // Keeps the divisions below finite when the target lies straight above or below, leaving the
      // horizontal velocity near zero.
      float flatDistance = Mathf.Max(flatDelta.magnitude, .01f);
      float initialYSpeed = Trajectory.CalculateInitialYSpeed(flatDistance / HorizontalSpeed, delta.y);
      Vector3 velocity = new(flatDelta.x / flatDistance * HorizontalSpeed, initialYSpeed, flatDelta.y / flatDistance * HorizontalSpeed);
      
      ProjectileManager.instance.FireProjectile(new FireProjectileInfo {
        projectilePrefab = FakeTreasure.Prefab,
        position = aim.origin,
        rotation = Util.QuaternionSafeLookRotation(velocity),
        owner = gameObject,
        damage = damageStat * FakeTreasure.DamageCoefficient,
        crit = RollCrit(),
        speedOverride = velocity.magnitude,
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
