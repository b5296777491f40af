// Stand-in for RoR2's model and skins (not the real game): the model under a body, its renderers and default skin.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;

namespace RoR2;

public class ModelLocator : MonoBehaviour
{
    public Transform modelTransform;
    public Transform modelBaseTransform;
}

public class ItemDisplayRuleSet : ScriptableObject { }

// The model's renderers with their default materials, and the body it belongs to.
public class CharacterModel : MonoBehaviour
{
    public struct RendererInfo
    {
        public Renderer renderer;
        public Material defaultMaterial;
        public ShadowCastingMode defaultShadowCastingMode;
    }

    public RendererInfo[] baseRendererInfos = new RendererInfo[0];
    public ItemDisplayRuleSet itemDisplayRuleSet;
    CharacterBody _body;

    public CharacterBody body
    {
        get => _body ? _body : (_body = GetComponentInParent<CharacterBody>());
        set => _body = value;
    }

    void Start() => ApplyDefaultMaterials();

    // Each listed renderer draws its default material.
    public void ApplyDefaultMaterials()
    {
        if (baseRendererInfos == null) return;
        foreach (var info in baseRendererInfos)
            if (info.renderer && info.defaultMaterial) info.renderer.sharedMaterial = info.defaultMaterial;
    }
}

public class SkinDefParams : ScriptableObject
{
    public struct MeshReplacement
    {
        public Renderer renderer;
        public Mesh mesh;
        public AssetReferenceT<Mesh> meshAddress;
    }

    public CharacterModel.RendererInfo[] rendererInfos = new CharacterModel.RendererInfo[0];
    public MeshReplacement[] meshReplacements = new MeshReplacement[0];
}

public class SkinDef : ScriptableObject
{
    public Sprite icon;
    public string nameToken;
    public GameObject rootObject;
    public SkinDef[] baseSkins = new SkinDef[0];
    public SkinDefParams skinDefParams;
    public AssetReferenceT<SkinDefParams> skinDefParamsAddress;

    // Renderers named by the skin live under rootObject (the prefab's model); on another copy of that model the
    // renderer at the same path is used.
    // Base skins apply first, then this one's renderer infos (when it lists any) and mesh replacements.
    public void Apply(GameObject modelObject)
    {
        foreach (var baseSkin in baseSkins ?? new SkinDef[0]) if (baseSkin && baseSkin != this) baseSkin.Apply(modelObject);
        var parameters = skinDefParams;
        if (!parameters && skinDefParamsAddress != null && !string.IsNullOrEmpty(skinDefParamsAddress.AssetGUID))
            parameters = Addressables.LoadAssetAsync<SkinDefParams>(skinDefParamsAddress).WaitForCompletion();
        if (!parameters || !modelObject) return;
        var model = modelObject.GetComponent<CharacterModel>();
        var infos = new List<CharacterModel.RendererInfo>();
        foreach (var info in parameters.rendererInfos ?? new CharacterModel.RendererInfo[0])
        {
            var mapped = info;
            mapped.renderer = Map(info.renderer, modelObject);
            infos.Add(mapped);
        }
        foreach (var replacement in parameters.meshReplacements ?? new SkinDefParams.MeshReplacement[0])
        {
            var mesh = replacement.mesh;
            if (!mesh && replacement.meshAddress != null && !string.IsNullOrEmpty(replacement.meshAddress.AssetGUID))
                mesh = Addressables.LoadAssetAsync<Mesh>(replacement.meshAddress).WaitForCompletion();
            if (Map(replacement.renderer, modelObject) is SkinnedMeshRenderer skinned && mesh) skinned.sharedMesh = mesh;
        }
        if (infos.Count == 0) return;
        if (model)
        {
            model.baseRendererInfos = infos.ToArray();
            model.ApplyDefaultMaterials();
        }
        else
        {
            foreach (var info in infos) if (info.renderer && info.defaultMaterial) info.renderer.sharedMaterial = info.defaultMaterial;
        }
    }

    Renderer Map(Renderer renderer, GameObject modelObject)
    {
        if (!renderer) return null;
        var root = modelObject.transform;
        if (renderer.transform == root || renderer.transform.IsChildOf(root)) return renderer;
        if (!rootObject || !renderer.transform.IsChildOf(rootObject.transform)) return null;
        // Same path of child names below the model root.
        var path = new List<string>();
        for (var t = renderer.transform; t != rootObject.transform; t = t.parent) path.Insert(0, t.name);
        var found = root;
        foreach (var name in path)
        {
            Transform next = null;
            foreach (Transform child in found) if (child.name == name) { next = child; break; }
            if (!next) return null;
            found = next;
        }
        return found.GetComponent(renderer.GetType()) as Renderer;
    }
}

// Applies skins[currentSkinIndex] (the default skin) when the model starts.
public class ModelSkinController : MonoBehaviour
{
    public SkinDef[] skins = new SkinDef[0];
    public int currentSkinIndex;

    void Start() => ApplySkin(currentSkinIndex);

    public void ApplySkin(int skinIndex)
    {
        if (skins == null || skinIndex < 0 || skinIndex >= skins.Length || !skins[skinIndex]) return;
        currentSkinIndex = skinIndex;
        skins[skinIndex].Apply(gameObject);
    }
}
