/*
 * Builds the Coach HAT-TRICK survivor from a cloned gunner drone body: it swaps in a custom model,
 * adds dash-trail anchor points, builds two boomerang tactics-board projectiles, creates a pair of
 * team buffs and four skills, then registers the survivor and its text. Init is the single entry
 * point and its order matters: the model must be applied before trail points and board meshes are
 * looked up by name, and the HuntressTracker must be on the body before the tracking secondary is
 * used. The static prefab, projectile, blast and buff fields are filled once here and read
 * afterwards by the state classes and hooks.
 */
using EntityStates;
using R2API;
using RoR2;
using RoR2.Skills;
using System;
using System.Linq;
using UnityEngine;
using RoR2BepInExPack.GameAssetPathsBetter;
using GameAssetPathsBetter = RoR2BepInExPack.GameAssetPathsBetter;

namespace CommandoDrone
{
    /// <summary>
    /// Coach HAT-TRICK. Thirty years on the touchline. Drives Wingmen's team picks and can switch whether
    /// the whole team plays Offensively or Defensively.
    /// </summary>
    internal static class CoachSurvivor
    {
        internal const string Prefix = "WELDETOR_COMMANDODRONE_COACH_";

        private const string Name = "Coach HAT-TRICK";

        private const float BoardReach = 7f;
        internal const string BoardPartPrefix = "BoardBlade";
        private const float BoardSize = 1.6f;
        private const float BigBoardSize = 2.4f;
        private const float BoardHitBoxScale = 1.5f;
        private const float BoardTurnTime = 0.15f;
        private const float BoardTumbleDegreesPerSecond = 900f;

        internal static GameObject BodyPrefab;
        internal static GameObject Board;
        internal static GameObject BigBoard;
        internal static GameObject OffensiveBlast;
        internal static GameObject DefensiveBlast;
        internal static BuffDef OffensiveBuff;
        internal static BuffDef DefensiveBuff;

        private static readonly Color CoatColor = new Color(0.76f, 0.66f, 0.47f);
        private static readonly Color OffensiveRed = new Color(1f, 0.2f, 0.1f);
        private static readonly Color DefensiveBlue = new Color(0.2f, 0.5f, 1f);

        /// <summary>
        /// Fills every static field in one pass; calling it twice would clone a second body and add
        /// the stat and damage hooks again.
        /// </summary>
        internal static void Init()
        {
            BodyPrefab = PrefabAPI.InstantiateClone(DroneSurvivor.Load<GameObject>(
                GameAssetPathsBetter.RoR2_DLC3_Drones.DTGunnerDroneBody_prefab), "CoachHatTrickBody", true);
            Sprite icon = CustomModel.CreateSkinIcon(CoatColor, new Color(0.15f, 0.3f, 0.2f),
                    new Color(0.2f, 0.25f, 0.4f), new Color(0.92f, 0.9f, 0.84f));
            CustomModel.Apply(BodyPrefab, "Coach Drone", icon, 1f);
            // The ArmAimer only exists once CustomModel.Apply has replaced the model, so these two
            // lines must stay after it; the lunge angle is tied to BoardBash.SwingAngle so one
            // constant drives both.
            BodyPrefab.GetComponent<ModelLocator>().modelTransform.GetComponentInChildren<ArmAimer>().maxAimAngle = 0f;
            BodyPrefab.GetComponent<ModelLocator>().modelTransform.GetComponentInChildren<ArmAimer>().lungeAngle = States.BoardBash.SwingAngle;
            DroneSurvivor.SetupBody(BodyPrefab, Prefix, "texIconCoachDrone");
            PirateSurvivor.AddCutlassHitBox(BodyPrefab, 3.5f, Vector3.one * 7f);
            AddTrailPoints();
            PirateSurvivor.AddDashTrails(BodyPrefab);
            CreateBoards();
            BodyPrefab.AddComponent<States.BoardBash.Combo>();
            // The secondary uses a HuntressTrackingSkillDef, which finds its target through this
            // component, so the tracker's reach is kept equal to ComplainToRef.Range with a 30
            // degree cone.
            HuntressTracker tracker = BodyPrefab.AddComponent<HuntressTracker>();
            tracker.maxTrackingDistance = States.ComplainToRef.Range;
            tracker.maxTrackingAngle = 30f;
            CreateBuffs();
            SetupSkills();

            SurvivorDef def = DroneSurvivor.CreateSurvivor(BodyPrefab, "CoachHatTrick", Prefix);
            def.primaryColor = CoatColor;
            def.desiredSortPosition = 102f;
            // The variant entry is only added when the compatibility layer reports itself enabled;
            // otherwise the survivor stands alone.
            if (SurvariantsCompat.Enabled)
            {
                SurvariantsCompat.AddVariant(def, Name, "Gen. HARD-HAT's memory banks got mixed up with " +
                        "thirty years of match footage.", icon, CoatColor);
            }

            AddLanguage();
        }

