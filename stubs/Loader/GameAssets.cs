// Stand-in for the game's own assets behind the asset keys (not the real content): plain prefabs and defs built in code.
using System;
using System.Collections.Generic;
using EntityStates;
using EntityStates.Bandit2.Weapon;
using EntityStates.Drone.Command;
using EntityStates.Drone.DroneWeapon;
using EntityStates.Merc;
using EntityStates.Toolbot;
using RoR2.CharacterAI;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using K = RoR2BepInExPack.GameAssetPathsBetter;

namespace RoR2;

public static class GameAssets
{
    // Addresses reached only through other assets: sub-assets, ghosts and icons.
    public const string JunkDroneSkinParamsKey = "RoR2/DLC3/Drones/skinJunkDroneBodyDefault_params.asset";
    public const string JunkDroneMeshKey = "RoR2/DLC3/Drones/mdlJunkDrone.fbx[JunkDroneMesh]";
    public const string ToolbotGrenadeGhostKey = "RoR2/Base/Toolbot/ToolbotGrenadeLauncherProjectileGhost.prefab";
    public const string CommandoGrenadeGhostKey = "RoR2/Base/Commando/CommandoGrenadeGhost.prefab";
    public const string FMJRampingGhostKey = "RoR2/Base/Commando/FMJRampingGhost.prefab";
    public const string CryoCanisterGhostKey = "RoR2/Base/Toolbot/CryoCanisterBombletsGhost.prefab";
    public const string MissileGhostKey = "RoR2/Base/Common/MissileGhost.prefab";
    public const string TazerGhostKey = "RoR2/Base/Captain/TazerGhost.prefab";
    public const string TwinRocketGhostKey = "RoR2/Base/Drones/TwinRocketGhost.prefab";
    public const string JunkGhostKey = "RoR2/DLC3/Drones/JunkProjectileGhost.prefab";
    public const string Drone1IconKey = "RoR2/Base/Drones/texDrone1Icon.png[texDrone1Icon]";
    public const string Drone2IconKey = "RoR2/Base/Drones/texDrone2Icon.png[texDrone2Icon]";

    const string DeferredShader = "Stand-in/Deferred Standard";
    const string RemapShader = "Stand-in/Cloud Remap";
    static readonly string[] deferredProperties = { "_Color", "_MainTex", "_NormalTex", "_EmTex", "_EmColor", "_EmPower", "_Smoothness" };
    static readonly string[] remapProperties = { "_TintColor", "_MainTex", "_RemapTex", "_Boost", "_AlphaBoost", "_InvFade" };

