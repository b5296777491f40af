/*
 * Registers a non-stacking buff that borrows the Energized icon. While a body has it, the stat
 * hook adds 20% movement and attack speed and halves all skill cooldowns, and a war cry aura is
 * shown on it.
 */
using R2API;
using RoR2;
using GameAssetPathsBetter = RoR2BepInExPack.GameAssetPathsBetter;
using UnityEngine;

namespace CommandoDrone {
    static class EmpowerBuff {
        internal static BuffDef BuffDef;

        internal static void Init() {
            BuffDef energized = DroneSurvivor.Load<BuffDef>(GameAssetPathsBetter.RoR2_Base_EnergizedOnEquipmentUse.bdEnergized_asset);

            BuffDef = ScriptableObject.CreateInstance<BuffDef>();
            BuffDef.name = "bdCommandoDroneEmpower";
            BuffDef.iconSprite = energized.iconSprite;
            BuffDef.buffColor = new Color(1f, 0.75f, 0.2f);
            BuffDef.canStack = false;
            BuffDef.isDebuff = false;
            ContentAddition.AddBuffDef(BuffDef);

            // Called on every stat recalculation for every body; bodies without the buff return
            // early.
            RecalculateStatsAPI.GetStatCoefficients += (body, args) => {
                if (!body.HasBuff(BuffDef)) {
                    return;
                }
                args.moveSpeedMultAdd += 0.2f;
                args.attackSpeedMultAdd += 0.2f;
                // The multiplier is applied on top of other cooldown changes, so a 10 second
                // cooldown becomes 5 seconds.
                args.allSkills.cooldownMultiplier *= 0.5f;
            };

            TempVisualEffectAPI.AddTemporaryVisualEffect(
                DroneSurvivor.Load<GameObject>(GameAssetPathsBetter.RoR2_Base_TeamWarCry.TeamWarCryAura_prefab),
                body => body.HasBuff(BuffDef), false, "");
        }
    }
}