        /// <summary>
        /// Places three empty anchor transforms for the dash trails: one at the centre of the board
        /// face and two at the lower front corners of the coat. First throws if the model lacks a
        /// "BoardBladeFace" or "Coat" part.
        /// </summary>
        private static void AddTrailPoints()
        {
            Transform body = BodyPrefab.transform;
            Transform[] parts = BodyPrefab.GetComponent<ModelLocator>().modelTransform.GetComponentsInChildren<Transform>(true);
            Transform face = parts.First(t => t.name == "BoardBladeFace");
            Transform coat = parts.First(t => t.name == "Coat");

            // Mesh bounds are in the mesh's own space, so the centre is turned into a world
            // position before it is handed to AddPoint.
            AddPoint(face, "DashTrailBoard", face.TransformPoint(face.GetComponent<MeshFilter>().sharedMesh.bounds.center));
            Bounds hem = coat.GetComponent<MeshFilter>().sharedMesh.bounds;
            // Builds all eight corners of the coat's mesh bounds and converts each into body-local
            // space, so the coat's rotation and scale are taken into account before picking
            // extremes.
            Vector3[] corners = new[] { hem.min.x, hem.max.x }.SelectMany(
                x => new[] { hem.min.y, hem.max.y }.SelectMany(
                y => new[] { hem.min.z, hem.max.z }.Select(
                z => body.InverseTransformPoint(coat.TransformPoint(new Vector3(x, y, z)))))).ToArray();
            // Lowest y and largest z give the bottom front edge; e.g. body-local corners spanning
            // x -0.4..0.4, y 0.1..1.2, z -0.3..0.5 put the left point at (-0.4, 0.1, 0.5) and the
            // right at (0.4, 0.1, 0.5).
            float low = corners.Min(c => c.y);
            float front = corners.Max(c => c.z);
            AddPoint(coat, "DashTrailCoatLeft", body.TransformPoint(new Vector3(corners.Min(c => c.x), low, front)));
            AddPoint(coat, "DashTrailCoatRight", body.TransformPoint(new Vector3(corners.Max(c => c.x), low, front)));
        }

        /// <summary>
        /// Parents first without keeping world position, then sets the world position, so the point
        /// lands exactly at the given spot and its local offset follows the parent from then on.
        /// </summary>
        private static void AddPoint(Transform parent, string name, Vector3 position)
        {
            Transform point = new GameObject(name).transform;
            point.SetParent(parent, false);
            point.position = position;
        }

        /// <summary>
        /// The two boards differ only in size and hit effect; BigBoard uses the larger 2.4 size
        /// against the regular 1.6.
        /// </summary>
        private static void CreateBoards()
        {
            Board = CreateBoard("CoachHatTrickBoard", BoardSize,
                DroneSurvivor.Load<GameObject>(GameAssetPathsBetter.RoR2_Base_Commando.OmniExplosionVFXFMJ_prefab));
            BigBoard = CreateBoard("CoachHatTrickBigBoard", BigBoardSize,
                DroneSurvivor.Load<GameObject>(GameAssetPathsBetter.RoR2_Base_Common_VFX.OmniExplosionVFX_prefab));
        }