    static readonly Dictionary<string, object> cache = new();
    static readonly Dictionary<string, Func<object>> builders = new()
    {
        // Bodies, masters and drone defs.
        [K.RoR2_DLC3_Drones.DTGunnerDroneBody_prefab] = DTGunnerDroneBody,
        [K.RoR2_DLC3_Drones.DTGunnerDroneBrokenBody_prefab] = DTGunnerDroneBrokenBody,
        [K.RoR2_Base_Drones.Drone1Body_prefab] = Drone1Body,
        [K.RoR2_Base_Drones.Drone2Body_prefab] = Drone2Body,
        [K.RoR2_DLC3_Drones.JunkDroneBody_prefab] = JunkDroneBody,
        [K.RoR2_Base_Drones.Drone1Master_prefab] = () => Master("Drone1Master", K.RoR2_Base_Drones.Drone1Body_prefab, 40f),
        [K.RoR2_Base_Drones.Drone2Master_prefab] = () => Master("Drone2Master", K.RoR2_Base_Drones.Drone2Body_prefab, 25f),
        [K.RoR2_DLC3_Drones.JunkDroneMaster_prefab] = () => Master("JunkDroneMaster", K.RoR2_DLC3_Drones.JunkDroneBody_prefab, 30f),
        [K.RoR2_Base_Drones.Drone1_asset] = () => Drone("Drone1", K.RoR2_Base_Drones.Drone1Body_prefab, "DRONE_GUNNER", Drone1IconKey),
        [K.RoR2_Base_Drones.Drone2_asset] = () => Drone("Drone2", K.RoR2_Base_Drones.Drone2Body_prefab, "DRONE_HEALING", Drone2IconKey),
        [K.RoR2_DLC3_Drones.JunkDrone_asset] = () => Drone("JunkDrone", K.RoR2_DLC3_Drones.JunkDroneBody_prefab, "JUNKDRONE",
            K.RoR2_DLC3_Drones.texJunkDroneIcon_png_texJunkDroneIcon_),

        // Skills and other definitions.
        [K.RoR2_Base_Drones.Drone1BodyGun_asset] = () => Skill("Drone1BodyGun", "DRONE_GUNNER_PRIMARY", typeof(FireTurret), "Weapon", 1f),
        [K.RoR2_Base_Drones.FlameDroneBodyFlamethrower_asset] = () => Skill("FlameDroneBodyFlamethrower", "DRONE_FLAME_PRIMARY", typeof(Flamethrower), "Weapon", 5f),
        [K.RoR2_Base_Toolbot.ToolbotBodyFireGrenadeLauncher_asset] = () =>
            Skill("ToolbotBodyFireGrenadeLauncher", "TOOLBOT_PRIMARY_GRENADE", typeof(FireGrenadeLauncher), "Weapon", 1f, maxStock: 4),
        // The stand-in has no dash state of its own: the def carries its numbers and icon only.
        [K.RoR2_Base_Toolbot.ToolbotBodyToolbotDash_asset] = () =>
            Skill("ToolbotBodyToolbotDash", "TOOLBOT_UTILITY", null, "Body", 7f, InterruptPriority.PrioritySkill),
        [K.RoR2_Base_Bandit2.ResetRevolver_asset] = () =>
            Skill("ResetRevolver", "BANDIT2_SPECIAL", typeof(FireSidearmResetRevolver), "Weapon", 4f, InterruptPriority.PrioritySkill, true),
        [K.RoR2_Base_Merc.MercBodyAssaulter_asset] = () =>
            Skill("MercBodyAssaulter", "MERC_UTILITY", typeof(Assaulter2), "Body", 8f, InterruptPriority.PrioritySkill, true),
        // As the dash: no glaive state in the stand-in.
        [K.RoR2_Base_Huntress.HuntressBodyGlaive_asset] = () => Skill("HuntressBodyGlaive", "HUNTRESS_SECONDARY", null, "Weapon", 7f),
        [K.RoR2_Base_EnergizedOnEquipmentUse.bdEnergized_asset] = () => Buff("bdEnergized", new Color(0.98f, 0.62f, 0.1f)),
        [K.RoR2_DLC3.ccpDroneStandard_asset] = () => Named(ScriptableObject.CreateInstance<CharacterCameraParams>(), "ccpDroneStandard"),
        [K.RoR2_DLC3_Drones.skinJunkDroneBodyDefault_asset] = JunkDroneSkin,
        [JunkDroneSkinParamsKey] = JunkDroneSkinParams,
        [JunkDroneMeshKey] = () => Box("JunkDroneMesh", new Vector3(1.2f, 0.8f, 1.4f)),
        [K.RoR2_DLC3_Drones.skinDTGunnerlDefault_params_asset] = DTGunnerSkinParams,
        [GameStateValues.SwordImpactSoundKey] = () => Named(ScriptableObject.CreateInstance<NetworkSoundEventDef>(), "nseSwordImpact"),

        // Materials and sprites.
        [K.RoR2_DLC3_Drones.matDrone1_A_mat] = () => Deferred("matDrone1_A", new Color(0.8f, 0.8f, 0.75f), "texDrone1Diffuse"),
        [K.RoR2_DLC3_Drones.matDrone2_A_mat] = () => Deferred("matDrone2_A", new Color(0.85f, 0.9f, 0.8f), "texDrone2Diffuse"),
        [K.RoR2_DLC3_Drones.matJunkDrone_mat] = () => Deferred("matJunkDrone", new Color(0.6f, 0.55f, 0.45f), "texJunkDroneDiffuse"),
        [K.RoR2_Base_Drones.matDroneBlades_mat] = () => Deferred("matDroneBlades", new Color(0.3f, 0.3f, 0.32f), "texDroneBlades"),
        [K.RoR2_Base_Common_VFX.matGenericTrail_mat] = () => Remap("matGenericTrail", Color.white),
        [K.RoR2_Base_Missile.texMissileLauncherIcon_png_texMissileLauncherIcon_] = () => Icon("texMissileLauncherIcon"),
        [K.RoR2_DLC3_Drone_Tech.texDTGunnerDroneIcon_png_texDTGunnerDroneIcon_] = () => Icon("texDTGunnerDroneIcon"),
        [K.RoR2_DLC3_Drones.texJunkDroneIcon_png_texJunkDroneIcon_] = () => Icon("texJunkDroneIcon"),
        [Drone1IconKey] = () => Icon("texDrone1Icon"),
        [Drone2IconKey] = () => Icon("texDrone2Icon"),
        [K.RoR2_Base_UI.StandardCrosshair_prefab] = () => NewPrefab("StandardCrosshair"),

        // Projectiles and their ghosts.
        [K.RoR2_Base_Toolbot.ToolbotGrenadeLauncherProjectile_prefab] = () => ImpactProjectile("ToolbotGrenadeLauncherProjectile",
            ToolbotGrenadeGhostKey, 0.3f, speed: 60f, gravity: true, blastRadius: 8f, onWorld: true, onEnemy: true, antiGravity: 0.6f),
        [K.RoR2_Base_Commando.CommandoGrenadeProjectile_prefab] = () => ImpactProjectile("CommandoGrenadeProjectile",
            CommandoGrenadeGhostKey, 0.4f, speed: 35f, gravity: true, blastRadius: 11f, onWorld: false, onEnemy: true, fuse: 1f, antiGravity: 0.2f),
        [K.RoR2_Base_Toolbot.CryoCanisterBombletsProjectile_prefab] = () => ImpactProjectile("CryoCanisterBombletsProjectile",
            CryoCanisterGhostKey, 0.3f, speed: 20f, gravity: true, blastRadius: 5f, onWorld: true, onEnemy: true),
        [K.RoR2_Base_Common.MissileProjectile_prefab] = () => Missile(ImpactProjectile("MissileProjectile",
            MissileGhostKey, 0.3f, speed: 50f, gravity: false, blastRadius: 1f, onWorld: true, onEnemy: true)),
        [GameStateValues.TazerProjectileKey] = () => ImpactProjectile("TazerProjectile",
            TazerGhostKey, 0.3f, speed: 80f, gravity: false, blastRadius: 2f, onWorld: true, onEnemy: true, damageType: DamageType.Shock5s),
        [GameStateValues.TwinRocketProjectileKey] = () => ImpactProjectile("TwinRocketProjectile",
            TwinRocketGhostKey, 0.3f, speed: 60f, gravity: false, blastRadius: 4f, onWorld: true, onEnemy: true),
        [GameStateValues.JunkProjectileKey] = () => ImpactProjectile("JunkProjectile",
            JunkGhostKey, 0.4f, speed: 40f, gravity: true, blastRadius: 5f, onWorld: true, onEnemy: true),
        [K.RoR2_Base_Commando.FMJRamping_prefab] = FMJRamping,
        [ToolbotGrenadeGhostKey] = () => Ghost("ToolbotGrenadeLauncherProjectileGhost", new Vector3(0.4f, 0.4f, 0.6f)),
        [CommandoGrenadeGhostKey] = () => Ghost("CommandoGrenadeGhost", new Vector3(0.5f, 0.5f, 0.5f)),
        [FMJRampingGhostKey] = () => Ghost("FMJRampingGhost", new Vector3(1f, 1f, 2f)),
        [CryoCanisterGhostKey] = () => Ghost("CryoCanisterBombletsGhost", new Vector3(0.3f, 0.3f, 0.3f)),
        [MissileGhostKey] = () => Ghost("MissileGhost", new Vector3(0.2f, 0.2f, 0.8f)),
        [TazerGhostKey] = () => Ghost("TazerGhost", new Vector3(0.3f, 0.3f, 0.3f)),
        [TwinRocketGhostKey] = () => Ghost("TwinRocketGhost", new Vector3(0.2f, 0.2f, 0.7f)),
        [JunkGhostKey] = () => Ghost("JunkProjectileGhost", new Vector3(0.6f, 0.6f, 0.6f)),

        // Effects.
        [K.RoR2_Base_Commando.OmniExplosionVFXFMJ_prefab] = () => Burst("OmniExplosionVFXFMJ", new Color(1f, 0.8f, 0.4f), 1f),
        [K.RoR2_Base_Common_VFX.OmniExplosionVFX_prefab] = () => Burst("OmniExplosionVFX", new Color(1f, 0.55f, 0.2f), 1.5f),
        [K.RoR2_Base_Common_VFX.CoinImpact_prefab] = () => Burst("CoinImpact", new Color(1f, 0.85f, 0.2f), 1f),
        [GameStateValues.MuzzleFlashKey] = () => Burst("MuzzleflashStandard", new Color(1f, 0.9f, 0.6f), 0.25f),
        [GameStateValues.HitSparkKey] = () => Burst("HitsparkStandard", new Color(1f, 0.95f, 0.8f), 0.5f),
        [GameStateValues.TracerKey] = () => Burst("TracerStandard", new Color(1f, 0.9f, 0.5f), 0.2f),
        [GameStateValues.FlamethrowerEffectKey] = FlamethrowerEffect,
        [K.RoR2_DLC1_VendingMachine.VendingMachineOrbEffect_prefab] = VendingMachineOrbEffect,
        [K.RoR2_Base_TeamWarCry.TeamWarCryAura_prefab] = TeamWarCryAura,
    };

