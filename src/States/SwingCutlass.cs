/*
 * Melee swing state that reuses Merc's Assaulter2 hit effect and sounds for an overlap attack on
 * the "Cutlass" hitbox. After a wind-up scaled by attack speed, the authority lunges along the aim
 * ray and fires the overlap on each fixed tick of the swing window. Arm lunging is toggled on
 * every client.
 */
using EntityStates;
using EntityStates.Merc;
using RoR2;
using RoR2.Audio;
using UnityEngine;
using UnityEngine.Networking;

namespace CommandoDrone.States {
  public class SwingCutlass : BaseSkillState {
    /// <summary>
    /// Shared instance, created on first entry and used only to read its effect and sound fields.
    /// </summary>
    private static Assaulter2 merc;
    
    public const float DamageCoefficient = 3;
    public const float Reach = 7;
    public const float Cooldown = 1.2f;
    
    private const float BaseDuration = .8f;
    private const float WindUp = .3f;
    private const float SwingTime = .15f;
    private const float HoldTime = .25f;
    private const float LungeSpeed = 16;

    private OverlapAttack attack;
    private ArmAimer arms;
    private float duration;
    private bool swung;

    public override void OnEnter() {
      base.OnEnter();
      if (merc == null) merc = (Assaulter2) EntityStateCatalog.InstantiateState(typeof(Assaulter2));
      duration = BaseDuration / attackSpeedStat;
      Transform model = GetModelTransform();
      arms = model ? model.GetComponentInChildren<ArmAimer>() : null;
      
      attack = InitMeleeOverlap(DamageCoefficient, merc.hitEffectPrefab, model, "Cutlass");
      attack.damageType = DamageTypeCombo.GenericPrimary;
      attack.impactSound = merc.impactSound ? merc.impactSound.index : NetworkSoundEventIndex.Invalid;
    }

    public override void FixedUpdate() {
      base.FixedUpdate();
      // Only the wind-up scales with attack speed. At speed 1 the duration is 0.8 s, so the swing
      // starts at 0.24 s, hits until 0.39 s, and the arms reset at 0.64 s. At speed 2 the state
      // ends at 0.4 s, before that reset.
      if (!swung && fixedAge >= duration * WindUp) {
        swung = true;
        if (arms) arms.lunging = true;
        Util.PlaySound(merc.beginSwingSoundString, gameObject);
      }
      if (arms && fixedAge >= duration * WindUp + SwingTime + HoldTime) arms.lunging = false;
      if (!isAuthority) return;
      if (swung && fixedAge < duration * WindUp + SwingTime) {
        if (rigidbodyMotor) rigidbodyMotor.rigid.velocity = GetAimRay().direction * LungeSpeed;
        attack.Fire();
      }
      if (fixedAge >= duration) outer.SetNextStateToMain();
    }

    public override void OnExit() {
      // Needed because the state can end or be interrupted before the hold time has passed.
      if (arms) arms.lunging = false;
      base.OnExit();
    }

    public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
  }
}
