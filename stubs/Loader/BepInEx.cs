// Stand-in for the BepInEx mod loader (not the real one): plug-in base, attributes, chainloader, config file, log.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        ManualLogSource logger;
        ConfigFile config;

        /// <summary>
        /// The stub makes the log source and the config file on first use. BepInEx makes both in
        /// the plug-in's constructor, so there a class missing [BepInPlugin] fails on creation
        /// rather than on first access.
        /// </summary>
        public ManualLogSource Logger => logger ??= new ManualLogSource(Metadata.Name);
        public ConfigFile Config => config ??= new ConfigFile(Path.Combine(Paths.ConfigPath, Metadata.GUID + ".cfg"), true, Metadata);
        BepInPlugin Metadata => GetType().GetCustomAttribute<BepInPlugin>()
            ?? throw new InvalidOperationException(GetType().FullName + " has no [BepInPlugin]");
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : new Version(0, 0);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; }
        public Type Type { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public override string ToString() => $"{Metadata.Name} {Metadata.Version}";
    }

    public static class Paths
    {
        /// <summary>
        /// BepInEx takes the game root from the game executable's location. The stub starts at the
        /// working directory and lets SetGameRoot change it.
        /// </summary>
        public static string GameRootPath { get; private set; } = Directory.GetCurrentDirectory();
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");

        public static void SetGameRoot(string gameRoot) => GameRootPath = Path.GetFullPath(gameRoot);
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
        public static List<BaseUnityPlugin> Plugins { get; } = new();
        public static GameObject ManagerObject { get; private set; }
        /// Stand-in only: errors met while loading plug-ins (BepInEx logs them and carries on).
        public static List<Exception> LoadErrors { get; } = new();
        static readonly ManualLogSource log = new("BepInEx");

        /// R2API's modules are part of the stand-in assembly, so they are always installed.
        static readonly Type[] builtIn = R2API.R2APIModules.PluginTypes;

        /// Stand-in entry: sets the game root, lists every plug-in, then creates them in dependency order.
        public static void Start(string gameRoot, params Type[] pluginTypes)
        {
            Paths.SetGameRoot(gameRoot);
            Directory.CreateDirectory(Paths.ConfigPath);
            PluginInfos.Clear();
            Plugins.Clear();
            LoadErrors.Clear();
            var infos = new List<PluginInfo>();
            foreach (var type in builtIn.Concat(pluginTypes ?? Array.Empty<Type>()).Distinct())
            {
                var meta = type.GetCustomAttribute<BepInPlugin>();
                if (meta == null || !typeof(BaseUnityPlugin).IsAssignableFrom(type) || type.IsAbstract)
                {
                    log.LogError($"{type.FullName} is not a BepInEx plug-in, skipped");
                    continue;
                }
                if (PluginInfos.ContainsKey(meta.GUID))
                {
                    log.LogWarning($"Skipping {type.FullName}: a plug-in with GUID {meta.GUID} is already listed");
                    continue;
                }
                var info = new PluginInfo { Metadata = meta, Type = type, Dependencies = type.GetCustomAttributes<BepInDependency>().ToArray() };
                PluginInfos[meta.GUID] = info;
                infos.Add(info);
            }
            for (var removed = true; removed;)
            {
                removed = false;
                foreach (var info in infos.ToArray())
                {
                    var missing = info.Dependencies.Where(d => d.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency)
                        && !PluginInfos.ContainsKey(d.DependencyGUID)).Select(d => d.DependencyGUID).ToArray();
                    if (missing.Length == 0) continue;
                    log.LogError($"Could not load [{info}] because it has missing dependencies: {string.Join(", ", missing)}");
                    PluginInfos.Remove(info.Metadata.GUID);
                    infos.Remove(info);
                    removed = true;
                }
            }
            ManagerObject = new GameObject("BepInEx_Manager");
            var done = new HashSet<string>();
            var visiting = new HashSet<string>();
            foreach (var info in infos) Load(info, done, visiting);
            log.LogMessage($"Chainloader startup complete, {Plugins.Count} plug-ins loaded");
        }

        static void Load(PluginInfo info, HashSet<string> done, HashSet<string> visiting)
        {
            var guid = info.Metadata.GUID;
            if (done.Contains(guid) || !visiting.Add(guid)) return;
            foreach (var dep in info.Dependencies)
                if (PluginInfos.TryGetValue(dep.DependencyGUID, out var first)) Load(first, done, visiting);
            done.Add(guid);
            if (!PluginInfos.ContainsKey(guid)) return;
            log.LogInfo($"Loading [{info}]");
            try
            {
                info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(info.Type);
                Plugins.Add(info.Instance);
            }
            catch (Exception e)
            {
                var inner = e is TargetInvocationException { InnerException: not null } t ? t.InnerException : e;
                LoadErrors.Add(inner);
                log.LogError($"Error loading [{info}]: {inner}");
            }
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        /// <summary>
        /// BepInEx throws ArgumentException for a section or key holding characters such as '[',
        /// ']' or a line break; the stub takes any text.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public override bool Equals(object obj) => obj is ConfigDefinition d && d.Section == Section && d.Key == Key;
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public string Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, string description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = description;
        }

        public string GetSerializedValue() => ConfigFile.Serialize(BoxedValue, SettingType);
        public void SetSerializedValue(string text) => BoxedValue = ConfigFile.Deserialize(text, SettingType);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, string description)
            : base(file, definition, typeof(T), defaultValue, description) => value = defaultValue;

        public T Value
        {
            get => value;
            set
            {
                if (Equals(this.value, value)) return;
                this.value = value;
                // BepInEx also raises the config file's own SettingChanged event here; the stub
                // has only the entry's event.
                SettingChanged?.Invoke(this, EventArgs.Empty);
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new();
        readonly Dictionary<ConfigDefinition, string> orphans = new();
        readonly BepInPlugin owner;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        /// <summary>
        /// The stub accepts any T, whereas BepInEx throws ArgumentException for a type its TOML
        /// converter cannot handle.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var definition = new ConfigDefinition(section, key);
            if (entries.TryGetValue(definition, out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, description);
            if (orphans.TryGetValue(definition, out var text))
            {
                try { entry.SetSerializedValue(text); } catch (Exception) { entry.Value = defaultValue; }
                orphans.Remove(definition);
            }
            entries[definition] = entry;
            // The stub writes the file on every new Bind; BepInEx saves at this point only while
            // SaveOnConfigSet is true.
            Save();
            return entry;
        }

        /// Reads `[Section]` / `Key = value` lines; values of entries not bound yet are kept until Bind.
        public void Reload()
        {
            var section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                var eq = line.IndexOf('=');
                if (eq < 0) continue;
                var definition = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                var text = line.Substring(eq + 1).Trim();
                if (entries.TryGetValue(definition, out var entry))
                {
                    try { entry.SetSerializedValue(text); } catch (Exception) { }
                }
                else orphans[definition] = text;
            }
        }

        public void Save()
        {
            var dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var sb = new StringBuilder();
            if (owner != null)
            {
                sb.AppendLine($"## Settings file was created by plugin {owner.Name} v{owner.Version}");
                sb.AppendLine($"## Plugin GUID: {owner.GUID}");
                sb.AppendLine();
            }
            var all = entries.Select(e => (def: e.Key, entry: e.Value, text: e.Value.GetSerializedValue()))
                .Concat(orphans.Select(o => (def: o.Key, entry: (ConfigEntryBase)null, text: o.Value)));
            foreach (var group in all.GroupBy(e => e.def.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.AppendLine($"[{group.Key}]");
                sb.AppendLine();
                foreach (var (def, entry, text) in group)
                {
                    if (entry != null)
                    {
                        if (!string.IsNullOrEmpty(entry.Description))
                            foreach (var line in entry.Description.Replace("\r", "").Split('\n')) sb.AppendLine("## " + line);
                        sb.AppendLine("# Setting type: " + entry.SettingType.Name);
                        sb.AppendLine("# Default value: " + Serialize(entry.DefaultValue, entry.SettingType));
                    }
                    sb.AppendLine($"{def.Key} = {text}");
                    sb.AppendLine();
                }
            }
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        internal static string Serialize(object value, Type type)
        {
            if (value == null) return "";
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (value is IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture);
            return value.ToString();
        }

        internal static object Deserialize(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type == typeof(bool)) return bool.Parse(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return TypeDescriptor.GetConverter(type).ConvertFromString(null, CultureInfo.InvariantCulture, text);
        }
    }
}

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class ManualLogSource
    {
        /// Stand-in only: every line written by any source, in order.
        public static List<string> Lines { get; } = new();
        public string SourceName { get; }

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public void Log(LogLevel level, object data)
        {
            // The stub writes each line to the shared list and to standard error itself. In
            // BepInEx a source only raises its LogEvent, and the registered listeners decide where
            // lines go.
            var line = $"[{level,-7}:{SourceName,10}] {data}";
            lock (Lines) Lines.Add(line);
            Console.Error.WriteLine(line);
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