    /// The asset at that address, built once; null for an unknown or empty key.
    public static object Load(string key)
    {
        // The stub builds assets synchronously from code on first request and returns null for an
        // unknown key. Addressables loads through an asynchronous handle and reports an unknown
        // key as an InvalidKeyException on a failed load.
        if (string.IsNullOrEmpty(key) || !builders.TryGetValue(key, out var build)) return null;
        if (cache.TryGetValue(key, out var asset) && (asset is not UnityEngine.Object o || o)) return asset;
        asset = build();
        cache[key] = asset;
        return asset;
    }

    static T Load<T>(string key) where T : class => Load(key) as T;

    // ---- Plain building blocks ----

    static T Named<T>(T asset, string name) where T : UnityEngine.Object
    {
        asset.name = name;
        return asset;
    }

    static GameObject NewPrefab(string name, int layer = 0)
    {
        var go = new GameObject(name) { layer = layer };
        World.MakePrefab(go);
        return go;
    }

    static Transform Child(Transform parent, string name, Vector3 localPosition)
    {
        var t = new GameObject(name) { layer = parent.gameObject.layer }.transform;
        t.SetParent(parent, false);
        t.localPosition = localPosition;
        return t;
    }

    static Mesh Box(string name, Vector3 size) => new() { name = name, bounds = new Bounds(Vector3.zero, size) };

    static Texture2D Texture(string name, int size = 128) => new(size, size, TextureFormat.RGBA32, false) { name = name };

    static Sprite Icon(string name) => Named(Sprite.Create(Texture(name), new Rect(0f, 0f, 128f, 128f), new Vector2(0.5f, 0.5f)), name);

    static Material Deferred(string name, Color color, string texture)
    {
        var material = new Material(DeferredShader, deferredProperties) { name = name, color = color, mainTexture = Texture(texture, 512) };
        material.SetTexture("_EmTex", Texture2D.blackTexture);
        material.SetColor("_EmColor", Color.white);
        material.SetFloat("_EmPower", 1f);
        return material;
    }

    static Material Remap(string name, Color tint)
    {
        var material = new Material(RemapShader, remapProperties) { name = name, mainTexture = Texture2D.whiteTexture };
        material.SetColor("_TintColor", tint);
        material.SetTexture("_RemapTex", Texture(name + "Ramp", 256));
        material.SetFloat("_Boost", 1f);
        return material;
    }

    // A part with a box mesh drawn in the material.
    static MeshRenderer MeshPart(Transform parent, string name, Vector3 position, Vector3 size, Material material)
    {
        var part = Child(parent, name, position);
        part.gameObject.AddComponent<MeshFilter>().sharedMesh = Box(name, size);
        var renderer = part.gameObject.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        return renderer;
    }