        /// <summary>
        /// Turns a generic projectile into a returning board: the straight-flight and
        /// explode-on-impact components are removed, colliders become triggers so the board passes
        /// through targets, and damage comes from an overlap hitbox instead.
        /// </summary>
        private static GameObject CreateBoard(string name, float size, GameObject hitEffect)
        {
            GameObject board = GalleyProjectiles.Create(name, BoardModel(), size, false, 0f,
                    hitEffect, BoardTumbleDegreesPerSecond);
            // DestroyImmediate removes the components now rather than at end of frame, so they are
            // gone from the prefab before the boomerang logic is added.
            UnityEngine.Object.DestroyImmediate(board.GetComponent<RoR2.Projectile.ProjectileImpactExplosion>());
            UnityEngine.Object.DestroyImmediate(board.GetComponent<RoR2.Projectile.ProjectileSimple>());
            foreach (Collider collider in board.GetComponentsInChildren<Collider>(true))
            {
                collider.isTrigger = true;
            }

            RoR2.Projectile.BoomerangProjectile boomerang = board.AddComponent<RoR2.Projectile.BoomerangProjectile>();
            boomerang.travelSpeed = States.BoardBash.ThrowSpeed;
            // With charge at 0.1, distanceMultiplier is Range / ThrowSpeed / 0.1, so charge times
            // distanceMultiplier reduces to Range / ThrowSpeed, the time needed to cover Range at
            // ThrowSpeed; e.g. Range 20 and speed 40 give a multiplier of 5 and a product of 0.5.
            boomerang.charge = 1f / 10f;
            boomerang.distanceMultiplier = States.BoardBash.Range / States.BoardBash.ThrowSpeed / boomerang.charge;
            boomerang.transitionDuration = BoardTurnTime;
            boomerang.shouldChargeEffectDamage = false;
            boomerang.canHitWorld = true;
            boomerang.impactSpark = hitEffect;

            Transform hitBoxTransform = new GameObject("BoardHitBox").transform;
            hitBoxTransform.SetParent(board.transform, false);
            // HitBox size comes from its transform's scale, so the box is 1.5 times the board
            // size: 2.4 for the regular board and 3.6 for the big one.
            hitBoxTransform.localScale = Vector3.one * size * BoardHitBoxScale;
            HitBoxGroup hitBoxGroup = board.AddComponent<HitBoxGroup>();
            hitBoxGroup.groupName = "Board";
            hitBoxGroup.hitBoxes = new[] { hitBoxTransform.gameObject.AddComponent<HitBox>() };
            // The overlap attack hits with the boxes of the HitBoxGroup on the same object, at the
            // projectile's full damage.
            RoR2.Projectile.ProjectileOverlapAttack attack = board.AddComponent<RoR2.Projectile.ProjectileOverlapAttack>();
            attack.damageCoefficient = 1f;
            attack.impactEffect = hitEffect;

            board.AddComponent<CommandoDrone.States.BoardBash.Flight>();
            return board;
        }

        /// <summary>
        /// Extracts only the renderers named with BoardPartPrefix from a fresh copy of the coach
        /// model and regroups them under a new root centred on their combined bounds and scaled to
        /// unit size. If no renderer matches, parts[0] throws.
        /// </summary>
        private static GameObject BoardModel()
        {
            GameObject model = CustomModel.InstantiateModel("Coach Drone");
            Renderer[] parts = model.GetComponentsInChildren<Renderer>(true).Where(
                    r => r.name.StartsWith(BoardPartPrefix)).ToArray();
            Bounds bounds = parts[0].bounds;
            foreach (Renderer part in parts)
            {
                bounds.Encapsulate(part.bounds);
            }
            GameObject board = new GameObject("Tactics Board");
            // The root is placed at the combined centre before reparenting, and reparenting keeps
            // world positions, so each part's local offset is measured from that centre.
            board.transform.position = bounds.center;
            foreach (Renderer part in parts)
            {
                part.transform.SetParent(board.transform, true);
            }
            // Moving the root back to the origin afterwards leaves the board centred on its own
            // pivot.
            board.transform.position = Vector3.zero;
            // Dividing by the largest extent makes the longest side one unit; e.g. bounds of 0.5 x
            // 0.8 x 0.1 give a scale of 1.25.
            board.transform.localScale = Vector3.one / Mathf.Max(bounds.size.x, bounds.size.y, bounds.size.z);
            // The board parts were already moved out of the model, so destroying the rest of it
            // leaves them intact.
            UnityEngine.Object.Destroy(model);
            return board;
        }

