// Stand-in for the game's RoR2.ContentManagement (not the real game): content pack providers and their packs.
using System.Collections;
using System.Collections.Generic;

namespace RoR2.ContentManagement;

public interface IContentPackProvider
{
    string identifier { get; }
    IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
    IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
    IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
}

public static class ContentManager
{
    public delegate void AddContentPackProviderDelegate(IContentPackProvider contentPackProvider);
    public delegate void CollectContentPackProvidersDelegate(AddContentPackProviderDelegate addContentPackProvider);

    // A public delegate field (not an event) so the stand-in's game load can invoke it; `+=` works the same.
    public static CollectContentPackProvidersDelegate collectContentPackProviders;

    public static ContentPack[] allLoadedContentPacks = new ContentPack[0];

    // Stand-in only: collects the providers and runs each one's three steps to the end; returns their packs.
    public static ContentPack[] LoadContentPacks()
    {
        var providers = new List<IContentPackProvider>();
        collectContentPackProviders?.Invoke(providers.Add);
        var packs = new List<ContentPack>();
        foreach (var provider in providers)
        {
            Run(provider.LoadStaticContentAsync(new LoadStaticContentAsyncArgs()));
            var args = new GetContentPackAsyncArgs();
            Run(provider.GenerateContentPackAsync(args));
            Run(provider.FinalizeAsync(new FinalizeAsyncArgs()));
            if (string.IsNullOrEmpty(args.output.identifier)) args.output.identifier = provider.identifier;
            packs.Add(args.output);
        }
        allLoadedContentPacks = packs.ToArray();
        return allLoadedContentPacks;
    }

    // Runs an IEnumerator to its end, nested enumerators included.
    public static void Run(IEnumerator routine)
    {
        if (routine == null) return;
        while (routine.MoveNext())
            if (routine.Current is IEnumerator inner) Run(inner);
    }
}

public class ContentPack
{
    public string identifier;
    /// <summary>
    /// Only drone defs are held here; the game's ContentPack has a collection for every kind of
    /// content.
    /// </summary>
    public NamedAssetCollection<DroneDef> droneDefs = new NamedAssetCollection<DroneDef>();

    public static void Copy(ContentPack src, ContentPack dest)
    {
        dest.identifier = src.identifier;
        dest.droneDefs.Clear();
        dest.droneDefs.Add(src.droneDefs.ToArray());
    }
}

public class NamedAssetCollection<T> : IEnumerable<T>
{
    readonly List<T> assets = new List<T>();

    public void Add(T[] newAssets)
    {
        if (newAssets != null) assets.AddRange(newAssets);
    }

    public void Clear() => assets.Clear();
    public T[] ToArray() => assets.ToArray();
    public IEnumerator<T> GetEnumerator() => assets.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class LoadStaticContentAsyncArgs
{
    public float progress;
    public void ReportProgress(float progress) { this.progress = progress; }
}

public class GetContentPackAsyncArgs
{
    public ContentPack output = new ContentPack();
    public float progress;
    public void ReportProgress(float progress) { this.progress = progress; }
}

public class FinalizeAsyncArgs
{
    public float progress;
    public void ReportProgress(float progress) { this.progress = progress; }
}