    static CharacterModel.RendererInfo Info(Renderer renderer) =>
        new() { renderer = renderer, defaultMaterial = renderer.sharedMaterial, defaultShadowCastingMode = ShadowCastingMode.On };

    static BuffDef Buff(string name, Color color)
    {
        var buff = Named(ScriptableObject.CreateInstance<BuffDef>(), name);
        buff.iconSprite = Icon("texBuff" + name.Substring(2) + "Icon");
        buff.buffColor = color;
        return buff;
    }

    static SkillDef Skill(string name, string token, Type state, string machine, float recharge,
        InterruptPriority priority = InterruptPriority.Any, bool mustKeyPress = false, int maxStock = 1)
    {
        var skill = Named(ScriptableObject.CreateInstance<SkillDef>(), name);
        skill.skillName = name;
        skill.skillNameToken = token + "_NAME";
        skill.skillDescriptionToken = token + "_DESCRIPTION";
        skill.icon = Icon("tex" + name + "Icon");
        if (state != null) skill.activationState = new SerializableEntityStateType(state);
        skill.activationStateMachineName = machine;
        skill.baseRechargeInterval = recharge;
        skill.baseMaxStock = maxStock;
        skill.interruptPriority = priority;
        skill.mustKeyPress = mustKeyPress;
        return skill;
    }

    static SkillFamily Family(string name, SkillDef skill)
    {
        var family = Named(ScriptableObject.CreateInstance<SkillFamily>(), name);
        family.variants = new[] { new SkillFamily.Variant { skillDef = skill, viewableNode = new ViewablesCatalog.Node(skill.skillNameToken, false, null) } };
        return family;
    }

    // ---- Bodies ----

    // What one drone body is made of; the parts each body adds go on `model`.
    sealed class BodyBuild
    {
        public GameObject root;
        public CharacterBody body;
        public HealthComponent health;
        public Transform model;
        public ChildLocator locator;
        public CharacterModel characterModel;
        public EntityStateMachine bodyMachine, weaponMachine;
        public SkillLocator skills;
        public readonly List<CharacterModel.RendererInfo> renderers = new();

        public void Muzzle(string name, Vector3 position)
        {
            var pairs = new List<ChildLocator.NameTransformPair>(locator.transformPairs)
            {
                new() { name = name, transform = Child(model, name, position) },
            };
            locator.transformPairs = pairs.ToArray();
        }

        public GenericSkill AddSkill(string slotName, SkillDef skill)
        {
            var slot = root.AddComponent<GenericSkill>();
            slot.skillName = slotName;
            slot._skillFamily = Family(root.name + slotName + "Family", skill);
            return slot;
        }

        public void Finish()
        {
            characterModel.baseRendererInfos = renderers.ToArray();
        }
    }

    // A flying drone: stats, team, health, input, rigidbody motion, a capsule hull, the model with a hurt box,
    // the Body (flying) and Weapon machines, death by falling, and the skill slots.
    static BodyBuild FlyingBody(string name, string token, string modelName, float health, float damage, float speed,
        float armor, float hullRadius, float hullLength)
    {
        var b = new BodyBuild { root = NewPrefab(name) };
        var root = b.root;
        root.AddComponent<NetworkIdentity>();
        b.body = root.AddComponent<CharacterBody>();
        b.body.baseNameToken = token + "_BODY_NAME";
        b.body.subtitleNameToken = token + "_BODY_SUBTITLE";
        b.body.bodyFlags = CharacterBody.BodyFlags.Mechanical;
        b.body.portraitIcon = Texture("tex" + name + "Portrait");
        b.body.baseMaxHealth = health;
        b.body.baseRegen = health / 100f;
        b.body.baseDamage = damage;
        b.body.baseMoveSpeed = speed;
        b.body.baseArmor = armor;
        b.body.baseCrit = 1f;
        b.body.autoCalculateLevelStats = true;
        b.body.defaultCrosshairPrefab = Load<GameObject>(K.RoR2_Base_UI.StandardCrosshair_prefab);
        root.AddComponent<TeamComponent>();
        b.health = root.AddComponent<HealthComponent>();
        root.AddComponent<InputBankTest>();
        var rigid = root.AddComponent<Rigidbody>();
        rigid.mass = 100f;
        rigid.useGravity = false;
        rigid.drag = 1f;
        rigid.angularDrag = 1f;
        root.AddComponent<RigidbodyMotor>().rigid = rigid;
        root.AddComponent<RigidbodyDirection>();
        var hull = root.AddComponent<CapsuleCollider>();
        hull.radius = hullRadius;
        hull.height = hullLength;
        hull.direction = 2;
        root.AddComponent<CameraTargetParams>().cameraParams = Load<CharacterCameraParams>(K.RoR2_DLC3.ccpDroneStandard_asset);

        var modelBase = Child(root.transform, "ModelBase", Vector3.zero);
        b.model = Child(modelBase, modelName, Vector3.zero);
        b.characterModel = b.model.gameObject.AddComponent<CharacterModel>();
        b.characterModel.body = b.body;
        b.locator = b.model.gameObject.AddComponent<ChildLocator>();
        var hurt = Child(b.model, "HurtBox", Vector3.zero);
        hurt.gameObject.layer = LayerIndex.entityPrecise.intVal;
        var hurtCollider = hurt.gameObject.AddComponent<CapsuleCollider>();
        hurtCollider.radius = hullRadius;
        hurtCollider.height = hullLength;
        hurtCollider.direction = 2;
        var hurtBox = hurt.gameObject.AddComponent<HurtBox>();
        hurtBox.healthComponent = b.health;
        hurtBox.isBullseye = true;
        var locator = root.AddComponent<ModelLocator>();
        locator.modelTransform = b.model;
        locator.modelBaseTransform = modelBase;

        b.bodyMachine = Machine(root, "Body", typeof(FlyState));
        b.weaponMachine = Machine(root, "Weapon", typeof(Idle));
        root.AddComponent<NetworkStateMachine>().stateMachines = new[] { b.bodyMachine, b.weaponMachine };
        var death = root.AddComponent<CharacterDeathBehavior>();
        death.deathStateMachine = b.bodyMachine;
        death.deathState = new SerializableEntityStateType(typeof(EntityStates.Drone.DeathState));
        death.idleStateMachine = new[] { b.weaponMachine };
        root.AddComponent<SetStateOnHurt>().targetStateMachine = b.bodyMachine;
        b.skills = root.AddComponent<SkillLocator>();
        return b;
    }