        /// <summary>
        /// Creates the coloured blast effects and the two team buffs, then installs global hooks
        /// that apply each buff's effects to any body carrying it.
        /// </summary>
        private static void CreateBuffs()
        {
            Texture2D plain = Referee.PlainRamp();
            // Each blast uses the play colour at full strength and a 0.7 scaled copy as its second
            // colour.
            OffensiveBlast = RumCask.CreateExplosion("CoachHatTrickOffensiveBlast", OffensiveRed, OffensiveRed * 0.7f, plain);
            DefensiveBlast = RumCask.CreateExplosion("CoachHatTrickDefensiveBlast", DefensiveBlue, DefensiveBlue * 0.7f, plain);

            OffensiveBuff = CreateBuff("bdCoachHatTrickOffensive", OffensiveRed);
            DefensiveBuff = CreateBuff("bdCoachHatTrickDefensive", DefensiveBlue);

            // Damage dealt is adjusted additively through damageMultAdd, and the offensive buff
            // also halves total regen here.
            RecalculateStatsAPI.GetStatCoefficients += (body, args) =>
            {
                if (body.HasBuff(OffensiveBuff))
                {
                    args.damageMultAdd += States.TacticalSwitch.OffensiveDamageDealt;
                    args.regenTotalMult *= 0.5f;
                }
                if (body.HasBuff(DefensiveBuff))
                {
                    args.damageMultAdd -= States.TacticalSwitch.DefensiveDamageDealt;
                }
            };
            // Only non-regen healing is halved in this hook; regen is already halved by the stat
            // hook above, so the two together cover both sources.
            On.RoR2.HealthComponent.Heal += (orig, self, amount, procChainMask, nonRegen) =>
                orig(self, nonRegen && self.body && self.body.HasBuff(OffensiveBuff) ? amount * 0.5f : amount, procChainMask, nonRegen);
            // Incoming damage is scaled before the original method runs; e.g. 100 damage becomes
            // 135 under Offensive and 75 under Defensive, and a body holding both buffs takes
            // 101.25.
            On.RoR2.HealthComponent.TakeDamageProcess += (orig, self, damageInfo) =>
            {
                if (self.body && self.body.HasBuff(OffensiveBuff))
                {
                    damageInfo.damage *= 1.35f;
                }
                if (self.body && self.body.HasBuff(DefensiveBuff))
                {
                    damageInfo.damage *= 0.75f;
                }
                orig(self, damageInfo);
            };
        }

        /// <summary>
        /// Shows the defensive icon while the owner has the offensive buff and the normal icon
        /// otherwise, so the icon matches the play the next use switches to.
        /// </summary>
        internal sealed class TacticsSkillDef : SkillDef
        {
            internal Sprite defensiveIcon;
            public override Sprite GetCurrentIcon([JetBrains.Annotations.NotNull] GenericSkill skillSlot)
            {
                // The characterBody check covers a skill slot with no body, which falls back to
                // the default icon.
                return skillSlot.characterBody && skillSlot.characterBody.HasBuff(OffensiveBuff)
                    ? defensiveIcon : icon;
            }
        }

        /// <summary>
        /// Both buffs reuse the energized buff's icon and are told apart only by buffColor; they do
        /// not stack and are registered through ContentAddition.
        /// </summary>
        private static BuffDef CreateBuff(string name, Color color)
        {
            BuffDef buff = ScriptableObject.CreateInstance<BuffDef>();
            buff.name = name;
            buff.iconSprite = DroneSurvivor.Load<BuffDef>(GameAssetPathsBetter.RoR2_Base_EnergizedOnEquipmentUse.bdEnergized_asset).iconSprite;
            buff.buffColor = color;
            buff.canStack = false;
            buff.isDebuff = false;
            ContentAddition.AddBuffDef(buff);
            return buff;
        }

        internal enum Play
        {
            None,
            Offensive,
            Defensive
        }

