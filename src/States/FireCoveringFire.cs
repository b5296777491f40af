/*
 * Fires a missile volley as a skill state. On entry, the authority instance launches one missile
 * from the user and one from each of its drone minions, then returns straight to the main state.
 */
using EntityStates;
using RoR2;
using RoR2BepInExPack.GameAssetPathsBetter;
using System.Linq;
using UnityEngine;

namespace CommandoDrone.States
{
    public class FireCoveringFire : BaseSkillState
    {
        static readonly GameObject missilePrefab = DroneSurvivor.Load<GameObject>(RoR2_Base_Common.MissileProjectile_prefab);
        public const float DamageCoefficient = 3f;

        public override void OnEnter()
        {
            base.OnEnter();

            // Only the authority instance launches missiles and leaves the state.
            if (isAuthority)
            {
                Launch(characterBody);

                // Null minions and non-drone minions are skipped.
                foreach (var b in characterBody.GetMinionBodies())
                    if (b && b.IsDrone)
                        Launch(b);

                outer.SetNextStateToMain();
            }
        }

        /// <summary>
        /// The user is the owner of every missile, including those from drones. Each missile starts
        /// one body radius above the source's core. Damage is the user's damage stat times 3, and
        /// crit is rolled once per missile.
        /// </summary>
        void Launch(CharacterBody from) 
            => MissileUtils.FireMissile(from.corePosition + Vector3.up * from.radius, characterBody, default, null, damageStat * DamageCoefficient, RollCrit(), missilePrefab, DamageColorIndex.Default, false);

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }
}
