// Stand-in for RoR2's application, language and local users (not the real game): the game's load, token tables, logbook discovery.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using R2API;
using RoR2.ContentManagement;
using UnityEngine;

namespace RoR2;

public class RoR2Application : MonoBehaviour
{
    public static event Action onLoad;
    public static bool loadFinished { get; private set; }

    // Stand-in only: the game's load. Runs the content pack providers, builds the catalogs from the game's own
    // content, the packs and R2API's content, sets the current language, then fires onLoad.
    public static void LoadGame()
    {
        var packs = ContentManager.LoadContentPacks();
        var droneDefs = GameDroneDefs().Concat(packs.SelectMany(p => p.droneDefs)).ToList();

        var bodies = new List<GameObject>(ContentAddition.bodyPrefabs);
        bodies.AddRange(droneDefs.Where(d => d && d.bodyPrefab).Select(d => d.bodyPrefab));
        bodies.AddRange(ContentAddition.survivorDefs.Where(s => s && s.bodyPrefab).Select(s => s.bodyPrefab));
        BodyCatalog.SetBodyPrefabs(bodies);
        BuffCatalog.SetBuffDefs(ContentDefs.GameBuffs.Concat(ContentAddition.buffDefs));
        ItemCatalog.SetItemDefs(ContentDefs.GameItems);
        DroneCatalog.SetDroneDefs(droneDefs);
        SurvivorCatalog.SetSurvivorDefs(ContentAddition.survivorDefs);

        foreach (var pair in Language.gameStrings) Language.english.SetStringByToken(pair.Key, pair.Value);
        Language.SetCurrentLanguage(Language.english);
        loadFinished = true;
        onLoad?.Invoke();
    }

    // The game's own drone defs the plug-in clones (as the asset keys name them).
    static IEnumerable<DroneDef> GameDroneDefs()
    {
        var keys = new[]
        {
            RoR2BepInExPack.GameAssetPathsBetter.RoR2_Base_Drones.Drone1_asset,
            RoR2BepInExPack.GameAssetPathsBetter.RoR2_Base_Drones.Drone2_asset,
            RoR2BepInExPack.GameAssetPathsBetter.RoR2_DLC3_Drones.JunkDrone_asset,
        };
        foreach (var key in keys)
        {
            if (GameAssets.Load(key) is DroneDef def && def) yield return def;
        }
    }
}

// A token table; LanguageAPI writes into the current language, lookups fall back to English, then to the token.
public class Language
{
    static readonly Dictionary<string, Language> languagesByName = new Dictionary<string, Language>();

    public readonly string name;
    readonly Dictionary<string, string> stringsByToken = new Dictionary<string, string>();

    public static Language english { get; } = GetOrCreateLanguage("en");
    // Stand-in only: the English names of the game's own bodies (the stand-in's assets), put in English by the game's load.
    public static readonly Dictionary<string, string> gameStrings = new Dictionary<string, string>
    {
        ["DRONE_GUNNER_BODY_NAME"] = "Gunner Drone",
        ["DRONE_HEALING_BODY_NAME"] = "Healing Drone",
        ["JUNKDRONE_BODY_NAME"] = "Junk Drone",
    };
    public static Language currentLanguage { get; private set; }
    public static event Action onCurrentLanguageChanged;

    public Language(string name) { this.name = name; }

    public static Language GetOrCreateLanguage(string languageName)
    {
        if (!languagesByName.TryGetValue(languageName, out var language)) languagesByName[languageName] = language = new Language(languageName);
        return language;
    }

    // Stand-in only (the game switches it from its settings): makes the language current and fires onCurrentLanguageChanged.
    public static void SetCurrentLanguage(Language language)
    {
        currentLanguage = language;
        onCurrentLanguageChanged?.Invoke();
    }

    public void SetStringByToken(string token, string localizedString)
    {
        if (token != null) stringsByToken[token] = localizedString;
    }

    public bool TokenIsRegistered(string token) => token != null && stringsByToken.ContainsKey(token);

    public string GetLocalizedStringByToken(string token)
    {
        if (token == null) return "";
        if (stringsByToken.TryGetValue(token, out var value)) return value;
        if (this != english && english.stringsByToken.TryGetValue(token, out value)) return value;
        return token;
    }

    public static string GetString(string token) => (currentLanguage ?? english).GetLocalizedStringByToken(token);
}

public class UserProfile
{
    public readonly HashSet<PickupIndex> discoveredPickups = new HashSet<PickupIndex>();

    public void DiscoverPickup(PickupIndex pickupIndex)
    {
        if (pickupIndex.isValid) discoveredPickups.Add(pickupIndex);
    }

    public bool HasDiscoveredPickup(PickupIndex pickupIndex) => discoveredPickups.Contains(pickupIndex);
}

public class LocalUser
{
    public UserProfile userProfile = new UserProfile();
}

// One local user with a profile, as on a single-player machine.
public static class LocalUserManager
{
    static readonly List<LocalUser> localUsersList = new List<LocalUser> { new LocalUser() };

    public static readonly ReadOnlyCollection<LocalUser> readOnlyLocalUsersList = localUsersList.AsReadOnly();
}