        /// <summary>
        /// The cloned body arrives with the source drone's skills, so those are removed before the
        /// four coach skills and the passive are added.
        /// </summary>
        private static void SetupSkills()
        {
            ContentAddition.AddEntityState<CommandoDrone.States.BoardBash>(out _);
            ContentAddition.AddEntityState<CommandoDrone.States.ComplainToRef>(out _);
            ContentAddition.AddEntityState<CommandoDrone.States.HardTackle>(out _);
            ContentAddition.AddEntityState<CommandoDrone.States.TacticalSwitch>(out _);

            foreach (GenericSkill generic in BodyPrefab.GetComponents<GenericSkill>())
            {
                // DestroyImmediate clears the old GenericSkill components at once, so the slots
                // added below are the only ones left on the prefab.
                UnityEngine.Object.DestroyImmediate(generic);
            }
            SkillLocator locator = BodyPrefab.GetComponent<SkillLocator>();

            locator.passiveSkill = new SkillLocator.PassiveSkill
            {
                enabled = true,
                skillNameToken = Prefix + "PASSIVE_NAME",
                skillDescriptionToken = Prefix + "PASSIVE_DESCRIPTION",
                icon = DroneSurvivor.Load<Sprite>(GameAssetPathsBetter.RoR2_DLC3_Drone_Tech.texDTGunnerDroneIcon_png_texDTGunnerDroneIcon_)
            };
            WingmenPassive.AddDroneRows(BodyPrefab, WingmenPassive.CoachPicks);

            SkillDef board = DroneSurvivor.CreateSkillDef("COACH_PRIMARY", typeof(CommandoDrone.States.BoardBash), "Weapon", 0f,
                    DroneSurvivor.Load<SkillDef>(GameAssetPathsBetter.RoR2_Base_Huntress.HuntressBodyGlaive_asset).icon,
                    ScriptableObject.CreateInstance<CommandoDrone.States.BoardBash.BoardSkillDef>());
            // With mustKeyPress off, holding the button keeps throwing, and priority Any lets the
            // throw be interrupted by any other state.
            board.mustKeyPress = false;
            board.interruptPriority = InterruptPriority.Any;
            locator.primary = DroneSurvivor.AddSkill(BodyPrefab, "Primary", board);

            // HuntressTrackingSkillDef relies on the HuntressTracker added in Init to supply its
            // target.
            SkillDef complain = DroneSurvivor.CreateSkillDef("COACH_SECONDARY", typeof(CommandoDrone.States.ComplainToRef), "Special",
                    States.ComplainToRef.Cooldown, DroneSurvivor.Load<SkillDef>(GameAssetPathsBetter.RoR2_Base_Drones.Drone1BodyGun_asset).icon,
                    ScriptableObject.CreateInstance<HuntressTrackingSkillDef>());
            locator.secondary = DroneSurvivor.AddSkill(BodyPrefab, "Secondary", complain);

            locator.utility = DroneSurvivor.AddSkill(BodyPrefab, "Utility",
                    DroneSurvivor.CreateSkillDef("COACH_UTILITY", typeof(CommandoDrone.States.HardTackle), "Body", States.HardTackle.Cooldown,
                        DroneSurvivor.Load<SkillDef>(GameAssetPathsBetter.RoR2_Base_Toolbot.ToolbotBodyToolbotDash_asset).icon));

            // The cast holds only if CreateSkillDef returns the TacticsSkillDef instance passed as
            // its last argument.
            TacticsSkillDef tactics = (TacticsSkillDef)DroneSurvivor.CreateSkillDef("COACH_SPECIAL", typeof(CommandoDrone.States.TacticalSwitch), "Special",
                    States.TacticalSwitch.Cooldown, IconSprite("texSkillOffensivePlay"), ScriptableObject.CreateInstance<TacticsSkillDef>());
            tactics.defensiveIcon = IconSprite("texSkillDefensivePlay");
            // Marking the switch as non-combat keeps using it from counting as a combat action.
            tactics.isCombatSkill = false;
            locator.special = DroneSurvivor.AddSkill(BodyPrefab, "Special", tactics);
        }

        /// <summary>
        /// Wraps the whole texture in a sprite pivoted at its centre.
        /// </summary>
        private static Sprite IconSprite(string textureName)
        {
            Texture2D texture = CustomModel.LoadTexture(textureName);
            return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
        }

