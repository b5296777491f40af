// Stand-in for UnityEngine.AddressableAssets (not the real engine): synchronous loads from the stand-in game's assets (RoR2.GameAssets).
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.AddressableAssets;

public static class Addressables
{
    // The key is a string or an AssetReference (its AssetGUID); null/empty keys and unknown ones give a failed handle.
    public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
    {
        string text = key is AssetReference reference ? reference.AssetGUID : key as string;
        if (string.IsNullOrEmpty(text))
            return new AsyncOperationHandle<TObject>(default, false);
        object asset = RoR2.GameAssets.Load(text);
        if (asset is TObject result && !(asset is Object o && !o))
            return new AsyncOperationHandle<TObject>(result, true);
        World.Warn(asset == null ? $"No asset for key '{text}'." : $"Asset '{text}' is a {asset.GetType().Name}, not a {typeof(TObject).Name}.");
        return new AsyncOperationHandle<TObject>(default, false);
    }
}

public class AssetReference
{
    public string AssetGUID;

    public AssetReference() { }
    public AssetReference(string guid) { AssetGUID = guid; }
}

public class AssetReferenceT<TObject> : AssetReference where TObject : Object
{
    public AssetReferenceT(string guid) : base(guid) { }
}
