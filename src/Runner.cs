/*
 * Once per session this writes a JSON snapshot of every moon's weather and interior odds to
 * OddsDump.json in the BepInEx root, then runs ScrapDump.Write. The snapshot is taken only on the
 * host, in orbit, ten seconds after orbit is reached. Every frame it also ticks AutoSurvey and,
 * when enabled, LandingLog. Dump reaches WeatherRegistry, WeatherTweaks, LethalLevelLoader and
 * DawnLib only through reflection by type name, and each lookup sits in its own try block, so a
 * failed lookup falls back to enum names, "#id" labels or empty lists. For each moon it
 * temporarily overwrites currentWeather and daysSpent to ask those mods for weights under other
 * weathers, and restores them in finally blocks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

namespace OddsDump
{
    internal class Runner : MonoBehaviour
    {
        /// <summary>
        /// Set just before the dump is attempted and never cleared, so the dump runs at most once
        /// for the life of this component, even if it throws.
        /// </summary>
        private bool _done;
        /// <summary>
        /// A value of -1 means the wait has not started. It is reset whenever the host or orbit
        /// conditions fail, so leaving orbit restarts the full ten-second wait.
        /// </summary>
        private float _readyAt = -1f;

        private void Update()
        {
            // These ticks run every frame, before and independent of the dump gating below.
            AutoSurvey.Tick();
            if (Plugin.LogLandings.Value || Plugin.LogLandingsForced)
                LandingLog.Tick();
            if (_done || !Plugin.DumpInOrbit.Value)
                return;

            StartOfRound round = StartOfRound.Instance;
            NetworkManager net = NetworkManager.Singleton;
            if (round == null || net == null || !net.IsServer || !round.inShipPhase)
            {
                _readyAt = -1f;
                return;
            }
            // wait a moment in orbit so other mods finish setting up their weights
            if (_readyAt < 0f)
            {
                // For example, entering orbit at Time.time 100 sets 110, and the dump fires on the
                // first frame at or after 110.
                _readyAt = Time.time + 10f;
                return;
            }
            if (Time.time < _readyAt)
                return;

            _done = true;
            try
            {
                Dump();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("OddsDump failed: " + ex);
            }
            // Kept in its own try so ScrapDump still writes when Dump throws.
            try
            {
                ScrapDump.Write();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("ScrapDump failed: " + ex);
            }
        }

        /// <summary>
        /// Wraps a string as a JSON string literal, with null written as an empty string.
        /// Backslashes are escaped before quotes so the backslashes added for quotes are not
        /// doubled; for example, a"b becomes "a\"b".
        /// </summary>
        private static string J(string s)
        {
            return "\"" + (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Builds the JSON by hand, using a "first" flag per array or object to place commas.
        /// </summary>
        private void Dump()
        {
            var sb = new StringBuilder();

            Type weatherManager = AccessTools.TypeByName("WeatherRegistry.WeatherManager");
            MethodInfo getWeather = AccessTools.Method(weatherManager, "GetWeather", new[] { typeof(LevelWeatherType) });
            Type tweaksVariables = AccessTools.TypeByName("WeatherTweaks.Variables");
            MethodInfo weightedList = tweaksVariables == null ? null
                : AccessTools.Method(tweaksVariables, "GetPlanetWeightedList", new[] { typeof(SelectableLevel), typeof(float) });
            Type weatherType = AccessTools.TypeByName("WeatherRegistry.Weather");
            MethodInfo nameGetter = AccessTools.PropertyGetter(weatherType, "Name");

            Type dungeonManager = AccessTools.TypeByName("LethalLevelLoader.DungeonManager");
            MethodInfo validFlows = dungeonManager == null ? null : AccessTools.Method(dungeonManager, "GetValidExtendedDungeonFlows");
            Type levelManager = AccessTools.TypeByName("LethalLevelLoader.LevelManager");
            MethodInfo getExtendedLevel = levelManager == null ? null
                : AccessTools.Method(levelManager, "GetExtendedLevel", new[] { typeof(SelectableLevel) });
            Type flowWithRarity = AccessTools.TypeByName("LethalLevelLoader.ExtendedDungeonFlowWithRarity");
            FieldInfo flowField = flowWithRarity == null ? null : AccessTools.Field(flowWithRarity, "extendedDungeonFlow");
            FieldInfo rarityField = flowWithRarity == null ? null : AccessTools.Field(flowWithRarity, "rarity");
            MethodInfo dungeonNameGetter = AccessTools.PropertyGetter(AccessTools.TypeByName("LethalLevelLoader.ExtendedDungeonFlow"), "DungeonName");

            // Uses the WeatherRegistry Weather.Name getter. If the getter is missing or throws,
            // the catch falls back to the object's ToString.
            string ObjectName(object weather)
            {
                try
                {
                    return (string)nameGetter.Invoke(weather, null);
                }
                catch
                {
                    return weather?.ToString();
                }
            }

            // Resolves a vanilla enum value to its registry name, falling back to the enum's own
            // name when lookup fails or returns null.
            string WeatherName(LevelWeatherType type)
            {
                try
                {
                    object weather = getWeather.Invoke(null, new object[] { type });
                    return weather == null ? type.ToString() : ObjectName(weather);
                }
                catch
                {
                    return type.ToString();
                }
            }

            // Calls WeatherTweaks' GetPlanetWeightedList for the level and difficulty, then reads
            // its Keys and Get(key) through reflection on the returned object's runtime type. It
            // returns an empty list without WeatherTweaks, and other exceptions propagate to the
            // caller's try.
            List<(string name, int weight)> Weights(SelectableLevel lvl, float diff)
            {
                var result = new List<(string name, int weight)>();
                if (weightedList == null)
                    return result;
                object list = weightedList.Invoke(null, new object[] { lvl, diff });
                var keys = (IList)AccessTools.PropertyGetter(list.GetType(), "Keys").Invoke(list, null);
                MethodInfo get = AccessTools.Method(list.GetType(), "Get");
                foreach (object key in keys)
                    result.Add((ObjectName(key), (int)get.Invoke(list, new object[] { key })));
                return result;
            }

            // For example, [("Rainy",50),("None",100)] becomes [["Rainy",50],["None",100]].
            string WList(List<(string name, int weight)> list)
            {
                return "[" + string.Join(",", list.Select(p => "[" + J(p.name) + "," + p.weight.ToString() + "]")) + "]";
            }

            // This default stays in use if the WeatherTweaks MaxMultiplier config cannot be read;
            // the empty catch swallows that failure.
            float maxDifficulty = 0.8f;
            try
            {
                maxDifficulty = ((ConfigEntry<float>)AccessTools.Property(AccessTools.TypeByName("WeatherTweaks.ConfigManager"), "MaxMultiplier").GetValue(null)).Value;
            }
            catch
            {
            }

            MethodInfo updateDungeonWeight = AccessTools.Method(AccessTools.TypeByName("Dawn.DungeonRegistrationHandler"), "UpdateDungeonWeightOnLevel");
            if (updateDungeonWeight == null)
                Plugin.Log.LogWarning("DawnLib UpdateDungeonWeightOnLevel not found; dawnInteriors will show current weights only");

            // Maps each DungeonFlow Unity object to its LethalLevelLoader name for labelling
            // dawnInteriors entries. It stays empty or partial if the enumeration fails.
            var dungeonNames = new Dictionary<Object, string>();
            try
            {
                Type patchedContent = AccessTools.TypeByName("LethalLevelLoader.PatchedContent");
                Type extendedFlow = AccessTools.TypeByName("LethalLevelLoader.ExtendedDungeonFlow");
                foreach (object flow in (IEnumerable)AccessTools.PropertyGetter(patchedContent, "ExtendedDungeonFlows").Invoke(null, null))
                {
                    var dungeonFlow = (Object)AccessTools.PropertyGetter(extendedFlow, "DungeonFlow").Invoke(flow, null);
                    if (dungeonFlow != null)
                        dungeonNames[dungeonFlow] = (string)AccessTools.PropertyGetter(extendedFlow, "DungeonName").Invoke(flow, null);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("LLL dungeon names: " + ex.Message);
            }

            StartOfRound round = StartOfRound.Instance;
            sb.Append("{\"days\":" + round.gameStats.daysSpent.ToString()
                + ",\"quotas\":" + TimeOfDay.Instance.timesFulfilledQuota.ToString()
                + ",\"maxDifficulty\":" + maxDifficulty.ToString(CultureInfo.InvariantCulture)
                + ",\"levels\":[");

            bool firstLevel = true;
            // Null entries are skipped before the comma flag changes, so they leave no gap in the
            // array.
            foreach (SelectableLevel level in round.levels)
            {
                if (level == null)
                    continue;
                if (!firstLevel)
                    sb.Append(",");
                firstLevel = false;

                LevelWeatherType current = level.currentWeather;
                sb.Append("{\"name\":" + J(level.PlanetName) + ",\"id\":" + level.levelID.ToString()
                    + ",\"scene\":" + J(level.sceneName) + ",\"current\":" + J(WeatherName(current)));

                // The list always starts with None. Distinct drops repeats while keeping
                // first-seen order.
                var possible = new List<LevelWeatherType> { LevelWeatherType.None };
                if (level.randomWeathers != null)
                    possible.AddRange(level.randomWeathers.Select(r => r.weatherType));
                possible = possible.Distinct().ToList();
                sb.Append(",\"possible\":[" + string.Join(",", possible.Select(t => J(WeatherName(t)))) + "]");
                // The first tier's key is written here, which is why the tier loop only writes a
                // key for i > 0.
                sb.Append(",\"byPrev\":{");

                // previous weathers: the moon's own plus every weather the registry knows
                var previous = new List<LevelWeatherType>(possible);
                // If the registry cannot be enumerated, previous stays equal to the moon's own
                // possible weathers.
                try
                {
                    foreach (object weather in (IEnumerable)AccessTools.PropertyGetter(weatherManager, "Weathers").Invoke(null, null))
                    {
                        var vanilla = (LevelWeatherType)AccessTools.PropertyGetter(weatherType, "VanillaWeatherType").Invoke(weather, null);
                        if (!previous.Contains(vanilla))
                            previous.Add(vanilla);
                    }
                }
                catch
                {
                }

                // Saved so the finally block can undo the temporary change below.
                int days = round.gameStats.daysSpent;
                // Three difficulty values are queried per moon; the last comes from the config
                // read above.
                var tiers = new (string key, float difficulty)[]
                {
                    ("byPrev", 0.02f),
                    ("byPrevMid", 0.27f),
                    ("byPrevMax", maxDifficulty)
                };
                for (int i = 0; i < tiers.Length; i++)
                {
                    if (i > 0)
                        sb.Append(",\"" + tiers[i].key + "\":{");
                    bool firstWeather = true;
                    foreach (LevelWeatherType prev in previous)
                    {
                        try
                        {
                            // Setting currentWeather to prev makes the weighted list be computed
                            // as if the moon currently had that weather.
                            level.currentWeather = prev;
                            // daysSpent is raised to at least 1 only for the duration of the query
                            // and is restored in finally.
                            if (round.gameStats.daysSpent < 1)
                                round.gameStats.daysSpent = 1;
                            List<(string name, int weight)> weights = Weights(level, tiers[i].difficulty);
                            // The comma is written only after Weights succeeds, so a weather that
                            // throws is left out without leaving a stray comma.
                            if (!firstWeather)
                                sb.Append(",");
                            firstWeather = false;
                            sb.Append(J(WeatherName(prev)) + ":" + WList(weights));
                        }
                        catch (Exception ex)
                        {
                            Plugin.Log.LogWarning("weights " + level.PlanetName + " prev " + prev.ToString() + ": " + ex.Message);
                        }
                        finally
                        {
                            // This restore runs even on failure, so the real game state is never
                            // left altered.
                            level.currentWeather = current;
                            round.gameStats.daysSpent = days;
                        }
                    }
                    // Closes the current tier's object, including the first tier opened before the
                    // loop.
                    sb.Append("}");
                }

                sb.Append(",\"dawnInteriors\":{");
                bool firstDawn = true;
                // For each possible weather, DawnLib's UpdateDungeonWeightOnLevel is invoked and
                // the level's dungeonFlowTypes rarities are read back. Without that method, the
                // same current rarities repeat for every weather.
                foreach (LevelWeatherType weather in possible)
                {
                    try
                    {
                        level.currentWeather = weather;
                        updateDungeonWeight?.Invoke(null, new object[] { level });
                        if (!firstDawn)
                            sb.Append(",");
                        firstDawn = false;
                        sb.Append(J(WeatherName(weather)) + ":[");
                        bool firstFlow = true;
                        foreach (IntWithRarity flowType in level.dungeonFlowTypes ?? new IntWithRarity[0])
                        {
                            // Defaults to "#" plus the flow index, kept when the RoundManager
                            // lookup fails.
                            string flowName = "#" + flowType.id.ToString();
                            try
                            {
                                var dungeonFlow = RoundManager.Instance.dungeonFlowTypes[flowType.id].dungeonFlow;
                                // The LethalLevelLoader name is preferred, with the Unity object
                                // name as fallback.
                                flowName = dungeonNames.TryGetValue(dungeonFlow, out string known) ? known : dungeonFlow.name;
                            }
                            catch
                            {
                            }
                            if (!firstFlow)
                                sb.Append(",");
                            firstFlow = false;
                            sb.Append("[" + J(flowName) + "," + flowType.rarity.ToString() + "]");
                        }
                        sb.Append("]");
                    }
                    catch (Exception ex)
                    {
                        Plugin.Log.LogWarning("dawn interiors " + level.PlanetName + " " + weather.ToString() + ": " + ex.Message);
                    }
                    finally
                    {
                        level.currentWeather = current;
                    }
                }
                // put the weights back for the moon's real weather
                try
                {
                    // currentWeather is the real weather again at this point, so this recomputes
                    // the DawnLib weights for it.
                    updateDungeonWeight?.Invoke(null, new object[] { level });
                }
                catch
                {
                }
                sb.Append("}");

                // Lists LethalLevelLoader's GetValidExtendedDungeonFlows(extendedLevel, false)
                // result as [name, rarity] pairs. It stays an empty array when LethalLevelLoader
                // is absent or the call fails.
                sb.Append(",\"interiors\":[");
                try
                {
                    object extendedLevel = getExtendedLevel?.Invoke(null, new object[] { level });
                    if (extendedLevel != null && validFlows != null)
                    {
                        var flows = (IList)validFlows.Invoke(null, new object[] { extendedLevel, false });
                        bool firstInterior = true;
                        foreach (object entry in flows)
                        {
                            object flow = flowField.GetValue(entry);
                            if (!firstInterior)
                                sb.Append(",");
                            firstInterior = false;
                            sb.Append("[" + J((string)dungeonNameGetter.Invoke(flow, null)) + "," + ((int)rarityField.GetValue(entry)).ToString() + "]");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("interiors " + level.PlanetName + ": " + ex.Message);
                }
                // Closes the interiors array and this moon's object.
                sb.Append("]}");
            }
            sb.Append("]}");

            // Overwrites any earlier OddsDump.json, because the whole text is written at once.
            string path = Path.Combine(Paths.BepInExRootPath, "OddsDump.json");
            File.WriteAllText(path, sb.ToString());
            Plugin.Log.LogInfo("OddsDump written: " + path + " (" + sb.Length.ToString() + " chars)");
        }
    }
}