    static EntityStateMachine Machine(GameObject root, string name, Type state)
    {
        var machine = root.AddComponent<EntityStateMachine>();
        machine.customName = name;
        machine.initialStateType = machine.mainStateType = new SerializableEntityStateType(state);
        return machine;
    }

    static GameObject DTGunnerDroneBody()
    {
        var b = FlyingBody("DTGunnerDroneBody", "DTGUNNERDRONE", "mdlDTGunnerDrone", 170f, 14f, 15f, 15f, 0.6f, 1.6f);
        // The stand-in's own flag bit for the operator drone's look; the survivor clone clears it.
        b.body.bodyFlags |= (CharacterBody.BodyFlags)(1u << 22);
        b.body.preferredInitialStateType = new SerializableEntityStateType(typeof(FlyState));
        var material = Deferred("matDTGunnerDrone", new Color(0.7f, 0.72f, 0.75f), "texDTGunnerDroneDiffuse");
        b.renderers.Add(Info(MeshPart(b.model, "DTGunnerDroneMesh", Vector3.zero, new Vector3(1f, 0.7f, 1.5f), material)));
        b.renderers.Add(Info(MeshPart(b.model, "DTGunnerDroneBlades", new Vector3(0f, 0.45f, 0f), new Vector3(1.6f, 0.05f, 1.6f),
            Load<Material>(K.RoR2_Base_Drones.matDroneBlades_mat))));
        b.Muzzle("Muzzle", new Vector3(0f, -0.1f, 0.9f));
        b.skills.primary = b.AddSkill("Primary", Skill("DTGunnerDroneBodyGun", "DTGUNNERDRONE_PRIMARY", typeof(FireTurret), "Weapon", 1f));
        b.Finish();
        return b.root;
    }

    static GameObject Drone1Body()
    {
        var b = FlyingBody("Drone1Body", "DRONE_GUNNER", "mdlDrone1", 150f, 12f, 17f, 0f, 0.5f, 1.4f);
        b.renderers.Add(Info(MeshPart(b.model, "Drone1Mesh", Vector3.zero, new Vector3(0.9f, 0.6f, 1.3f), Load<Material>(K.RoR2_DLC3_Drones.matDrone1_A_mat))));
        b.renderers.Add(Info(MeshPart(b.model, "Drone1Blades", new Vector3(0f, 0.4f, 0f), new Vector3(1.4f, 0.05f, 1.4f), Load<Material>(K.RoR2_Base_Drones.matDroneBlades_mat))));
        b.Muzzle("Muzzle", new Vector3(0f, -0.1f, 0.8f));
        b.skills.primary = b.AddSkill("Primary", Load<SkillDef>(K.RoR2_Base_Drones.Drone1BodyGun_asset));
        b.Finish();
        return b.root;
    }

    static GameObject Drone2Body()
    {
        var b = FlyingBody("Drone2Body", "DRONE_HEALING", "mdlDrone2", 150f, 10f, 17f, 0f, 0.5f, 1.4f);
        b.renderers.Add(Info(MeshPart(b.model, "Drone2Mesh", Vector3.zero, new Vector3(0.9f, 0.6f, 1.3f), Load<Material>(K.RoR2_DLC3_Drones.matDrone2_A_mat))));
        b.renderers.Add(Info(MeshPart(b.model, "Drone2Blades", new Vector3(0f, 0.4f, 0f), new Vector3(1.4f, 0.05f, 1.4f), Load<Material>(K.RoR2_Base_Drones.matDroneBlades_mat))));
        b.Muzzle("Muzzle", new Vector3(0f, -0.2f, 0.6f));
        b.Finish();
        return b.root;
    }

