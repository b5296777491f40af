/*
 * Builds the pirate survivor by cloning a DLC drone body, adding a custom model, a cutlass hit
 * box, dash trails, four skills, a passive and language tokens. It also defines the Fake Treasure
 * throwable. Each live chest enters a static list, so the skill can check for its owner's chest
 * and blow it up. FakeTreasureSkillDef reads that list on every check, so one button throws a
 * chest or detonates it. Init's order matters: the projectiles are set up before the skills, and
 * the language comes last because its text is built from FakeTreasure's constants.
 */
using BepInEx.Configuration;
using EntityStates;
using JetBrains.Annotations;
using R2API;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using RoR2BepInExPack.GameAssetPathsBetter;
using CommandoDrone.States;

namespace CommandoDrone {
    /// <summary>
    /// Init is the single entry point and fills BodyPrefab before anything else touches it.
    /// </summary>
    internal static class PirateSurvivor {
        // Prefix shared by every token the body uses.
        internal const string Prefix = "WELDETOR_COMMANDODRONE_ARGH_";
        /// <summary>
        /// Used both as the NAME token's text and as the name of the survivor variant.
        /// </summary>
        const string Name = "Capt. ARGH-HAT";

        internal static GameObject BodyPrefab;

        internal static void Init() {
            // The clone is networked, since the last argument is true, and every later step
            // changes this clone rather than the original drone.
            BodyPrefab = PrefabAPI.InstantiateClone(DroneSurvivor.Load<GameObject>(RoR2_DLC3_Drones.DTGunnerDroneBody_prefab), "CaptainArghHatBody", true);

            // The second colour is the same orange later given to survivor.primaryColor.
            Sprite icon = CustomModel.CreateSkinIcon(new Color(0.05f, 0.05f, 0.06f), new Color(1.00f, 0.28f, 0.02f), new Color(0.20f, 0.21f, 0.19f), new Color(0.92f, 0.90f, 0.84f));
            CustomModel.Apply(BodyPrefab, "Captain Argh-hat", icon, 1f);
            DroneSurvivor.SetupBody(BodyPrefab, Prefix, "texIconCaptainArghHat");
            AddCutlassHitBox(BodyPrefab, 1.5f, new Vector3(5f, 4f, 6f));
            AddDashTrails(BodyPrefab);

            // Both projectile Init calls run before SetupSkills.
            Cannonball.Init();
            FakeTreasure.Init();
            SetupSkills();

            SurvivorDef survivor = DroneSurvivor.CreateSurvivor(BodyPrefab, "CaptainArghHat", Prefix);
            survivor.primaryColor = new Color(1.00f, 0.28f, 0.02f);
            survivor.desiredSortPosition = 101f;
            // The variant is added only when that compatibility layer reports itself enabled, and
            // it reuses the skin icon and primary colour.
            if (SurvariantsCompat.Enabled) SurvariantsCompat.AddVariant(survivor, Name, "Yarr! Gen. HARD-HAT's memory banks got mixed up with an old pirate film.", icon, survivor.primaryColor);

            // Runs last, so the secondary's description takes FakeTreasure's damage and radius
            // from its constants.
            AddLanguage();
        }

        // A cutlass arc in front of the drone, registered as a hit box group.
        internal static void AddCutlassHitBox(GameObject bodyPrefab, float forward, Vector3 size) {
            Transform model = bodyPrefab.GetComponent<ModelLocator>().modelTransform;
            Transform body = bodyPrefab.transform;
            Transform hitBox = new GameObject("CutlassHitBox").transform;
            hitBox.SetParent(model, false);
            // The hit box is placed in world space from the body's position and facing, so it sits
            // the given distance ahead whatever offset the model has inside the body.
            hitBox.SetPositionAndRotation(body.position + body.forward * forward, body.rotation);
            // The world size is divided by the model's world x scale, so the box ends up at the
            // given size in world units. For example, a model at scale 0.5 gets a local scale of
            // (10, 8, 12), which is (5, 4, 6) in the world. Only the x component is read.
            hitBox.localScale = size / model.lossyScale.x;
            var hitBoxGroup = model.gameObject.AddComponent<HitBoxGroup>();
            hitBoxGroup.groupName = "Cutlass";
            // The group holds exactly this one box.
            hitBoxGroup.hitBoxes = new[] { hitBox.gameObject.AddComponent<HitBox>() };
        }

