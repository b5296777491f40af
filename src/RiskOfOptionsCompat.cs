using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;

namespace CommandoDrone;

/// <summary>
/// The settings switch, wherever Risk of Options is installed - and only wherever it is,
/// which is why this lives in its own type and is only reached once it's known to be there.
/// </summary>
internal static class RiskOfOptionsCompat
{
    /// <summary>
    /// The plugin ID checked in the chainloader before reaching AddOptions.
    /// </summary>
    internal const string GUID = "com.rune580.riskofoptions";

    /// <summary>
    /// Not inlined, so the library's types are only loaded when this method actually runs.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void AddOptions()
    {
        var option = CommandoDronePlugin.ExperimentalContent;
        RiskOfOptions.ModSettingsManager.AddOption(
            new RiskOfOptions.Options.CheckBoxOption(option, new RiskOfOptions.OptionConfigs.CheckBoxConfig
            {
                restartRequired = true,
            }));
    }
}
