/*
 * The BepInEx entry point. Awake binds every config entry into static fields that the other
 * classes read. It then creates a hidden GameObject that persists across scene loads and carries
 * the Runner component. Nothing else happens at load beyond logging which features are switched
 * on.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace OddsDump
{
    /// <summary>
    /// Both dependencies are soft, so the plugin loads without them and only orders itself after
    /// them when they are present.
    /// </summary>
    [BepInPlugin("talvotor.oddsdump", "OddsDump", "1.3.0")]
    [BepInDependency("imabatby.lethallevelloader", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("WeatherTweaks", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// This logger is shared by the other classes through Plugin.Log.
        /// </summary>
        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> DumpInOrbit;
        internal static ConfigEntry<bool> LogLandings;
        internal static ConfigEntry<int> SurveyLandingsPerMoon;
        internal static ConfigEntry<float> SurveySecondsOnMoon;
        internal static ConfigEntry<string> SurveyExclude;
        internal static ConfigEntry<string> SurveyOnly;
        /// <summary>
        /// This is not a config entry: AutoSurvey sets it when it starts and clears it in Stop.
        /// </summary>
        internal static bool LogLandingsForced;
        private void Awake()
        {
            Log = Logger;
            DumpInOrbit = Config.Bind("General", "DumpInOrbit", false,
                "Write OddsDump.json and ScrapDump.json once per launch, 10 s after you're hosting in orbit " +
                "(about a second of work). Off by default; turn on only for odds/scrap checks.");
            LogLandings = Config.Bind("General", "LogLandings", false,
                "Append the scrap actually spawned on each landing to ScrapDays.jsonl (host). Costs a ~0.3 s hitch " +
                "8 s after landing, so off by default; turn on for scrap-value runs. Read live.");
            SurveyLandingsPerMoon = Config.Bind("AutoSurvey", "LandingsPerMoon", 3,
                "AutoSurvey (Ctrl+Shift+F10, host, in orbit): how many times to land on each moon. Moons are visited in rounds.");
            SurveySecondsOnMoon = Config.Bind("AutoSurvey", "SecondsOnMoon", 3f,
                "Seconds to stay after the landing has been logged (the log itself is written 8 s after landing).");
            SurveyExclude = Config.Bind("AutoSurvey", "ExcludeMoons", "Liquidation",
                "Comma-separated moons AutoSurvey skips (name with or without the number). The Company is always skipped.");
            SurveyOnly = Config.Bind("AutoSurvey", "OnlyMoons", "",
                "Comma-separated moons to visit; empty = every moon.");
            var go = new GameObject("OddsDumpRunner");
            // HideAndDontSave together with DontDestroyOnLoad keeps the runner out of the
            // hierarchy and alive through scene changes.
            go.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(go);
            go.AddComponent<Runner>();
            // The idle hint is appended only when both DumpInOrbit and LogLandings are off.
            Logger.LogInfo("OddsDump 1.3.0 loaded. AutoSurvey: Ctrl+Shift+F10 in orbit. DumpInOrbit=" + DumpInOrbit.Value
                + ", LogLandings=" + LogLandings.Value + (DumpInOrbit.Value || LogLandings.Value ? "" : " (idle; turn either on in its config for odds/scrap checks)"));
        }
    }
}