        // Trails on the dash fins and the cutlass tip; they start switched off.
        internal static void AddDashTrails(GameObject bodyPrefab) {
            Material mat = DroneSurvivor.Load<Material>(RoR2_Base_Common_VFX.matGenericTrail_mat);
            // Inactive children are searched too, because of the true argument. Any transform
            // whose name starts with DashTrail matches, and only the one named exactly CutlassTip.
            foreach (Transform transform in bodyPrefab.GetComponent<ModelLocator>().modelTransform.GetComponentsInChildren<Transform>(true).Where(t => t.name.StartsWith("DashTrail") || t.name == "CutlassTip")) {
                var trail = transform.gameObject.AddComponent<TrailRenderer>();
                trail.sharedMaterial = mat;
                trail.time = 0.3f;
                // The cutlass tip trail is about twice as wide as a fin trail. Each trail tapers
                // linearly to zero width and fades from 0.8 alpha to clear over 0.3 seconds.
                trail.widthMultiplier = transform.name == "CutlassTip" ? 0.25f : 0.12f;
                trail.widthCurve = AnimationCurve.Linear(0f, 1f, 1f, 0f);
                trail.startColor = new Color(1f, 1f, 1f, 0.8f);
                trail.endColor = new Color(1f, 1f, 1f, 0f);
                trail.emitting = false;
            }
        }

        static void SetupSkills() {
            // Each state used by the skills below is registered before the skill defs reference
            // it.
            ContentAddition.AddEntityState<FireFlintlock>(out _);
            ContentAddition.AddEntityState<ThrowTreasure>(out _);
            ContentAddition.AddEntityState<DetonateTreasure>(out _);
            ContentAddition.AddEntityState<CutlassDash>(out _);
            ContentAddition.AddEntityState<FireCannonball>(out _);

            // The cloned drone's existing skills are removed immediately, while this is still
            // prefab setup, so they don't stay beside the skills added below.
            foreach (var oldSkill in BodyPrefab.GetComponents<GenericSkill>()) GameObject.DestroyImmediate(oldSkill);

            var skillLocator = BodyPrefab.GetComponent<SkillLocator>();
            skillLocator.passiveSkill = new SkillLocator.PassiveSkill {
                enabled = true,
                skillNameToken = Prefix + "PASSIVE_NAME",
                skillDescriptionToken = Prefix + "PASSIVE_DESCRIPTION",
                icon = DroneSurvivor.Load<Sprite>(RoR2_DLC3_Drones.texJunkDroneIcon_png_texJunkDroneIcon_),
            };
            WingmenPassive.AddDroneRows(BodyPrefab, WingmenPassive.CrewPicks);

            SkillDef flintlock = DroneSurvivor.CreateSkillDef("ARGH_PRIMARY", typeof(FireFlintlock), "Weapon", 0f, DroneSurvivor.Load<SkillDef>(RoR2_Base_Bandit2.ResetRevolver_asset).icon, null);
            // With a 0 cooldown and mustKeyPress off, holding the button keeps firing, and any
            // interrupt priority can cut it short.
            flintlock.mustKeyPress = false;
            flintlock.interruptPriority = InterruptPriority.Any;
            skillLocator.primary = DroneSurvivor.AddSkill(BodyPrefab, "Primary", flintlock);

            // Fake Treasure: throw it, sticks where it lands (terrain or enemy), press again to blow it up.
            var fakeTreasure = (FakeTreasureSkillDef)DroneSurvivor.CreateSkillDef("ARGH_SECONDARY", typeof(ThrowTreasure), "Weapon", 8f, IconSprite("texSkillFakeTreasure"), ScriptableObject.CreateInstance<FakeTreasureSkillDef>());
            // The cooldown is 8 seconds, and the second icon is what GetCurrentIcon shows while a
            // chest is out.
            fakeTreasure.detonateIcon = IconSprite("texSkillFakeTreasureDetonate");
            skillLocator.secondary = DroneSurvivor.AddSkill(BodyPrefab, "Secondary", fakeTreasure);

            // The dash runs on the Body state machine with a 6 second cooldown, while the
            // cannonball uses a Special machine with 12 seconds.
            SkillDef dash = DroneSurvivor.CreateSkillDef("ARGH_UTILITY", typeof(CutlassDash), "Body", 6f, DroneSurvivor.Load<SkillDef>(RoR2_Base_Merc.MercBodyAssaulter_asset).icon, null);
            skillLocator.utility = DroneSurvivor.AddSkill(BodyPrefab, "Utility", dash);

            SkillDef cannonball = DroneSurvivor.CreateSkillDef("ARGH_SPECIAL", typeof(FireCannonball), "Special", 12f, DroneSurvivor.Load<SkillDef>(RoR2_Base_Toolbot.ToolbotBodyFireGrenadeLauncher_asset).icon, null);
            skillLocator.special = DroneSurvivor.AddSkill(BodyPrefab, "Special", cannonball);
        }

