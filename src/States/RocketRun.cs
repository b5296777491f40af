/*
 * Dash state built on BombDash that uses missiles as its payload. It reports three payloads to the
 * base and fires one missile from this body on each Release. On entry, the authority also fires
 * one missile from each minion drone body.
 */
using RoR2;
using UnityEngine;
using static RoR2BepInExPack.GameAssetPathsBetter.RoR2_Base_Common;

namespace CommandoDrone.States {
  public class RocketRun : BombDash {
    private static readonly GameObject missilePrefab = DroneSurvivor.Load<GameObject>(MissileProjectile_prefab);

    public const int RocketCount = 3;
    public const float DamageCoefficient = 3;

    protected override int PayloadCount => RocketCount;

    public override void OnEnter() {
      base.OnEnter();
      if (!isAuthority) return;
      foreach (var drone in characterBody.GetMinionBodies())
        if (drone && drone.IsDrone)
          Launch(drone);
    }

    protected override void Release() => Launch(characterBody);

    /// <summary>
    /// Spawns just above the source's core, but this body is always the owner and supplies the
    /// damage stat.
    /// </summary>
    private void Launch(CharacterBody from) =>
      MissileUtils.FireMissile(from.corePosition + Vector3.up * from.radius, characterBody, default,
        null, damageStat * DamageCoefficient, RollCrit(), missilePrefab);
  }
}
