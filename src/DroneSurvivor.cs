/*
 * Turns a cloned game drone body into a playable survivor and registers it. The clone gets a new
 * model, stats, extra components, state machines, four skills, a character select display, an AI
 * master and language tokens. Init must keep its order: SetupSkills reads the static BodyPrefab
 * instead of taking a parameter, so the clone has to exist before it runs. Skills are built with
 * CreateSkillDef and AddSkill; CreateSkillDef's default def, PacedSkillDef, adds a minimum gap
 * between uses for bodies that are not player controlled. All in-game text is looked up through
 * tokens made of Prefix plus a key.
 */
using BepInEx;
using BepInEx.Configuration;
using CommandoDrone.States;
using EntityStates;
using EntityStates.Drone;
using EntityStates.Drone.DroneWeapon;
using JetBrains.Annotations;
using R2API;
using RoR2;
using RoR2.CameraModes;
using RoR2.Skills;
using RoR2.UI;
using GameAssetPathsBetter = RoR2BepInExPack.GameAssetPathsBetter;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace CommandoDrone {
    static class DroneSurvivor {
        /// <summary>
        /// Every token and skill name is Prefix plus a key, so the LanguageAPI.Add keys below and
        /// the tokens set on the body, skills and survivor only match while they share this string.
        /// </summary>
        internal const string Prefix = "WELDETOR_COMMANDODRONE_";

        /// <summary>
        /// Assigned in Init; SetupSkills reads it directly, so it must be set first.
        /// </summary>
        internal static GameObject BodyPrefab;
        internal static SurvivorDef Survivor;

        const float AngularDrag = 4f;
        const float DisplayHoverHeight = 1.2f;

        /// <summary>
        /// Blocks until the asynchronous Addressables load finishes, so the asset can be used on
        /// the next line.
        /// </summary>
        internal static T Load<T>(string key) => Addressables.LoadAssetAsync<T>(key).WaitForCompletion();

        internal static void Init() {
            // The true argument registers the clone as a networked prefab, which a player body
            // needs.
            BodyPrefab = PrefabAPI.InstantiateClone(Load<GameObject>(GameAssetPathsBetter.RoR2_DLC3_Drones.DTGunnerDroneBody_prefab),
                "CommandoDroneBody", true);

            CustomModel.Apply(BodyPrefab, "Commando Drone", CustomModel.CreateSkinIcon(
                new Color(0.24f, 0.31f, 0.13f), new Color(0.32f, 0.37f, 0.22f),
                new Color(0.2f, 0.2f, 0.23f), new Color(0.62f, 0.62f, 0.66f)), 1f);

            // SetupBody reads the ChildLocator of whatever model the ModelLocator points to at
            // this moment, so it runs after the model is applied.
            SetupBody(BodyPrefab, Prefix, "texIconCommandoDrone");

            SetupSkills();

            Survivor = CreateSurvivor(BodyPrefab, "CommandoDrone", Prefix);
            Survivor.desiredSortPosition = 100f;

            AddLanguage();
        }

        internal static void SetupBody(GameObject bodyPrefab, string tokenPrefix, string portraitName) {
            // Lets the owning client drive this body over the network.
            bodyPrefab.GetComponent<NetworkIdentity>().localPlayerAuthority = true;

            CharacterBody bodyComponent = bodyPrefab.GetComponent<CharacterBody>();
            bodyComponent.baseNameToken = tokenPrefix + "NAME";
            Texture2D portrait = CustomModel.LoadTexture(portraitName);
            // If no texture is found, the portrait copied from the cloned drone is kept.
            if (portrait) {
                bodyComponent.portraitIcon = portrait;
            }
            bodyComponent.subtitleNameToken = tokenPrefix + "SUBTITLE";
            // Clears only this one flag bit and leaves every other flag copied from the drone as
            // it was.
            bodyComponent.bodyFlags &= ~(CharacterBody.BodyFlags)(1 << 22);
            bodyComponent.baseMaxHealth = 110;
            bodyComponent.baseRegen = 1f;
            bodyComponent.baseMaxShield = 0f;
            bodyComponent.baseDamage = 12;
            bodyComponent.baseAttackSpeed = 1f;
            bodyComponent.baseCrit = 1f;
            bodyComponent.baseArmor = 0f; //drones have front armor, but it's a pain to set up and an unwanted tradeoff
            bodyComponent.baseMoveSpeed = 7f;
            // Per-level gains are derived from the base values above instead of being set by hand.
            bodyComponent.autoCalculateLevelStats = true;

            bodyComponent.defaultCrosshairPrefab = Load<GameObject>(GameAssetPathsBetter.RoR2_Base_UI.StandardCrosshair_prefab);
            bodyComponent.useSprintCrosshair = false;

            bodyComponent.preferredInitialStateType = new SerializableEntityStateType(typeof(DroneMainState));

            bodyPrefab.GetComponent<RigidbodyMotor>().canTakeImpactDamage = false;

            bodyPrefab.GetComponent<Rigidbody>().angularDrag = AngularDrag;

            bodyPrefab.GetComponent<CameraTargetParams>().cameraParams = Load<CharacterCameraParams>(GameAssetPathsBetter.RoR2_DLC3.ccpDroneStandard_asset);

            bodyPrefab.GetComponent<CharacterDeathBehavior>().deathState = new SerializableEntityStateType(typeof(DeathState));

            // Each of these three components is added only when missing, so a prefab that already
            // has one keeps it unchanged; the 5 unit range is set only on an Interactor created
            // here.
            if (!bodyPrefab.GetComponent<Interactor>()) {
                Interactor interactor = bodyPrefab.AddComponent<Interactor>();
                interactor.maxInteractionDistance = 5f;
            }

            if (!bodyPrefab.GetComponent<InteractionDriver>()) {
                bodyPrefab.AddComponent<InteractionDriver>();
            }

            if (!bodyPrefab.GetComponent<EquipmentSlot>()) {
                bodyPrefab.AddComponent<EquipmentSlot>();
            }

            // Expects the drone to already carry a machine named "Body"; setting mainStateType as
            // well makes the machine fall back to DroneMainState after other states end.
            EntityStateMachine body = EntityStateMachine.FindByCustomName(bodyPrefab, "Body");
            body.initialStateType = body.mainStateType = new SerializableEntityStateType(typeof(DroneMainState));
            // The skill defs name "Weapon", "Body" and "Special" as their activation machines, so
            // the two that the drone may lack are created here.
            EnsureStateMachine(bodyPrefab, "Weapon");
            EnsureStateMachine(bodyPrefab, "Special");

            // The pair list is copied, extended and written back as an array, because
            // transformPairs is an array.
            ChildLocator childLocator = bodyPrefab.GetComponent<ModelLocator>().modelTransform.GetComponent<ChildLocator>();
            List<ChildLocator.NameTransformPair> pairs = childLocator.transformPairs.ToList();
            CommandoDronePlugin.Log.LogDebug($"Model children: {string.Join(", ", pairs.Select(p => p.name))}");
            // Every missing muzzle name is aliased to the "Muzzle" child, or to the locator's own
            // transform if "Muzzle" is absent. Example: a model with only "Muzzle" ends with
            // "MuzzleLeft", "MuzzleRight" and "MuzzleCenter" all pointing at that same transform.
            Transform muzzle = childLocator.FindChild("Muzzle");
            if (!muzzle) {
                muzzle = childLocator.transform;
            }
            foreach (string name in new[] { "Muzzle", "MuzzleLeft", "MuzzleRight", "MuzzleCenter" }) {
                if (!childLocator.FindChild(name)) {
                    pairs.Add(new ChildLocator.NameTransformPair {
                        name = name,
                        transform = muzzle
                    });
                }
            }
            childLocator.transformPairs = pairs.ToArray();
        }

        /// <summary>
        /// Does nothing if a machine with this name exists. Otherwise it adds one that idles, and
        /// appends it to the NetworkStateMachine list so its states are synced; the prefab is
        /// expected to have a NetworkStateMachine.
        /// </summary>
        internal static void EnsureStateMachine(GameObject bodyPrefab, string name) {
            if (EntityStateMachine.FindByCustomName(bodyPrefab, name)) {
                return;
            }
            EntityStateMachine machine = bodyPrefab.AddComponent<EntityStateMachine>();
            machine.customName = name;
            machine.initialStateType = machine.mainStateType = new SerializableEntityStateType(typeof(Idle));
            NetworkStateMachine network = bodyPrefab.GetComponent<NetworkStateMachine>();
            network.stateMachines = network.stateMachines.Append(machine).ToArray();
        }

        /// <summary>
        /// Each custom state is registered with ContentAddition before it is used as a skill's
        /// activation state; FireStunShot.Init runs right after its state is registered.
        /// </summary>
        static void SetupSkills() {
            ContentAddition.AddEntityState<DroneMainState>(out _);
            ContentAddition.AddEntityState<FireGunBurst>(out _);
            ContentAddition.AddEntityState<BombDash>(out _);
            ContentAddition.AddEntityState<Empower>(out _);
            ContentAddition.AddEntityState<FireStunShot>(out _);
            FireStunShot.Init();
            ContentAddition.AddEntityState<Blowtorch>(out _);
            ContentAddition.AddEntityState<RocketRun>(out _);

            // DestroyImmediate removes the cloned drone's skill slots at once, so the four slots
            // added below are the only GenericSkills on the body.
            foreach (GenericSkill generic in BodyPrefab.GetComponents<GenericSkill>()) {
                UnityEngine.Object.DestroyImmediate(generic);
            }

            SkillLocator skillLocator = BodyPrefab.GetComponent<SkillLocator>();

            skillLocator.passiveSkill = new SkillLocator.PassiveSkill {
                enabled = true,
                skillNameToken = Prefix + "PASSIVE_NAME",
                skillDescriptionToken = Prefix + "PASSIVE_DESCRIPTION",
                icon = Load<Sprite>(GameAssetPathsBetter.RoR2_DLC3_Drone_Tech.texDTGunnerDroneIcon_png_texDTGunnerDroneIcon_)
            };

            SkillDef droneGun = Load<SkillDef>(GameAssetPathsBetter.RoR2_Base_Drones.Drone1BodyGun_asset);
            // The primary state reads the original drone gun's recharge interval from this static
            // field.
            FireGunBurst.DroneGunCooldown = droneGun.baseRechargeInterval;
            // With a zero cooldown and mustKeyPress off, holding the button keeps firing, and
            // priority Any lets every other skill cut it short.
            SkillDef primary = CreateSkillDef("PRIMARY", typeof(FireStunShot),
                machine: "Weapon", 0, droneGun.icon);
            primary.mustKeyPress = false;
            primary.isCombatSkill = true;
            primary.interruptPriority = InterruptPriority.Any;
            skillLocator.primary = AddSkill(BodyPrefab, "Primary", primary);

            SkillDef blowtorch = CreateSkillDef("SECONDARY", typeof(Blowtorch),
                machine: "Weapon", 5, Load<SkillDef>(GameAssetPathsBetter.RoR2_Base_Drones.FlameDroneBodyFlamethrower_asset).icon);
            skillLocator.secondary = AddSkill(BodyPrefab, "Secondary", blowtorch);

            // Runs on the "Body" machine, so while it lasts it replaces DroneMainState. Two stocks
            // override the single stock set in CreateSkillDef, giving two charges on a 10 second
            // recharge.
            SkillDef rocketRun = CreateSkillDef("UTILITY", typeof(RocketRun),
                machine: "Body", 10, Load<Sprite>(GameAssetPathsBetter.RoR2_Base_Missile.texMissileLauncherIcon_png_texMissileLauncherIcon_));
            rocketRun.interruptPriority = InterruptPriority.PrioritySkill;
            rocketRun.baseMaxStock = 2;
            skillLocator.utility = AddSkill(BodyPrefab, "Utility", rocketRun);

            // A separate "Special" machine lets this skill run alongside whatever the Weapon and
            // Body machines are doing.
            SkillDef empower = CreateSkillDef("SPECIAL", typeof(Empower),
                machine: "Special", 20, Load<BuffDef>(GameAssetPathsBetter.RoR2_Base_EnergizedOnEquipmentUse.bdEnergized_asset).iconSprite);
            empower.isCombatSkill = false;
            skillLocator.special = AddSkill(BodyPrefab, "Special", empower);
        }

        /// <summary>
        /// Fills in the given def, or a new PacedSkillDef when none is passed, with defaults: one
        /// stock used per cast, Skill priority, key press needed and sprint left alone. It
        /// registers the def before returning, so callers that change fields afterwards still
        /// change the registered object.
        /// </summary>
        internal static SkillDef CreateSkillDef(string key, Type state, string machine, float cooldown, Sprite icon, SkillDef skillDef = null) {
            skillDef = skillDef ? skillDef : ScriptableObject.CreateInstance<PacedSkillDef>();

            skillDef.skillName = Prefix + key;
            skillDef.name = skillDef.skillName;
            skillDef.skillNameToken = Prefix + key + "_NAME";
            skillDef.skillDescriptionToken = Prefix + key + "_DESCRIPTION";
            skillDef.icon = icon;

            skillDef.activationState = new SerializableEntityStateType(state);
            skillDef.activationStateMachineName = machine;

            skillDef.baseRechargeInterval = cooldown;
            skillDef.baseMaxStock = 1;
            skillDef.rechargeStock = 1;
            skillDef.requiredStock = 1;
            skillDef.stockToConsume = 1;

            skillDef.interruptPriority = InterruptPriority.Skill;
            skillDef.mustKeyPress = true;
            skillDef.isCombatSkill = true;
            skillDef.fullRestockOnAssign = true;
            skillDef.cancelSprintingOnActivation = false;
            skillDef.canceledFromSprinting = false;

            ContentAddition.AddSkillDef(skillDef);
            return skillDef;
        }

        /// <summary>
        /// Wraps the defs in a new registered SkillFamily, one variant per def, and adds a
        /// GenericSkill slot using it. The family is named after the first def, so at least one def
        /// must be passed.
        /// </summary>
        internal static GenericSkill AddSkill(GameObject bodyPrefab, string slotName, params SkillDef[] skillDefs) {
            SkillFamily skillFamily = ScriptableObject.CreateInstance<SkillFamily>();
            skillFamily.name = skillDefs[0].skillName + "_FAMILY";
            skillFamily.variants = skillDefs.Select(skillDef => new SkillFamily.Variant {
                skillDef = skillDef,
                viewableNode = new ViewablesCatalog.Node(skillDef.skillNameToken, false, null)
            }).ToArray();
            ContentAddition.AddSkillFamily(skillFamily);

            GenericSkill result = bodyPrefab.AddComponent<GenericSkill>();
            result.skillName = slotName;
            result._skillFamily = skillFamily;
            return result;
        }

        internal static SurvivorDef CreateSurvivor(GameObject bodyPrefab, string name, string tokenPrefix) {
            Transform model = bodyPrefab.GetComponent<ModelLocator>().modelTransform;
            // The display clone is not networked; it is only shown on the character select screen.
            GameObject display = PrefabAPI.InstantiateClone(model.gameObject, name + "Display", false);
            // correction is the model's rotation relative to the body root. The display root is
            // reset to identity, and correction is applied to each direct child's local position
            // and rotation, so the children keep the pose they had under the body. Each child is
            // then lifted by DisplayHoverHeight. Example: with the model turned 90 degrees about
            // y, a child at local (1,0,0) moves to (0,0,-1), then 1.2 units up.
            Quaternion correction = Quaternion.Inverse(bodyPrefab.transform.rotation) * model.rotation;
            display.transform.rotation = Quaternion.identity;
            foreach (Transform child in display.transform) {
                child.localPosition = correction * child.localPosition;
                child.localRotation = correction * child.localRotation;
                child.position += Vector3.up * DisplayHoverHeight;
            }

            SurvivorDef survivorDef = ScriptableObject.CreateInstance<SurvivorDef>();
            survivorDef.name = name;
            survivorDef.bodyPrefab = bodyPrefab;
            survivorDef.displayPrefab = display;
            survivorDef.displayNameToken = tokenPrefix + "NAME";
            survivorDef.descriptionToken = tokenPrefix + "DESCRIPTION";
            survivorDef.outroFlavorToken = tokenPrefix + "OUTRO_FLAVOR";
            survivorDef.mainEndingEscapeFailureFlavorToken = tokenPrefix + "OUTRO_FAILURE";
            survivorDef.primaryColor = new Color(0.85f, 0.65f, 0.3f);
            ContentAddition.AddBody(bodyPrefab);
            ContentAddition.AddSurvivorDef(survivorDef);

            // A networked copy of the stock drone master, pointed at the new body, gives the game
            // an AI master for it.
            GameObject master = PrefabAPI.InstantiateClone(Load<GameObject>(GameAssetPathsBetter.RoR2_Base_Drones.Drone1Master_prefab), name + "MonsterMaster", true);
            master.GetComponent<CharacterMaster>().bodyPrefab = bodyPrefab;
            ContentAddition.AddMaster(master);

            return survivorDef;
        }

        /// <summary>
        /// Runs from RoR2Application.onLoad, once the state catalog is ready, so the Flamethrower
        /// state is created with its configured duration. The "0.#" format prints 3 as "3" and 2.5
        /// as "2.5".
        /// </summary>
        static void AddSkillNumbers() {
            Flamethrower flamethrower = (Flamethrower)EntityStateCatalog.InstantiateState(typeof(Flamethrower));
            LanguageAPI.Add(Prefix + "SECONDARY_DESCRIPTION", $"<style=cIsDamage>Ignite</style>. Burn enemies at close range with the blowtorch for " +
                $"<style=cIsDamage>1200% damage</style> over {flamethrower.baseFlamethrowerDuration:0.#} seconds.");
        }

        static void AddLanguage() {
            // The secondary description needs a loaded state, so it is added later by
            // AddSkillNumbers rather than here.
            RoR2.RoR2Application.onLoad += AddSkillNumbers;
            
            LanguageAPI.Add(Prefix + "NAME", "Gen. HARD-HAT");
            LanguageAPI.Add(Prefix + "SUBTITLE", "Leader of the Swarm");
            LanguageAPI.Add(Prefix + "DESCRIPTION", "Gen. HARD-HAT is a rogue drone. Having fixed up two other trashed drones, " +
                "they now seek to complete their mission on Petrichor V." +
                "<style=cSub>\r\n\r\n" +
                "< ! > Wingmen gives you two drones of your choice who inherit a stack of each of your items, increasing when you use a " +
                "drone combiner station to upgrade them.\r\n\r\n" +
                "< ! > Stun Shot is slow, but shocks anything up to golem size, locking it in place.\r\n\r\n" +
                "< ! > Blowtorch gives you a close range burst of damage, igniting your enemies as you fly along.\r\n\r\n" +
                "< ! > Rocket Run dashes you out of trouble while firing missiles, and every drone you own fires one too. The more drones you have, the stronger it becomes.\r\n\r\n" +
                "< ! > UPGRADE! empowers you and your allies for a big battle or a quick escape.</style>\r\n");
            LanguageAPI.Add(Prefix + "LORE", "\"You think you're ever gonna get that hunk of junk working?\"\n\n" +
                "\"It's almost finished. I just need to reprogram it's directives.\"\n\n" +
                "\"Was it worth the effort? Do you really think it'll help us?\"\n\n" +
                "\"We can only hope. We're stuck here on this godforsaken planet anyways.\"\n\n" +
                "\"Sure, but what's a little repair drone gonna do?\"");
            LanguageAPI.Add(Prefix + "OUTRO_FLAVOR", "..and so it left, its wingmen in tow.");
            LanguageAPI.Add(Prefix + "OUTRO_FAILURE", "..and so it vanished, a broken drone among many.");

            LanguageAPI.Add(Prefix + "PASSIVE_NAME", "Wingmen");
            // The third wingman is named only when experimental content is enabled.
            LanguageAPI.Add(Prefix + "PASSIVE_DESCRIPTION", "Start with two <style=cIsUtility>wingmen</style> of your choice, picked in your loadout: " +
                (CommandoDronePlugin.ExperimentalContent.Value
                ? "<style=cIsUtility>Pvt. P4RTS</style>, <style=cIsUtility>Sgt. SCRAP-SPER</style> or <style=cIsUtility>Lt. W1NG-NUT</style>. "
                : "<style=cIsUtility>Pvt. P4RTS</style> or <style=cIsUtility>Sgt. SCRAP-SPER</style>. ") +
                "Each inherits <style=cIsUtility>one stack of each of your items</style>, plus one per Drone Combiner upgrade. " +
                "Destroyed wingmen crash into a wreck that <style=cIsHealing>repairs itself</style> over 30 seconds.");

            LanguageAPI.Add(Prefix + "PRIMARY_NAME", "Stun Shot");
            LanguageAPI.Add(Prefix + "PRIMARY_DESCRIPTION", "<style=cIsDamage>Shocking</style>. Fire a small Power Tazer for <style=cIsDamage>150% damage</style>, " +
                "stunning for 2 seconds.");

            LanguageAPI.Add(Prefix + "SECONDARY_NAME", "Blowtorch");

            LanguageAPI.Add(Prefix + "UTILITY_NAME", "Rocket Run");
            LanguageAPI.Add(Prefix + "UTILITY_DESCRIPTION", "<style=cIsUtility>Dash</style> forward, firing " +
                "<style=cIsDamage>3 missiles</style> along the way, " +
                "plus one from <style=cIsUtility>every drone you own</style>, " +
                "for <style=cIsDamage>300% damage</style> each.");

            LanguageAPI.Add(Prefix + "SPECIAL_NAME", "UPGRADE!");
            LanguageAPI.Add(Prefix + "SPECIAL_DESCRIPTION", "Empower yourself and your drones for <style=cIsUtility>8 seconds</style>: " +
                "<style=cIsUtility>+20% movement speed</style>, " +
                "<style=cIsDamage>+20% attack speed</style> and " +
                "<style=cIsUtility>50% reduced cooldowns</style>.");
        }

        /// <summary>
        /// Gives each assigned slot its own Pace record, and blocks the skill until Time.fixedTime
        /// reaches pace.nextUse. Only bodies that are not player controlled ever set nextUse; for
        /// players it stays 0, so they are never held back. A slot whose instance data is not a
        /// Pace is never blocked.
        /// </summary>
        internal class PacedSkillDef : SkillDef {
            static bool Paced(GenericSkill skillSlot) {
                return !(skillSlot.skillInstanceData is Pace pace) || Time.fixedTime >= pace.nextUse;
            }

            public override BaseSkillInstanceData OnAssigned([NotNull] GenericSkill skillSlot) {
                return new Pace();
            }

            public override bool CanExecute([NotNull] GenericSkill skillSlot) {
                return Paced(skillSlot) && base.CanExecute(skillSlot);
            }

            public override bool IsReady([NotNull] GenericSkill skillSlot) {
                return Paced(skillSlot) && base.IsReady(skillSlot);
            }

            public override void OnExecute([NotNull] GenericSkill skillSlot) {
                base.OnExecute(skillSlot);
                if (skillSlot.skillInstanceData is Pace pace && skillSlot.characterBody && !skillSlot.characterBody.isPlayerControlled) {
                    // Half the scaled recharge time must pass between uses, on top of the normal
                    // stock rules. Example: Rocket Run at 10 seconds with cooldownScale 1 makes an
                    // AI wait 5 seconds between its two charges; the primary's zero cooldown adds
                    // no gap.
                    pace.nextUse = Time.fixedTime + baseRechargeInterval * skillSlot.cooldownScale / 2f;
                }
            }

            sealed class Pace : BaseSkillInstanceData {
                internal float nextUse;
            }
        }
    }
}