        static Sprite IconSprite(string textureName) {
            Texture2D texture = CustomModel.LoadTexture(textureName);
            // Returns null when the texture doesn't load. Otherwise the sprite covers the whole
            // texture with its pivot at the centre.
            return texture ? Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f)) : null;
        }

        static void AddLanguage() {
            LanguageAPI.Add(Prefix + "NAME", Name);
            LanguageAPI.Add(Prefix + "SUBTITLE", "Terror of the Skies");
            LanguageAPI.Add(Prefix + "DESCRIPTION", $"Capt. ARGH-HAT is a drone with a corrupted memory bank, convinced it sails the seven skies.<style=cSub>\r\n\r\n< ! > Flintlock hits hard but slowly; make every shot count.\r\n\r\n< ! > Fake Treasure waits where it lands; lure enemies in, then press again to blow it up.\r\n\r\n< ! > Cutlass Charge passes through enemies, slashing everything in your way.\r\n\r\n< ! > Cannonball! pierces through crowds and keeps bouncing along the ground for a few seconds.</style>\r\n");
            LanguageAPI.Add(Prefix + "LORE", "\"Why did that drone just call me a scurvy dog?\"\n\n\"I was backing up its memory banks. The only spare drive we had was the one with the movies on it.\"\n\n\"You overwrote a combat drone with a pirate film?\"\n\n\"Merged. It still knows every flight pattern. It just thinks the sky is an ocean now.\"\n\n\"Can you fix it?\"\n\n\"I tried. It made me walk the plank. We don't have a plank, so it made me build one.\"");
            LanguageAPI.Add(Prefix + "OUTRO_FLAVOR", "..and so it left, in search of new horizons.");
            LanguageAPI.Add(Prefix + "OUTRO_FAILURE", "..and so it vanished, sunk like its many ships.");
            LanguageAPI.Add(Prefix + "PASSIVE_NAME", "Galley Crew");
            // The config value is read once when the token is added, so the crew list in the text
            // matches the setting at load time.
            LanguageAPI.Add(Prefix + "PASSIVE_DESCRIPTION", "Sail with two picks of the crew: <style=cIsUtility>Cook Hector</style>, the ship's cook, " + (CommandoDronePlugin.ExperimentalContent.Value ? "<style=cIsUtility>The Scallywag Twins</style>, two deckhands who fight up close, or the <style=cIsUtility>Galley de Ruyter</style>, a flying warship." : "or <style=cIsUtility>The Scallywag Twins</style>, two deckhands who fight up close.") + " The crew inherits <style=cIsUtility>one stack of each of your items</style>, plus one per Drone Combiner upgrade. Destroyed, a crewmate crashes into a wreck that <style=cIsHealing>repairs itself</style> over 30 seconds.");
            LanguageAPI.Add(Prefix + "PRIMARY_NAME", "Flintlock");
            LanguageAPI.Add(Prefix + "PRIMARY_DESCRIPTION", "Fire a single shot from the flintlock pistol for <style=cIsDamage>200% damage</style>.");
            LanguageAPI.Add(Prefix + "SECONDARY_NAME", "Fake Treasure");
            // The :0% format multiplies by 100, so 4 shows as "400%", and :0 shows the 14 radius
            // as "14m".
            LanguageAPI.Add(Prefix + "SECONDARY_DESCRIPTION", $"Throw a treasure chest stuffed with gold and TNT that <style=cIsUtility>sticks to terrain and enemies</style>. <style=cIsUtility>Press again</style> to detonate it for <style=cIsDamage>{FakeTreasure.DamageCoefficient:0%} damage</style> in a {FakeTreasure.BlastRadius:0}m radius.");
            LanguageAPI.Add(Prefix + "UTILITY_NAME", "Cutlass Charge");
            LanguageAPI.Add(Prefix + "UTILITY_DESCRIPTION", "Dash forward, <style=cIsUtility>passing through enemies</style> and slashing them with your cutlass for <style=cIsDamage>400% damage</style>.");
            LanguageAPI.Add(Prefix + "SPECIAL_NAME", "Cannonball!");
            LanguageAPI.Add(Prefix + "SPECIAL_DESCRIPTION", "Fire a cannonball for <style=cIsDamage>900% damage</style>. It <style=cIsDamage>pierces</style> enemies and <style=cIsUtility>bounces off terrain</style> for 3 seconds.");
        }
    }

    // Fake Treasure: a treasure chest full of gold and TNT that sticks wherever it lands, until the captain presses the
    // skill again and it blows up.
    internal static class FakeTreasure {
        public const float DamageCoefficient = 4f; // below the cannonball, which is the hard button
        public const float BlastRadius = 14f;
        const float GhostSize = 1.6f;
        /// <summary>
        /// A chest that is never detonated expires after 60 seconds.
        /// </summary>
        const float Lifetime = 60f;

        internal static GameObject Prefab;
        /// <summary>
        /// Both effects are loaded in Init and used by every Detonate call.
        /// </summary>
        static GameObject explosionEffect;
        static GameObject coinEffect;

        /// <summary>
        /// While enabled, each Chest is in All, and its owner comes from the projectile's
        /// controller.
        /// </summary>
        private sealed class Chest : MonoBehaviour {
            /// <summary>
            /// One list is shared by all players, so HasChest and DetonateAll must filter it by
            /// owner.
            /// </summary>
            internal static readonly List<Chest> All = new List<Chest>();
            ProjectileController controller;

            internal GameObject Owner {
                // Null when the controller is missing or has been destroyed.
                get { return controller ? controller.owner : null; }
            }

            private void Awake() {
                controller = GetComponent<ProjectileController>();
            }

            private void OnEnable() {
                // OnEnable and OnDisable keep All in step with the chests that are currently
                // active.
                All.Add(this);
            }

            private void OnDisable() {
                All.Remove(this);
            }

            internal void Detonate() {
                // The base damage is the projectile's own damage value. There is no falloff, so
                // everything within 14 m takes the full amount, and the thrower is never hit.
                var damage = GetComponent<ProjectileDamage>();
                Vector3 at = transform.position;
                new BlastAttack {
                    attacker = Owner,
                    inflictor = gameObject,
                    teamIndex = GetComponent<TeamFilter>().teamIndex,
                    position = at,
                    radius = BlastRadius,
                    baseDamage = damage.damage,
                    crit = damage.crit,
                    baseForce = 2000f,
                    procCoefficient = 1f,
                    falloffModel = BlastAttack.FalloffModel.None,
                    damageType = DamageTypeCombo.GenericSecondary,
                    attackerFiltering = AttackerFiltering.NeverHitSelf,
                }.Fire();
                // The explosion is scaled to the blast radius, and both effects are sent to
                // clients.
                EffectManager.SpawnEffect(explosionEffect, new EffectData { origin = at, scale = BlastRadius }, true);
                EffectManager.SpawnEffect(coinEffect, new EffectData { origin = at, scale = 7f, genericFloat = 30f }, true);
                // Destroying the chest disables it, which takes it out of All through OnDisable.
                Destroy(gameObject);
            }
        }

        internal static void Init() {
            // The chest is a networked copy of Commando's grenade.
            Prefab = PrefabAPI.InstantiateClone(DroneSurvivor.Load<GameObject>(RoR2_Base_Commando.CommandoGrenadeProjectile_prefab), "CaptainArghHatFakeTreasure", true);

            // Rides the terrain and the enemies; the top hemisphere of the chest points away so it sits properly.
            foreach (ProjectileImpactExplosion old in Prefab.GetComponents<ProjectileImpactExplosion>()) UnityEngine.Object.DestroyImmediate(old);
            // With the impact explosions gone, touching something no longer sets the chest off, so
            // Detonate is its only blast. Without the anti-gravity, plain Rigidbody gravity gives
            // it a thrown arc.
            foreach (AntiGravityForce antiGravity in Prefab.GetComponents<AntiGravityForce>()) UnityEngine.Object.DestroyImmediate(antiGravity);
            Prefab.GetComponent<Rigidbody>().useGravity = true;
            ProjectileSimple simple = Prefab.GetComponent<ProjectileSimple>();
            if (simple) {
                simple.lifetime = Lifetime;
                // Its velocity isn't reapplied after firing, so it falls freely for up to its 60
                // second lifetime.
                simple.updateAfterFiring = false;
                simple.enableVelocityOverLifetime = false;
            }
            ProjectileStickOnImpact stick = Prefab.GetComponent<ProjectileStickOnImpact>();
            // An existing stick component is reused or a new one is added. It sticks to both
            // characters and world, aligned to the surface normal.
            if (!stick) stick = Prefab.AddComponent<ProjectileStickOnImpact>();
            stick.ignoreCharacters = false;
            stick.ignoreWorld = false;
            stick.alignNormals = true;
            // This component is what lets HasChest and DetonateAll find the chest.
            Prefab.AddComponent<Chest>();

            var collider = Prefab.GetComponent<SphereCollider>();
            // The drop is the collider's radius in world units; for example, a radius of 0.5 at
            // scale 2 gives 1. Without a collider it is 0, and the stuck chest isn't pushed back.
            float drop = collider ? collider.radius * Prefab.transform.lossyScale.x : 0f;

            // The chest model is wrapped in an empty ghost holder.
            var ghostPivot = new GameObject("FakeTreasureGhost");
            // The same ghost holder pattern as the galley projectiles: the clone becomes the
            // prefab and the temporary object is destroyed.
            var ghostPivotPrefab = PrefabAPI.InstantiateClone(ghostPivot, "CaptainArghHatFakeTreasureGhost", false);
            UnityEngine.Object.Destroy(ghostPivot);
            GameObject model = CustomModel.InstantiateModel("Treasure Chest");
            model.transform.SetParent(ghostPivotPrefab.transform, false);
            // This multiplies the chest model's own scale by 1.6.
            model.transform.localScale *= GhostSize;
            model.AddComponent<ChestPose>().drop = drop;
            ghostPivotPrefab.AddComponent<ProjectileGhostController>();
            ProjectileController projectileController = Prefab.GetComponent<ProjectileController>();
            projectileController.ghostPrefabAddress = new AssetReferenceT<GameObject>(string.Empty);
            // The ghost address is cleared and the holder is set as the ghost directly.
            projectileController.ghostPrefab = ghostPivotPrefab;

            explosionEffect = DroneSurvivor.Load<GameObject>(RoR2_Base_Common_VFX.OmniExplosionVFX_prefab);
            coinEffect = DroneSurvivor.Load<GameObject>(RoR2_Base_Common_VFX.CoinImpact_prefab);

            ContentAddition.AddProjectile(Prefab);
        }

        // Spins through the air, points its hemisphere away from the surface once it has planted.
        private sealed class ChestPose : MonoBehaviour {
            const float SpinDegreesPerSecond = 400f;
            /// <summary>
            /// The seated pose is a 90 degree turn about the local x axis.
            /// </summary>
            static readonly Quaternion Seated = Quaternion.Euler(90f, 0f, 0f);
            internal float drop;
            ProjectileGhostController ghost;
            ProjectileStickOnImpact stick;
            Vector3 spinAxis;

            /// <summary>
            /// Each time the ghost is enabled, the cached stick is cleared and a new random spin
            /// axis is chosen.
            /// </summary>
            private void OnEnable() {
                ghost = GetComponentInParent<ProjectileGhostController>();
                stick = null;
                spinAxis = UnityEngine.Random.onUnitSphere;
            }

            private void LateUpdate() {
                // The stick component lives on the real projectile, not on the ghost, so it is
                // looked up through authorityTransform once that is available.
                if (!stick && ghost && ghost.authorityTransform) stick = ghost.authorityTransform.GetComponent<ProjectileStickOnImpact>();
                if (stick && stick.stuck) {
                    transform.localRotation = Seated;
                    // While stuck, the model is pushed back along local z by the collider radius,
                    // so it sits against the surface.
                    transform.localPosition = Vector3.back * drop;
                } else {
                    transform.localPosition = Vector3.zero;
                    // In flight, the model stays centred and spins at 400 degrees per second about
                    // the random axis.
                    transform.Rotate(spinAxis, SpinDegreesPerSecond * Time.deltaTime);
                }
            }
        }

        internal static bool HasChest(GameObject owner) {
            // False for a null owner. Destroyed entries are skipped by the c check.
            return owner && Chest.All.Any(c => c && c.Owner == owner);
        }

        internal static void DetonateAll(GameObject owner) {
            // Only the server detonates. The matches are copied before the loop, so the list can
            // change during detonation without breaking the enumeration.
            if (!NetworkServer.active) return;
            foreach (Chest chest in Chest.All.Where(c => c && c.Owner == owner).ToArray()) chest.Detonate();
        }
    }

    // A second press while a chest is out detonates it instead of throwing another.
    internal sealed class FakeTreasureSkillDef : SkillDef {
        internal Sprite detonateIcon;

        private static bool ChestOut(GenericSkill skillSlot) {
            // False when the slot has no body.
            return skillSlot.characterBody && FakeTreasure.HasChest(skillSlot.characterBody.gameObject);
        }

        public override bool IsReady([NotNull] GenericSkill skillSlot) {
            // Ready whenever a chest is out, even if the skill is cooling down or out of stock.
            return ChestOut(skillSlot) || base.IsReady(skillSlot);
        }

        public override bool CanExecute([NotNull] GenericSkill skillSlot) {
            if (!ChestOut(skillSlot)) return base.CanExecute(skillSlot);
            // The detonation path skips the base stock and cooldown checks. It needs only a state
            // machine with no pending state that can be interrupted at this priority.
            return skillSlot.stateMachine && !skillSlot.stateMachine.HasPendingState() && skillSlot.stateMachine.CanInterruptState(interruptPriority);
        }

        public override void OnExecute([NotNull] GenericSkill skillSlot) {
            // With a chest out, the press starts DetonateTreasure as an interrupt state. Otherwise
            // the base path throws a new chest as normal.
            if (ChestOut(skillSlot)) skillSlot.stateMachine.SetInterruptState(new DetonateTreasure(), interruptPriority);
            else base.OnExecute(skillSlot);
        }

        public override Sprite GetCurrentIcon([NotNull] GenericSkill skillSlot) {
            // The detonate icon is shown only while a chest is out and only if one was assigned.
            return ChestOut(skillSlot) && detonateIcon ? detonateIcon : base.GetCurrentIcon(skillSlot);
        }
    }
}