        /// <summary>
        /// Registers the display strings under Prefix-based tokens; numbers are read from the state
        /// constants, and the ":0%" format multiplies by 100, so 0.35 shows as 35%.
        /// </summary>
        private static void AddLanguage()
        {
            LanguageAPI.Add(Prefix + "NAME", Name);
            LanguageAPI.Add(Prefix + "SUBTITLE", "Thirty Years on the Touchline");
            LanguageAPI.Add(Prefix + "DESCRIPTION", "Coach HAT-TRICK is an old Transport drone in a long coat. " +
                "Years upon years of match footage have made him a tactical genius, but a disagreeable one at best." +
                "<style=cSub>\r\n\r\n" +
                "< ! > Tactical Toss throws his tactics board at enemies, returning to him and hitting again. Its range is short, so be careful not to get too close.\r\n\r\n" +
                "< ! > Complain to the Ref sets up big hits; it makes the marked enemy take double damage from the next 3 attacks.\r\n\r\n" +
                "< ! > Hard Tackle passes through enemies, so it gets you out of a crowd as well as into one.\r\n\r\n" +
                "< ! > Tactical Switch affects your whole team and lasts until you switch again. Watch the icon to see which play is next.</style>\r\n");
            LanguageAPI.Add(Prefix + "LORE", "\"Why is that Transport drone wearing a coat?\"\n\n\"It found the " +
                    "match archive. Every game anyone ever filmed.\"\n\n\"And the moustache?\"\n\n\"It just... grew " +
                    "it... Started smoking cigars too. Now it stands on the line shouting at the other drones.\"\n\n" +
                    "\"Does it help?\"\n\n\"They've started tracking back.\"");
            LanguageAPI.Add(Prefix + "OUTRO_FLAVOR", "..and so it left, already planning next season.");
            LanguageAPI.Add(Prefix + "OUTRO_FAILURE", "..and so it vanished, sacked at last.");
            LanguageAPI.Add(Prefix + "PASSIVE_NAME", "Starting Lineup");
            // The passive text is chosen from the experimental setting when Init runs, so it only
            // reflects a changed setting after a restart.
            LanguageAPI.Add(Prefix + "PASSIVE_DESCRIPTION",
                (CommandoDronePlugin.ExperimentalContent.Value
                ? "Field your team: two picks of a pair of <style=cIsUtility>Soccer Drones</style>, the <style=cIsUtility>Referee Drone</style> or <style=cIsUtility>R0CK-Y</style>. "
                : "Field your team: a pair of <style=cIsUtility>Soccer Drones</style> and the <style=cIsUtility>Referee Drone</style>. ") +
                $"They inherit <style=cIsUtility>one stack of each of your items</style>, plus one per Drone " +
                $"Combiner upgrade. Destroyed, they crash into a wreck that <style=cIsHealing>repairs itself</style>" +
                $" over {WingmenPassive.RepairTime} seconds.");
            LanguageAPI.Add(Prefix + "PRIMARY_NAME", "Tactical Toss");
            LanguageAPI.Add(Prefix + "PRIMARY_DESCRIPTION", $"Throw the tactics board up to {States.BoardBash.Range}m and back, " +
                    $"<style=cIsDamage>piercing</style> enemies for <style=cIsDamage>{States.BoardBash.DamageCoefficient:0%} damage</style> " +
                    $"each way. Every {States.BoardBash.FinisherEvery}rd throw deals <style=cIsDamage>{States.BoardBash.DamageCoefficient * States.BoardBash.FinisherMultiplier:0%} damage</style>.");
            LanguageAPI.Add(Prefix + "SECONDARY_NAME", "Complain to the Ref");
            LanguageAPI.Add(Prefix + "SECONDARY_DESCRIPTION", $"Order the Referee to show the targeted enemy a " +
                    $"yellow card for <style=cIsDamage>{States.ComplainToRef.DamageCoefficient:0%} damage</style>. " +
                    $"Their next {Referee.YellowCardHits} hits taken deal <style=cIsDamage>{Referee.YellowCardDamageMultiplier}x damage</style>. " +
                    $"With no Referee around, you throw it yourself.");
            LanguageAPI.Add(Prefix + "UTILITY_NAME", "Hard Tackle");
            LanguageAPI.Add(Prefix + "UTILITY_DESCRIPTION", "Dash forward, " +
                    "<style=cIsUtility>passing through enemies</style> and tackling them for " +
                    $"<style=cIsDamage>{States.HardTackle.TackleDamageCoefficient:0%} damage</style>.");
            LanguageAPI.Add(Prefix + "SPECIAL_NAME", "Tactical Switch");
            LanguageAPI.Add(Prefix + "SPECIAL_DESCRIPTION",
                    "Switch your <style=cIsUtility>whole team's</style> play, which lasts until you switch again. " +
                    $"<style=cIsDamage>Offensive:</style> +{States.TacticalSwitch.OffensiveDamageDealt:0%} damage dealt and +{States.TacticalSwitch.OffensiveDamageTaken:0%} damage taken, " +
                    $"and {States.TacticalSwitch.OffensiveHealingPenalty:0%} less regen and healing; your drones fly lower and chase further. " +
                    $"<style=cIsHealing>Defensive:</style> -{States.TacticalSwitch.DefensiveDamageTaken:0%} damage taken, -{States.TacticalSwitch.DefensiveDamageDealt:0%} damage dealt, " +
                    $"and {States.TacticalSwitch.HealPerSecond:0%} healing per second; your drones stay close.");
        }
    }
}