    // The junk drone's model is skinned: its mesh comes from the default skin (JunkDroneSkinParamsKey).
    static GameObject JunkDroneBody()
    {
        var b = FlyingBody("JunkDroneBody", "JUNKDRONE", "mdlJunkDrone", 200f, 12f, 15f, 0f, 0.6f, 1.5f);
        var armature = Child(b.model, "JunkDroneArmature", Vector3.zero);
        var bone = Child(armature, "Body", Vector3.zero);
        Child(bone, "Head", new Vector3(0f, 0.4f, 0.3f));
        var mesh = Child(b.model, "JunkDroneMesh", Vector3.zero).gameObject.AddComponent<SkinnedMeshRenderer>();
        mesh.sharedMaterial = Load<Material>(K.RoR2_DLC3_Drones.matJunkDrone_mat);
        b.renderers.Add(Info(mesh));
        b.Muzzle("Muzzle", new Vector3(0f, 0f, 0.8f));
        b.Muzzle("BombPoint", new Vector3(0f, -0.5f, 0f));
        b.skills.primary = b.AddSkill("Primary", Skill("JunkDroneBodyFireJunk", "JUNKDRONE_PRIMARY", typeof(CommandFireJunk), "Weapon", 5f));
        b.Finish();
        b.model.gameObject.AddComponent<ModelSkinController>().skins = new[] { Load<SkinDef>(K.RoR2_DLC3_Drones.skinJunkDroneBodyDefault_asset) };
        return b.root;
    }

    static SkinDef JunkDroneSkin()
    {
        var skin = Named(ScriptableObject.CreateInstance<SkinDef>(), "skinJunkDroneBodyDefault");
        skin.nameToken = "DEFAULT_SKIN";
        skin.icon = Icon("texJunkDroneSkinIcon");
        skin.skinDefParamsAddress = new AssetReferenceT<SkinDefParams>(JunkDroneSkinParamsKey);
        return skin;
    }

    // Rebuilt from the junk drone prefab, so the replacement names the prefab's own renderer.
    static SkinDefParams JunkDroneSkinParams()
    {
        var parameters = Named(ScriptableObject.CreateInstance<SkinDefParams>(), "skinJunkDroneBodyDefault_params");
        var body = Load<GameObject>(K.RoR2_DLC3_Drones.JunkDroneBody_prefab);
        var model = body ? body.GetComponent<ModelLocator>().modelTransform : null;
        var renderer = model ? model.GetComponentInChildren<SkinnedMeshRenderer>() : null;
        parameters.meshReplacements = new[]
        {
            new SkinDefParams.MeshReplacement { renderer = renderer, meshAddress = new AssetReferenceT<Mesh>(JunkDroneMeshKey) },
        };
        return parameters;
    }

    static SkinDefParams DTGunnerSkinParams()
    {
        var parameters = Named(ScriptableObject.CreateInstance<SkinDefParams>(), "skinDTGunnerDefault_params");
        var model = Load<GameObject>(K.RoR2_DLC3_Drones.DTGunnerDroneBody_prefab).GetComponent<ModelLocator>().modelTransform;
        parameters.rendererInfos = (CharacterModel.RendererInfo[])model.GetComponent<CharacterModel>().baseRendererInfos.Clone();
        return parameters;
    }

    // A broken drone lying on the ground: a purchasable wreck with a body to repair and smoke from its shell.
    static GameObject DTGunnerDroneBrokenBody()
    {
        var root = NewPrefab("DTGunnerDroneBrokenBody");
        root.AddComponent<NetworkIdentity>();
        var body = root.AddComponent<CharacterBody>();
        body.baseNameToken = "DTGUNNERDRONE_BROKEN_NAME";
        body.bodyFlags = CharacterBody.BodyFlags.Mechanical;
        body.baseMaxHealth = 170f;
        body.autoCalculateLevelStats = true;
        root.AddComponent<TeamComponent>();
        var health = root.AddComponent<HealthComponent>();
        var rigid = root.AddComponent<Rigidbody>();
        rigid.isKinematic = true;
        rigid.useGravity = false;
        var shell = root.AddComponent<BoxCollider>();
        shell.size = new Vector3(1f, 0.6f, 1.5f);
        shell.center = new Vector3(0f, 0.3f, 0f);
        var modelBase = Child(root.transform, "ModelBase", Vector3.zero);
        var model = Child(modelBase, "mdlDTGunnerDroneBroken", Vector3.zero);
        var characterModel = model.gameObject.AddComponent<CharacterModel>();
        characterModel.body = body;
        model.gameObject.AddComponent<ChildLocator>();
        var renderer = MeshPart(model, "Body", new Vector3(0f, 0.3f, 0f), new Vector3(1f, 0.6f, 1.5f),
            Deferred("matDTGunnerDroneBroken", new Color(0.45f, 0.45f, 0.47f), "texDTGunnerDroneBrokenDiffuse"));
        characterModel.baseRendererInfos = new[] { Info(renderer) };
        var smoke = Child(model, "Smoke", new Vector3(0f, 0.6f, 0f)).gameObject.AddComponent<ParticleSystem>();
        var shape = smoke.shape;
        shape.shapeType = ParticleSystemShapeType.MeshRenderer;
        shape.meshRenderer = renderer;
        var hurt = Child(model, "HurtBox", new Vector3(0f, 0.3f, 0f));
        hurt.gameObject.layer = LayerIndex.entityPrecise.intVal;
        var hurtCollider = hurt.gameObject.AddComponent<CapsuleCollider>();
        hurtCollider.radius = 0.5f;
        hurtCollider.height = 1.5f;
        hurtCollider.direction = 2;
        hurt.gameObject.AddComponent<HurtBox>().healthComponent = health;
        var skin = Named(ScriptableObject.CreateInstance<SkinDef>(), "skinDTGunnerDroneBrokenDefault");
        skin.rootObject = model.gameObject;
        model.gameObject.AddComponent<ModelSkinController>().skins = new[] { skin };
        var locator = root.AddComponent<ModelLocator>();
        locator.modelTransform = model;
        locator.modelBaseTransform = modelBase;
        var machine = Machine(root, "Body", typeof(Idle));
        root.AddComponent<NetworkStateMachine>().stateMachines = new[] { machine };
        root.AddComponent<SkillLocator>();
        root.AddComponent<Hologram.HologramProjector>();
        root.AddComponent<PurchaseInteraction>();
        root.AddComponent<Highlight>();
        return root;
    }

