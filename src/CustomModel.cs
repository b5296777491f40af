/*
 * Grafts models from a mod asset bundle onto drone body prefabs, replacing or extending the game's
 * renderers, skins, child locator points and hurtbox shapes. Apply, ApplyJunkLook and ApplyWreck
 * each remove or reuse the prefab's renderers, place new geometry through Place or a clone, swap
 * materials through ModelMaterials, and then register the result with CharacterModel and a fresh
 * default SkinDef. MeshBounds supplies the measurements used for recentering the model and for
 * sizing the body collider and hurtboxes. The bundle is opened once and shared by every call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RoR2;
using RoR2.ContentManagement;
using RoR2BepInExPack;
using GameAssetPathsBetter = RoR2BepInExPack.GameAssetPathsBetter;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;

namespace CommandoDrone;

internal static class CustomModel
{
    private const string BundleName = "commandodrone";

    /// <summary>
    /// Rotor spin speed about the rotor's local Z axis; rotors on the negative-x side get the
    /// negated value.
    /// </summary>
    private const float RotorDegreesPerSecond = 1080f;

    /// <summary>
    /// Multiplier applied to every bundle model's scale on top of the per-call scale argument.
    /// </summary>
    private const float ExportScale = 2f;

    internal static Texture2D LoadTexture(string name) => Bundle.LoadAsset<Texture2D>(name);

    private static AssetBundle bundle;

    /// <summary>
    /// Opens the file named by BundleName in the plugin assembly's folder on first access and
    /// reuses that bundle afterwards; Unity's implicit bool check reopens it only if the cached
    /// bundle was unloaded.
    /// </summary>
    private static AssetBundle Bundle =>
        bundle ? bundle : bundle = AssetBundle.LoadFromFile(Path.Combine(Path.GetDirectoryName(typeof(CustomModel).Assembly.Location), BundleName));

    /// <summary>
    /// Instantiates a bundle prefab under parent, turned 180° about Y relative to the body root and
    /// moved to the body root's position. Only the x component of the parent's lossy scale is read.
    /// With scale 1 and a parent lossy scale of 0.5, the prefab's local scale is multiplied by 2 ×
    /// 1 / 0.5 = 4, which cancels the parent's scale and leaves the net ExportScale.
    /// </summary>
    private static Transform Place(GameObject bodyPrefab, Transform parent, string modelName, float scale = 1f)
    {
        GameObject prefab = Bundle.LoadAsset<GameObject>(modelName);
        Transform model = UnityEngine.Object.Instantiate(prefab, parent).transform;
        Transform bodyRoot = bodyPrefab.transform;
        model.rotation = bodyRoot.rotation * Quaternion.Euler(0f, 180f, 0f) * prefab.transform.localRotation;
        model.localScale = prefab.transform.localScale * (ExportScale * scale / parent.lossyScale.x);
        model.position = bodyRoot.position;
        return model;
    }

    /// <summary>
    /// Replaces the drone's look outright.
    /// </summary>
    internal static void Apply(GameObject bodyPrefab, string modelName, Sprite skinIcon = null, float scale = 1f)
    {
        Transform parent = bodyPrefab.GetComponent<ModelLocator>().modelTransform;
        Transform modelBase = parent.parent;
        CharacterModel characterModel = parent.GetComponent<CharacterModel>();

        // The old renderers and the skin controller are removed before Place runs, so the new
        // model's renderers are not destroyed here. SetDefaultSkin later adds a fresh controller.
        foreach (Renderer renderer in parent.GetComponentsInChildren<Renderer>(true).Where(r => r is MeshRenderer or SkinnedMeshRenderer))
        {
            UnityEngine.Object.DestroyImmediate(renderer);
        }
        UnityEngine.Object.DestroyImmediate(parent.GetComponent<ModelSkinController>());

        Transform model = Place(bodyPrefab, parent, modelName, scale);

        Bounds mesh = MeshBounds(model, modelBase);
        // Shifts the model so that its mesh bounds are centered on the model base's X and Z.
        // Height is left untouched.
        model.position += modelBase.TransformVector(new Vector3(-mesh.center.x, 0f, -mesh.center.z));

        MeshRenderer[] renderers = model.GetComponentsInChildren<MeshRenderer>(true);
        ModelMaterials materials = new(Bundle);
        // Each MeshRenderer gets its material swapped, and the swapped material becomes its
        // default, so the skin and CharacterModel both restore the replacement rather than the
        // imported material.
        characterModel.baseRendererInfos = renderers.Select(r =>
        {
            r.sharedMaterial = materials.For(r.sharedMaterial);
            return new CharacterModel.RendererInfo { renderer = r, defaultMaterial = r.sharedMaterial, defaultShadowCastingMode = ShadowCastingMode.On };
        }).ToArray();
        SetDefaultSkin(parent, bodyPrefab.name + "Default", skinIcon, characterModel.baseRendererInfos);

        foreach (Transform rotor in model.GetComponentsInChildren<Transform>(true).Where(t => t.name.StartsWith("Rotor")))
        {
            // A rotor at local x = -0.4 gets side -1 and spins at -1080°/s, mirroring the rotor at
            // +0.4.
            float side = rotor.localPosition.x < 0f ? -1f : 1f;
            rotor.gameObject.AddComponent<RotateObject>().rotationSpeed = new Vector3(0f, 0f, RotorDegreesPerSecond * side);
        }

        ChildLocator childLocator = parent.GetComponent<ChildLocator>();
        // One unscaled flame point serves all three Muzzle entries. Points missing from the model
        // yield null, and SetChildren then keeps the prefab's existing entry for that name.
        Transform unscaledFlame = Unscaled(FindChild(model, "FlameMuzzle"));
        SetChildren(childLocator,
            ("Muzzle", Unscaled(FindChild(model, "Muzzle"))),
            ("SniperMuzzle", Unscaled(FindChild(model, "SniperMuzzle"))),
            ("MuzzleLeft", unscaledFlame),
            ("MuzzleRight", unscaledFlame),
            ("MuzzleCenter", unscaledFlame),
            ("BombPoint", Unscaled(FindChild(model, "BombPoint"))),
            ("RocketLeft", Unscaled(FindChild(model, "RocketLeft"))),
            ("RocketRight", Unscaled(FindChild(model, "RocketRight"))),
            ("CannonMuzzle", Unscaled(FindChild(model, "CannonMuzzle"))));

        // Every transform whose name starts with Broadside is registered under its own name, so
        // any number of these points can be exposed.
        SetChildren(childLocator,
            model.GetComponentsInChildren<Transform>(true)
                .Where(t => t.name.StartsWith("Broadside"))
                .Select(t => (t.name, Unscaled(t)))
                .ToArray());

        // Runs after placement and recentering, so the hurtboxes are measured against the new
        // model's final position.
        FitHurtBoxes(parent, model);
        model.gameObject.AddComponent<ArmAimer>();
    }

    /// <summary>
    /// Fits the body's first non-trigger capsule around all meshes whose object name starts with
    /// meshPrefix, measured in the body's space. Direction 2 lays the capsule along Z. The
    /// capsule's height is the Z extent and its radius is half the smaller of the X and Y extents.
    /// If no mesh matches, the bounds stay default, and the capsule collapses to zero size at the
    /// origin. First throws if the body has no solid capsule.
    /// </summary>
    internal static void FitBodyCollider(GameObject bodyPrefab, string meshPrefix)
    {
        Transform model = bodyPrefab.GetComponent<ModelLocator>().modelTransform;
        CapsuleCollider collider = bodyPrefab.GetComponents<CapsuleCollider>().First(c => !c.isTrigger);
        Bounds bounds = default;
        bool first = true;
        foreach (MeshFilter part in model.GetComponentsInChildren<MeshFilter>(true).Where(f => f.name.StartsWith(meshPrefix)))
        {
            Bounds partBounds = MeshBounds(part.transform, bodyPrefab.transform);
            if (first)
            {
                bounds = partBounds;
            }
            else
            {
                bounds.Encapsulate(partBounds);
            }
            first = false;
        }
        collider.direction = 2;
        collider.center = bounds.center;
        collider.height = bounds.size.z;
        collider.radius = Mathf.Min(bounds.size.x, bounds.size.y) / 2f;
    }

    /// <summary>
    /// Creates an unparented instance of a bundle prefab with its materials swapped. Unlike Apply,
    /// nothing is registered with a body.
    /// </summary>
    internal static GameObject InstantiateModel(string modelName)
    {
        GameObject model = UnityEngine.Object.Instantiate(Bundle.LoadAsset<GameObject>(modelName));
        ModelMaterials materials = new(Bundle);
        foreach (MeshRenderer renderer in model.GetComponentsInChildren<MeshRenderer>(true))
        {
            renderer.sharedMaterial = materials.For(renderer.sharedMaterial);
        }
        return model;
    }

    /// <summary>
    /// Moves each Attach_ group of the attachment model onto the bone it names and
    /// gives the skinned parts the camo material.
    /// </summary>
    /// <param name="texture">
    /// The camo texture from the bundle, or null for the game's own.
    /// </param>
    internal static void ApplyJunkLook(GameObject bodyPrefab, string attachments = "Junk Attachments", string texture = "texJunkDroneCamo")
    {
        Transform parent = bodyPrefab.GetComponent<ModelLocator>().modelTransform;
        Material camoMaterial = DroneSurvivor.Load<Material>(GameAssetPathsBetter.RoR2_DLC3_Drones.matJunkDrone_mat);
        // A null texture shares the game's junk camo material itself. Otherwise a copy carries the
        // bundle texture, so the game's material stays unchanged.
        Material camo = texture == null
            ? camoMaterial
            : new Material(camoMaterial) { mainTexture = Bundle.LoadAsset<Texture2D>(texture) };
        Transform model = Place(bodyPrefab, parent, attachments);
        ModelMaterials materials = new(Bundle);
        foreach (MeshRenderer renderer in model.GetComponentsInChildren<MeshRenderer>(true))
        {
            renderer.sharedMaterial = materials.For(renderer.sharedMaterial);
        }

        Transform[] bones = parent.GetComponentsInChildren<Transform>(true);
        // ToArray snapshots the groups first, because reparenting them during enumeration would
        // alter the hierarchy being walked.
        foreach (Transform group in model.GetComponentsInChildren<Transform>(true).Where(t => t.name.StartsWith("Attach_")).ToArray())
        {
            // The bone name is the group name without its prefix, so Attach_Head is matched to a
            // transform named exactly Head anywhere in the model.
            Transform bone = bones.FirstOrDefault(b => b.name == group.name["Attach_".Length..]);
            if (bone)
            {
                group.SetParent(bone, true);
            }
            else
            {
                CommandoDronePlugin.Log.LogWarning("Junk Drone has no bone for " + group.name);
            }
        }
        // After the matched groups have moved onto bones, the leftover attachment root is
        // destroyed together with any group that found no bone.
        UnityEngine.Object.DestroyImmediate(model.gameObject);

        // Skinned renderers, which belong to the body's own rig, are given the camo. Mesh
        // renderers, including the moved attachments, keep their swapped materials. The loop below
        // writes these defaults onto the renderers immediately.
        CharacterModel.RendererInfo[] renderers = parent.GetComponentsInChildren<Renderer>(true)
            .Where(r => r is MeshRenderer or SkinnedMeshRenderer)
            .Select(r => new CharacterModel.RendererInfo
            {
                renderer = r,
                defaultMaterial = r is SkinnedMeshRenderer ? camo : r.sharedMaterial,
                defaultShadowCastingMode = ShadowCastingMode.On,
            }).ToArray();
        foreach (CharacterModel.RendererInfo info in renderers)
        {
            info.renderer.sharedMaterial = info.defaultMaterial;
        }

        SkinDef camoSkin = DroneSurvivor.Load<SkinDef>(GameAssetPathsBetter.RoR2_DLC3_Drones.skinJunkDroneBodyDefault_asset);
        // Passing the game's junk skin as a base skin lets the new default layer its renderer
        // infos over that skin, and the new default also reuses that skin's icon.
        SetDefaultSkin(parent, bodyPrefab.name + "Default", camoSkin.icon, renderers, camoSkin);
    }

    /// <summary>
    /// Swaps the wreck's own renderers for a stripped copy of the Wingman's model.
    /// </summary>
    internal static void ApplyWreck(GameObject wreck, GameObject wingmanBody)
    {
        Transform parent = wreck.GetComponent<ModelLocator>().modelTransform;
        foreach (Renderer renderer in parent.GetComponentsInChildren<Renderer>(true).Where(r => r is MeshRenderer or SkinnedMeshRenderer))
        {
            UnityEngine.Object.DestroyImmediate(renderer);
        }
        UnityEngine.Object.DestroyImmediate(parent.GetComponent<ModelSkinController>());

        Transform src = wingmanBody.GetComponent<ModelLocator>().modelTransform;
        // The clone is parented to the wreck's model at once, so the later scale math can divide
        // by this parent's lossy scale.
        Transform model = UnityEngine.Object.Instantiate(src.gameObject, parent).transform;
        StripToVisuals(model);
        SkinDefParams skin = Addressables.LoadAssetAsync<SkinDefParams>(DroneSurvivor.Load<SkinDef>(
            GameAssetPathsBetter.RoR2_DLC3_Drones.skinJunkDroneBodyDefault_asset).skinDefParamsAddress).WaitForCompletion();
        // Skinned renderers left without a mesh are filled from the junk drone skin's mesh
        // replacements, matched by renderer name. A direct mesh reference is used when present;
        // otherwise the mesh is loaded synchronously from its address.
        foreach (SkinnedMeshRenderer skinned in model.GetComponentsInChildren<SkinnedMeshRenderer>(true).Where(s => !s.sharedMesh))
        {
            foreach (SkinDefParams.MeshReplacement replacement in skin.meshReplacements.Where(m => m.renderer && m.renderer.name == skinned.name))
            {
                skinned.sharedMesh = replacement.mesh ? replacement.mesh : Addressables.LoadAssetAsync<Mesh>(replacement.meshAddress).WaitForCompletion();
            }
        }

        Transform wingman = wingmanBody.transform;
        // Reads right to left: it carries the source model's rotation relative to its body over
        // onto the wreck, and then tilts the result 25° about the wreck's forward axis.
        model.rotation = Quaternion.AngleAxis(25f, wreck.transform.forward) * wreck.transform.rotation * Quaternion.Inverse(wingman.rotation) * src.rotation;
        // Keeps the clone's world size equal to the source model's size, for example 1.5 / 0.5
        // gives a local scale of 3.
        model.localScale = (src.lossyScale.x / parent.lossyScale.x) * Vector3.one;
        model.position = wreck.transform.position;
        Bounds mesh = MeshBounds(model, wreck.transform);
        // Centers the model horizontally on the wreck and lifts it so that its lowest mesh point
        // sits at the wreck's origin height.
        model.position += wreck.transform.TransformVector(new Vector3(-mesh.center.x, -mesh.min.y, -mesh.center.z));

        Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true).Where(r => r is MeshRenderer or SkinnedMeshRenderer).ToArray();
        CharacterModel characterModel = parent.GetComponent<CharacterModel>();
        // The item display rule set is cleared, because the cloned geometry has none of the bones
        // those rules would target.
        characterModel.itemDisplayRuleSet = null;
        characterModel.baseRendererInfos = renderers.Select(r => new CharacterModel.RendererInfo
        {
            renderer = r,
            defaultMaterial = r.sharedMaterial,
            defaultShadowCastingMode = ShadowCastingMode.On,
        }).ToArray();

        // Mesh-shaped particle emitters are moved onto the renderer named Body, or onto the first
        // renderer if none has that name. The array holds only mesh and skinned renderers, so the
        // else branch only ever sees a MeshRenderer or null.
        Renderer host = renderers.FirstOrDefault(r => r.name == "Body") ?? renderers.FirstOrDefault();
        foreach (ParticleSystem particles in parent.GetComponentsInChildren<ParticleSystem>(true))
        {
            ParticleSystem.ShapeModule shape = particles.shape;
            if (shape.shapeType == ParticleSystemShapeType.MeshRenderer || shape.shapeType == ParticleSystemShapeType.SkinnedMeshRenderer)
            {
                if (host is SkinnedMeshRenderer skinnedHost)
                {
                    shape.shapeType = ParticleSystemShapeType.SkinnedMeshRenderer;
                    shape.skinnedMeshRenderer = skinnedHost;
                }
                else
                {
                    shape.shapeType = ParticleSystemShapeType.MeshRenderer;
                    shape.meshRenderer = (MeshRenderer)host;
                }
            }
        }
    }

    /// <summary>Keeps the meshes and materials and drops everything carrying logic.</summary>
    private static void StripToVisuals(Transform root)
    {
        // Each pass destroys the non-visual components that no other non-visual component
        // requires. A required component survives until its dependent is gone. If A requires B,
        // the first pass removes A and the next pass removes B. The loop ends when nothing is
        // left, or when a pass fails to shrink the count, as with mutually required components.
        int previous = int.MaxValue;
        while (true)
        {
            Component[] remaining = root.GetComponentsInChildren<Component>(true).Where(c => c && !IsVisual(c)).ToArray();
            if (remaining.Length == 0 || remaining.Length >= previous)
            {
                break;
            }
            previous = remaining.Length;
            foreach (Component component in remaining.Where(c => !IsRequiredByOther(c)))
            {
                UnityEngine.Object.DestroyImmediate(component);
            }
        }
    }

    /// <summary>
    /// Builds a SkinDef and its params in memory from the given renderer infos and makes it the
    /// controller's only skin. Any skins the controller held before are dropped.
    /// </summary>
    internal static void SetDefaultSkin(Transform model, string name, Sprite icon, CharacterModel.RendererInfo[] renderers, params SkinDef[] baseSkins)
    {
        SkinDefParams skinParams = ScriptableObject.CreateInstance<SkinDefParams>();
        skinParams.name = name + "Params";
        skinParams.rendererInfos = renderers;

        SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();
        skin.name = name;
        skin.nameToken = "DEFAULT_SKIN";
        skin.icon = icon;
        skin.rootObject = model.gameObject;
        skin.baseSkins = baseSkins;
        skin.skinDefParams = skinParams;

        ModelSkinController controller = model.GetComponent<ModelSkinController>();
        if (!controller)
        {
            controller = model.gameObject.AddComponent<ModelSkinController>();
        }
        controller.skins = new[] { skin };
    }

    /// <summary>
    /// An icon split into four triangles, one color per edge.
    /// </summary>
    internal static Sprite CreateSkinIcon(Color top, Color right, Color bottom, Color left)
    {
        Texture2D texture = new(128, 128, TextureFormat.RGBA32, false);
        for (int y = 0; y < 128; y++)
        {
            for (int x = 0; x < 128; x++)
            {
                // rising means the pixel is above the main diagonal, and falling means it is above
                // the anti-diagonal. Texture row 0 is the bottom row.
                bool rising = y > x;
                bool falling = y > 127 - x;
                // Pixel (10, 64) is above the main diagonal but not above the anti-diagonal, since
                // 64 is not greater than 117, so it is colored with left. Pixels on a diagonal
                // fall to the side that the strict comparison leaves them.
                texture.SetPixel(x, y, rising && falling ? top : !rising && !falling ? bottom : rising ? left : right);
            }
        }
        texture.Apply();
        return Sprite.Create(texture, new Rect(0f, 0f, 128f, 128f), new Vector2(0.5f, 0.5f));
    }

    private static Transform FindChild(Transform model, string name) =>
        model.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);

    /// <summary>
    /// A child of a point that keeps its position but cancels out its scale.
    /// </summary>
    private static Transform Unscaled(Transform point)
    {
        if (!point)
        {
            return null;
        }
        Transform unscaled = new GameObject(point.name + "Unscaled").transform;
        unscaled.SetParent(point, false);
        // Gives the child a world scale of about 1; a point with lossy scale 0.25 gets a local
        // scale of 4. Only the x component is read.
        unscaled.localScale = Vector3.one / point.lossyScale.x;
        return unscaled;
    }

    private static void SetChildren(ChildLocator childLocator, params (string name, Transform transform)[] children)
    {
        // Null transforms are dropped first. Existing pairs with the same names are then removed,
        // and the new pairs are appended, so each name ends up with at most one entry from this
        // call.
        children = children.Where(c => c.transform).ToArray();
        childLocator.transformPairs = childLocator.transformPairs.Where(p => children.All(c => c.name != p.name))
            .Concat(children.Select(c => new ChildLocator.NameTransformPair { name = c.name, transform = c.transform })).ToArray();
    }

    /// <summary>
    /// Every capsule hurtbox on the old model is resized to enclose the whole new model, measured
    /// in that hurtbox's own space. Hurtboxes with any other collider shape are logged and left
    /// unchanged.
    /// </summary>
    private static void FitHurtBoxes(Transform oldModel, Transform model)
    {
        foreach (HurtBox hurtBox in oldModel.GetComponentsInChildren<HurtBox>(true))
        {
            if (hurtBox.GetComponent<Collider>() is not CapsuleCollider collider)
            {
                CommandoDronePlugin.Log.LogWarning("Hurtbox " + hurtBox.name + " is a " + hurtBox.GetComponent<Collider>()?.GetType().Name + ", not resized");
                continue;
            }

            Bounds bounds = MeshBounds(model, collider.transform);
            Vector3 size = bounds.size;
            // Picks the longest axis, with ties going to x and then y. For size (1, 3, 2), this is
            // axis 1, with height 3 and radius max(2, 1) / 2 = 1.
            int axis = size.x >= size.y && size.x >= size.z ? 0 : size.y >= size.z ? 1 : 2;
            collider.direction = axis;
            collider.center = bounds.center;
            collider.height = size[axis];
            collider.radius = Mathf.Max(size[(axis + 1) % 3], size[(axis + 2) % 3]) / 2f;
        }
    }

    /// <summary>The size of every mesh under a root, expressed in another transform's space.</summary>
    private static Bounds MeshBounds(Transform root, Transform space)
    {
        // Transforms all eight corners of each mesh's local bounds into the target space, so the
        // result stays axis-aligned there. Meshes on objects whose name contains Blade are
        // excluded.
        Bounds? bounds = null;
        foreach ((Mesh mesh, Transform origin) in root.GetComponentsInChildren<MeshFilter>(true).Select(f => (f.sharedMesh, f.transform))
            .Concat(root.GetComponentsInChildren<SkinnedMeshRenderer>(true).Select(s => (s.sharedMesh, s.transform)))
            .Where(m => m.sharedMesh && !m.transform.name.Contains("Blade")))
        {
            Bounds local = mesh.bounds;
            for (int i = 0; i < 8; i++)
            {
                // Each bit of i picks -1 or +1 for one axis. For i = 5, the bits give (1, -1, 1):
                // the corner with maximum x, minimum y and maximum z.
                Vector3 corner = local.center + Vector3.Scale(local.extents, new Vector3((i & 1) * 2 - 1, (i & 2) - 1, (i & 4) / 2 - 1));
                Vector3 point = space.InverseTransformPoint(origin.TransformPoint(corner));
                if (bounds.HasValue)
                {
                    Bounds b = bounds.Value;
                    b.Encapsulate(point);
                    bounds = b;
                }
                else
                {
                    bounds = new Bounds(point, Vector3.zero);
                }
            }
        }
        // When there are no meshes, a zero-size bounds centered at the origin is returned.
        return bounds ?? default;
    }

    internal static bool IsVisual(Component c) => c is Transform or MeshFilter or MeshRenderer or SkinnedMeshRenderer;

    /// <summary>
    /// True when another non-visual component on the same object declares, through RequireComponent
    /// (including inherited attributes), a type that c is an instance of.
    /// </summary>
    internal static bool IsRequiredByOther(Component c) => c.GetComponents<Component>().Any(other =>
        other != c && !IsVisual(other) &&
        other.GetType().GetCustomAttributes(typeof(RequireComponent), true).Cast<RequireComponent>()
            .Any(r => new[] { r.m_Type0, r.m_Type1, r.m_Type2 }.Any(t => t != null && t.IsInstanceOfType(c))));

    /// <summary>
    /// Swaps the imported materials for copies of the game's drone material.
    /// </summary>
    private sealed class ModelMaterials(AssetBundle bundle)
    {
        /// <summary>
        /// The game's standard drone material, copied for each textured or plain material.
        /// </summary>
        private readonly Material droneMaterial = DroneSurvivor.Load<Material>(GameAssetPathsBetter.RoR2_DLC3_Drones.matDrone1_A_mat);
        private readonly Dictionary<string, Material> made = new();

        /// <summary>
        /// Caches results by imported material name, so all renderers sharing a name share one
        /// material within this instance. A new instance starts with an empty cache.
        /// </summary>
        internal Material For(Material imported)
        {
            if (!made.TryGetValue(imported.name, out Material material))
            {
                made[imported.name] = material = Create(imported.name, imported.color);
            }
            return material;
        }

        /// <summary>
        /// Known names map to a bundle texture on the drone material or to a game material. Any
        /// other name gets a flat copy in the imported color. HealDrone returns the game's material
        /// itself rather than a copy.
        /// </summary>
        private Material Create(string name, Color color) => name switch
        {
            "Drone" => Textured("texDrone1ArmyGreen"),
            "TwinDrone" => Textured("texTwinsDrone"),
            "DroneBlade" => OperatorGunnerBladeMaterial(),
            "RepairKit" => Textured("DrkDroneTex", false),
            "HardHat" => Textured("texHardHat", false),
            "Apron" => Textured("texHectorApron", false),
            "Sail" => Textured("texHectorSail", false),
            "PirateFlag" => Textured("texPirateFlag", false),
            "BarrelWood" => Textured("texRumBarrel", false),
            "HaulerBody" => Textured("texHaulerBody", false),
            "TacticsBoard" => Textured("texTacticsBoard", false),
            "HealDrone" => DroneSurvivor.Load<Material>(GameAssetPathsBetter.RoR2_DLC3_Drones.matDrone2_A_mat),
            _ => Plain(name, color),
        };

        /// <summary>
        /// A flat-colored copy; torch fire and glow parts also shine in their color.
        /// </summary>
        private Material Plain(string name, Color color)
        {
            Material material = Copy(Texture2D.whiteTexture, false);
            material.color = color;
            // Emission uses a white emission texture tinted with the color at power 4, so these
            // parts glow in their base color.
            if (name.StartsWith("TorchFire") || name.Contains("Glow"))
            {
                material.SetTexture("_EmTex", Texture2D.whiteTexture);
                material.SetColor("_EmColor", color);
                material.SetFloat("_EmPower", 4f);
            }
            return material;
        }

        private Material OperatorGunnerBladeMaterial()
        {
            SkinDefParams skin = DroneSurvivor.Load<SkinDefParams>(GameAssetPathsBetter.RoR2_DLC3_Drones.skinDTGunnerlDefault_params_asset);
            // FirstOrDefault on the RendererInfo struct yields a default entry whose material is
            // null when no renderer name contains Blade. In that case the renderer names are
            // logged, and the base game's blade material is returned.
            Material blades = skin.rendererInfos.FirstOrDefault(i => i.renderer && i.renderer.name.Contains("Blade")).defaultMaterial;
            if (blades)
            {
                return blades;
            }
            CommandoDronePlugin.Log.LogInfo("Operator gunner skin renderers: " + string.Join(", ",
                skin.rendererInfos.Select(i => (i.renderer ? i.renderer.name : "null") + "=" + (i.defaultMaterial ? i.defaultMaterial.name : "null"))));
            return DroneSurvivor.Load<Material>(GameAssetPathsBetter.RoR2_Base_Drones.matDroneBlades_mat);
        }

        private Material Textured(string textureName, bool keepEmission = true) => Copy(bundle.LoadAsset<Texture2D>(textureName), keepEmission);

        private Material Copy(Texture texture, bool keepEmission)
        {
            // The copy keeps the drone material's shader and settings. When emission is not kept,
            // a black emission texture stops the source's glow from showing through.
            Material material = new(droneMaterial) { mainTexture = texture };
            if (!keepEmission)
            {
                material.SetTexture("_EmTex", Texture2D.blackTexture);
            }
            return material;
        }
    }
}
