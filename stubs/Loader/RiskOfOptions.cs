// Stand-in for the RiskOfOptions plug-in (not the real one): keeps the options mods add, as the settings menu would list them.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;

namespace RiskOfOptions
{
    [BepInPlugin("com.rune580.riskofoptions", "RiskOfOptions", "2.8.0")]
    public sealed class RiskOfOptionsPlugin : BaseUnityPlugin { }

    public static class ModSettingsManager
    {
        /// Stand-in only: every option added, in order.
        public static readonly List<BaseOption> options = new();

        /// Adds the option to the page of the mod whose assembly calls this.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AddOption(BaseOption option)
        {
            var caller = Assembly.GetCallingAssembly();
            var mod = Chainloader.PluginInfos.Values.FirstOrDefault(i => i.Type.Assembly == caller)?.Metadata;
            option.ModGuid = mod?.GUID ?? caller.GetName().Name;
            option.ModName = mod?.Name ?? caller.GetName().Name;
            options.Add(option);
        }
    }
}

namespace RiskOfOptions.Options
{
    public abstract class BaseOption
    {
        public string ModGuid;
        public string ModName;
        public abstract string Category { get; }
        public abstract string Name { get; }
        public abstract BaseOptionConfig GetConfig();
    }

    public class CheckBoxOption : BaseOption
    {
        public readonly ConfigEntry<bool> configEntry;
        public readonly CheckBoxConfig config;

        public CheckBoxOption(ConfigEntry<bool> configEntry, CheckBoxConfig config)
        {
            this.configEntry = configEntry;
            this.config = config ?? new CheckBoxConfig();
        }

        public override string Category => config.category ?? configEntry.Definition.Section;
        public override string Name => config.name ?? configEntry.Definition.Key;
        public override BaseOptionConfig GetConfig() => config;
    }
}

namespace RiskOfOptions.OptionConfigs
{
    public class BaseOptionConfig
    {
        public string name;
        public string category;
        /// <summary>
        /// Nothing in this stub reads restartRequired, whereas the real RiskOfOptions uses it to
        /// mark the option in its settings menu as needing a restart.
        /// </summary>
        public bool restartRequired;
    }

    public class CheckBoxConfig : BaseOptionConfig { }
}