    // ---- Masters and drone defs ----

    // A drone's AI master: follows its leader, fights enemies in range with its primary.
    static GameObject Master(string name, string bodyKey, float range)
    {
        var root = NewPrefab(name);
        root.AddComponent<NetworkIdentity>();
        root.AddComponent<CharacterMaster>().bodyPrefab = Load<GameObject>(bodyKey);
        root.AddComponent<Inventory>();
        root.AddComponent<BaseAI>().enemyAttentionDuration = 5f;
        Driver(root, "HardLeashToLeader", SkillSlot.None, AISkillDriver.TargetType.CurrentLeader, 60f, float.PositiveInfinity,
            AISkillDriver.MovementType.ChaseMoveTarget, AISkillDriver.AimType.AtMoveTarget, sprint: true);
        Driver(root, "StrafeNearbyEnemies", SkillSlot.Primary, AISkillDriver.TargetType.CurrentEnemy, 0f, range,
            AISkillDriver.MovementType.StrafeMovetarget, AISkillDriver.AimType.AtCurrentEnemy);
        Driver(root, "ChaseEnemies", SkillSlot.Primary, AISkillDriver.TargetType.CurrentEnemy, range, range * 2f,
            AISkillDriver.MovementType.ChaseMoveTarget, AISkillDriver.AimType.AtCurrentEnemy);
        Driver(root, "IdleNearLeader", SkillSlot.None, AISkillDriver.TargetType.CurrentLeader, 0f, 15f,
            AISkillDriver.MovementType.Stop, AISkillDriver.AimType.AtMoveTarget);
        Driver(root, "ReturnToLeader", SkillSlot.None, AISkillDriver.TargetType.CurrentLeader, 0f, float.PositiveInfinity,
            AISkillDriver.MovementType.ChaseMoveTarget, AISkillDriver.AimType.AtMoveTarget);
        return root;
    }

    static void Driver(GameObject master, string name, SkillSlot slot, AISkillDriver.TargetType target, float min, float max,
        AISkillDriver.MovementType movement, AISkillDriver.AimType aim, bool sprint = false)
    {
        var driver = master.AddComponent<AISkillDriver>();
        driver.customName = name;
        driver.skillSlot = slot;
        driver.moveTargetType = target;
        driver.minDistance = min;
        driver.maxDistance = max;
        driver.movementType = movement;
        driver.aimType = aim;
        driver.shouldSprint = sprint;
        driver.selectionRequiresTargetLoS = target == AISkillDriver.TargetType.CurrentEnemy;
        driver.activationRequiresTargetLoS = target == AISkillDriver.TargetType.CurrentEnemy;
    }

    static DroneDef Drone(string name, string bodyKey, string token, string iconKey)
    {
        var drone = Named(ScriptableObject.CreateInstance<DroneDef>(), name);
        drone.bodyPrefab = Load<GameObject>(bodyKey);
        drone.nameToken = token + "_BODY_NAME";
        drone.skillDescriptionToken = token + "_SKILL_DESCRIPTION";
        drone.droneBrokenSpawnCard = Named(ScriptableObject.CreateInstance<ScriptableObject>(), "iscBroken" + name);
        drone.iconSprite = Load<Sprite>(iconKey);
        drone.iconSpriteReference = new AssetReferenceT<Sprite>(iconKey);
        return drone;
    }

    // ---- Projectiles ----

    static GameObject ProjectileBase(string name, string ghostKey, float radius, float speed, bool gravity)
    {
        var root = NewPrefab(name, LayerIndex.projectile.intVal);
        root.AddComponent<NetworkIdentity>();
        var controller = root.AddComponent<ProjectileController>();
        controller.ghostPrefabAddress = new AssetReferenceT<GameObject>(ghostKey);
        root.AddComponent<TeamFilter>();
        root.AddComponent<ProjectileDamage>();
        var rigid = root.AddComponent<Rigidbody>();
        rigid.useGravity = gravity;
        rigid.mass = 1f;
        root.AddComponent<SphereCollider>().radius = radius;
        var simple = root.AddComponent<ProjectileSimple>();
        simple.desiredForwardSpeed = speed;
        simple.lifetime = 5f;
        root.AddComponent<ProjectileNetworkTransform>();
        return root;
    }

    // Explodes for its damage in blastRadius on hitting the world or an enemy (or when the fuse runs out).
    static GameObject ImpactProjectile(string name, string ghostKey, float radius, float speed, bool gravity, float blastRadius,
        bool onWorld, bool onEnemy, float fuse = 0f, float antiGravity = 0f, DamageType damageType = DamageType.Generic)
    {
        var root = ProjectileBase(name, ghostKey, radius, speed, gravity);
        root.GetComponent<ProjectileDamage>().damageType = new DamageTypeCombo(damageType, DamageTypeExtended.Generic, DamageSource.NoneSpecified);
        var explosion = root.AddComponent<ProjectileImpactExplosion>();
        explosion.blastRadius = blastRadius;
        explosion.blastDamageCoefficient = 1f;
        explosion.destroyOnWorld = onWorld;
        explosion.detonateOnEnemy = onEnemy;
        explosion.lifetime = fuse;
        explosion.impactRadius = radius;
        explosion.explosionEffect = Load<GameObject>(K.RoR2_Base_Common_VFX.OmniExplosionVFX_prefab);
        if (antiGravity > 0f) root.AddComponent<AntiGravityForce>().antiGravityCoefficient = antiGravity;
        return root;
    }

