/*
 * Toggles between an offensive and a defensive stance, choosing offensive whenever the body lacks
 * CoachSurvivor's offensive buff. On entry, every client plays the sound and arm lunge, the
 * authority spawns the matching blast effect, and the server passes the chosen play to the
 * master's WingmenPassive. The state ends after half a second.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace CommandoDrone.States {
  public class TacticalSwitch : BaseSkillState {
    public const float Cooldown = 10;
    
    public const float OffensiveDamageDealt = .25f;
    public const float OffensiveDamageTaken = .35f;
    public const float OffensiveHealingPenalty = .5f;

    public const float DefensiveDamageTaken = .25f;
    public const float DefensiveDamageDealt = .3f;
    public const float HealPerSecond = .02f;

    private const float Duration = .5f;
    private const float BlastSize = 10;
    private const string Sound = "Play_teamWarCry_activate";
    
    private ArmAimer arms;

    public override void OnEnter() {
      base.OnEnter();
      // Decided from the buffs present at entry, so a body with neither buff also goes offensive.
      bool goOffensive = !characterBody.HasBuff(CoachSurvivor.OffensiveBuff);
      Util.PlaySound(Sound, gameObject);
      Transform model = GetModelTransform();
      arms = model ? model.GetComponentInChildren<ArmAimer>() : null;
      if (arms) arms.lunging = true;
      if (isAuthority)
        EffectManager.SpawnEffect(goOffensive ? CoachSurvivor.OffensiveBlast : CoachSurvivor.DefensiveBlast,
          new EffectData {
            origin = characterBody.corePosition,
            scale = BlastSize
          }, true);
      // Only the server sets the play, so the change is applied once rather than on each client.
      if (NetworkServer.active)
        characterBody.master.GetComponent<WingmenPassive>()
          ?.SetPlay(goOffensive ? CoachSurvivor.Play.Offensive : CoachSurvivor.Play.Defensive);
    }

    public override void FixedUpdate() {
      base.FixedUpdate();
      if (isAuthority && fixedAge >= Duration) outer.SetNextStateToMain();
    }

    public override void OnExit() {
      if (arms) arms.lunging = false;
      base.OnExit();
    }

    /// <summary>
    /// Ordinary skill-priority states cannot cut the switch short.
    /// </summary>
    public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
  }
}
