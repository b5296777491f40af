/*
 * Entry point for the mod: declares which R2API modules must load first and which other plugins
 * are optional, binds the experimental-content setting, adds an options page only when the options
 * plugin is installed, then initializes every survivor and shared system in a fixed order.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;

namespace CommandoDrone
{
    [BepInDependency("com.bepis.r2api.prefab", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.language", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.recalculatestats", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.tempvisualeffect", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("pseudopulse.Survariants", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.rune580.riskofoptions", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public sealed class CommandoDronePlugin : BaseUnityPlugin
    {
        public const string PluginName = "CommandoDrone";
        public const string PluginAuthor = "Weldetor";
        public const string PluginGUID = "com." + PluginAuthor + "." + PluginName;
        public const string PluginVersion = "0.1.5";

        internal static BepInEx.Logging.ManualLogSource Log;
        internal static ConfigEntry<bool> ExperimentalContent;

        private void Awake()
        {
            Log = base.Logger;
            // Bound before any Init call so CoachSurvivor can read its Value while building the
            // passive description.
            ExperimentalContent = Config.Bind("General", "Experimental content", false,
                    "Adds Lt. W1NG-NUT (Gen. HARD-HAT), the Galley de Ruyter (Capt. ARGH-HAT) and " +
                    "R0CK-Y (Coach HAT-TRICK) to the drone picks. They are unbalanced and don't " +
                    "quite fit the mod yet. Takes effect after a restart.");
            // The compat class is only touched when the soft dependency is actually loaded.
            if (Chainloader.PluginInfos.ContainsKey("com.rune580.riskofoptions"))
            {
                RiskOfOptionsCompat.AddOptions();
            }

            DroneSurvivor.Init();
            EmpowerBuff.Init();
            CookBuffs.Init();
            WingmenPassive.Init();
            PirateSurvivor.Init();
            // Runs after the WingmenPassive and PirateSurvivor setup whose helpers it calls.
            CoachSurvivor.Init();
            base.Logger.LogInfo(PluginName + " " + PluginVersion + " loaded");
        }
    }
}