    // Homes in on the nearest enemy once launched.
    static GameObject Missile(GameObject root)
    {
        root.AddComponent<MissileController>().maxVelocity = root.GetComponent<ProjectileSimple>().desiredForwardSpeed;
        return root;
    }

    // A piercing round: hits what its hit box overlaps as it flies.
    static GameObject FMJRamping()
    {
        var root = ProjectileBase("FMJRamping", FMJRampingGhostKey, 0.5f, 120f, false);
        root.GetComponent<ProjectileSimple>().lifetime = 1.5f;
        root.GetComponent<ProjectileSimple>().lifetimeExpiredEffect = Load<GameObject>(K.RoR2_Base_Commando.OmniExplosionVFXFMJ_prefab);
        var hitBox = Child(root.transform, "Hitbox", Vector3.zero);
        hitBox.localScale = new Vector3(2f, 2f, 3f);
        var group = root.AddComponent<HitBoxGroup>();
        group.groupName = "FMJ";
        group.hitBoxes = new[] { hitBox.gameObject.AddComponent<HitBox>() };
        var attack = root.AddComponent<ProjectileOverlapAttack>();
        attack.damageCoefficient = 1f;
        attack.resetInterval = -1f;
        attack.impactEffect = Load<GameObject>(GameStateValues.HitSparkKey);
        attack.onServerHit = new UnityEngine.Events.UnityEvent();
        var collider = Child(root.transform, "Collider", Vector3.zero).gameObject.AddComponent<BoxCollider>();
        collider.size = new Vector3(0.5f, 0.5f, 1f);
        return root;
    }

    static GameObject Ghost(string name, Vector3 size)
    {
        var root = NewPrefab(name);
        root.AddComponent<ProjectileGhostController>();
        MeshPart(root.transform, "Mesh", Vector3.zero, size, Remap("mat" + name, Color.white));
        return root;
    }

    // ---- Effects ----

    // An effect burst: particles and a flash drawn in a remapped material, and a light; scaled by EffectData.scale.
    static GameObject Burst(string name, Color color, float duration)
    {
        var root = NewPrefab(name);
        root.AddComponent<EffectComponent>().applyScale = true;
        root.AddComponent<VFXAttributes>().vfxPriority = VFXAttributes.VFXPriority.Medium;
        root.AddComponent<DestroyOnTimer>().duration = duration;
        var particles = Child(root.transform, "Particles", Vector3.zero).gameObject.AddComponent<ParticleSystem>();
        var main = particles.main;
        main.startColor = new ParticleSystem.MinMaxGradient(color);
        MeshPart(root.transform, "Flash", Vector3.zero, Vector3.one, Remap("mat" + name, color));
        var light = Child(root.transform, "Point Light", Vector3.zero).gameObject.AddComponent<Light>();
        light.color = color;
        light.range = 8f;
        return root;
    }

    // Attached under a muzzle by the flamethrower state for as long as it fires.
    static GameObject FlamethrowerEffect()
    {
        var root = NewPrefab("FlamethrowerEffect");
        var particles = Child(root.transform, "Flames", Vector3.zero).gameObject.AddComponent<ParticleSystem>();
        var main = particles.main;
        main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.6f, 0.1f), new Color(1f, 0.3f, 0f));
        MeshPart(root.transform, "FlameCone", new Vector3(0f, 0f, 5f), new Vector3(2f, 2f, 10f), Remap("matFlamethrower", new Color(1f, 0.5f, 0.1f)));
        return root;
    }

    // A can flying to its target (an orb effect).
    static GameObject VendingMachineOrbEffect()
    {
        var root = NewPrefab("VendingMachineOrbEffect");
        root.AddComponent<EffectComponent>().applyScale = false;
        root.AddComponent<VFXAttributes>().vfxPriority = VFXAttributes.VFXPriority.Always;
        root.AddComponent<OrbEffect>();
        var can = MeshPart(root.transform, "Can", Vector3.zero, new Vector3(0.2f, 0.35f, 0.2f),
            Deferred("matVendingMachineCan", new Color(0.8f, 0.2f, 0.2f), "texVendingMachineCan"));
        can.transform.localScale = Vector3.one * 2f;
        var trail = Child(root.transform, "Trail", Vector3.zero).gameObject.AddComponent<ParticleSystem>();
        var main = trail.main;
        main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.9f, 0.6f));
        return root;
    }

    // A ring around a buffed body, shown while the buff lasts.
    static GameObject TeamWarCryAura()
    {
        var root = NewPrefab("TeamWarCryAura");
        var effect = root.AddComponent<TemporaryVisualEffect>();
        var visual = Child(root.transform, "Visual", Vector3.zero);
        effect.visualTransform = visual;
        effect.radius = 1f;
        var color = new Color(1f, 0.3f, 0.1f);
        var particles = Child(visual, "Embers", Vector3.zero).gameObject.AddComponent<ParticleSystem>();
        var main = particles.main;
        main.startColor = new ParticleSystem.MinMaxGradient(color);
        MeshPart(visual, "Ring", Vector3.zero, new Vector3(2f, 0.1f, 2f), Remap("matTeamWarCryRing", color));
        Child(visual, "Point Light", Vector3.zero).gameObject.AddComponent<Light>().color = color;
        return root;
    }
}
