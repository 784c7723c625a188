/*
 * Records each landing as the host. Tick watches for the ship to change from not landed to landed
 * and schedules a scan 8 s later. Write then counts the loose scrap on the moon, reads the scrap
 * settings (including optional mod values through reflection), and appends one JSON object per
 * line to ScrapDays.jsonl. After each line, Serial is incremented, and AutoSurvey watches that
 * counter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Globalization;
using BepInEx;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace OddsDump
{
    // When the ship has landed on a moon, the engine has just spawned that run's scrap. Wait a
    // few seconds so other mods that finish spawning a beat late are in, then append one JSONL
    // line with the settings the run actually got and what is on the moon. Host only, so
    // nobody logs twice.
    internal static class LandingLog
    {
        /// <summary>
        /// Counts lines written in this session; it only ever goes up.
        /// </summary>
        internal static int Serial;
        /// <summary>
        /// Holds the landed state from the previous tick, so only the change into landed schedules
        /// a scan.
        /// </summary>
        private static bool _wasLanded;
        /// <summary>
        /// A value of -1 means no scan is pending.
        /// </summary>
        private static float _scanAt = -1f;
        /// <summary>
        /// Only the first exception from Tick is logged.
        /// </summary>
        private static bool _warned;
        private static readonly CultureInfo IC = CultureInfo.InvariantCulture;

        /// <summary>
        /// Encodes a JSON string: null becomes the null literal, backslashes and quotes are
        /// escaped, and newlines become spaces, so a"b becomes "a\"b".
        /// </summary>
        private static string J(string s) { return s == null ? "null" : "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", " ") + "\""; }
        /// <summary>
        /// JSON has no NaN or infinity, so those values become null. "R" with the invariant culture
        /// keeps full precision and always uses '.' as the decimal point.
        /// </summary>
        private static string F(float f) { return float.IsNaN(f) || float.IsInfinity(f) ? "null" : f.ToString("R", IC); }

        public static void Tick()
        {
            try
            {
                var sor = StartOfRound.Instance;
                var nm = NetworkManager.Singleton;
                // When not hosting, the state resets so that a stale pending scan cannot fire
                // later.
                if (sor == null || nm == null || !nm.IsServer) { _wasLanded = false; _scanAt = -1f; return; }
                bool landed = sor.shipHasLanded && !sor.inShipPhase;
                // A landing at t=50 gives a write on the first tick at or after t=58.
                if (landed && !_wasLanded) _scanAt = Time.time + 8f;
                _wasLanded = landed;
                if (_scanAt > 0f && Time.time >= _scanAt)
                {
                    _scanAt = -1f;
                    // If the ship has left before the scan time, the scan is dropped and nothing
                    // is written.
                    if (landed) Write(sor);
                }
            }
            catch (Exception e) { if (!_warned) { _warned = true; Plugin.Log.LogWarning("LandingLog: " + e); } }
        }

        // Read by reflection so there is no hard dependency on Brutal Company Minus.
        private static float BcmField(string name)
        {
            try
            {
                var t = AccessTools.TypeByName("BrutalCompanyMinus.Minus.Manager");
                var f = t == null ? null : AccessTools.Field(t, name);
                // Reads a static field. If the type or field is absent or the value cannot be
                // converted, the result is NaN, which F writes as null.
                return f == null ? float.NaN : Convert.ToSingle(f.GetValue(null));
            }
            catch { return float.NaN; }
        }

        private static void Write(StartOfRound sor)
        {
            var rm = RoundManager.Instance;
            // RoundManager's level is used first; StartOfRound's level is the fallback.
            var level = rm != null ? rm.currentLevel : sor.currentLevel;
            if (level == null) return;
            string dungeonFlow = null;
            try { dungeonFlow = rm.dungeonGenerator?.Generator?.DungeonFlow?.name; } catch { }
            // The weather enum name is used unless the optional weather registry method exists and
            // returns an object with a Name.
            string weather = level.currentWeather.ToString();
            try
            {
                var getCurrentWeather = AccessTools.Method(AccessTools.TypeByName("WeatherRegistry.WeatherManager"), "GetCurrentWeather", new Type[] { typeof(SelectableLevel) });
                var registryWeather = getCurrentWeather == null ? null : getCurrentWeather.Invoke(null, new object[] { level });
                if (registryWeather != null) weather = (string)AccessTools.Property(registryWeather.GetType(), "Name").GetValue(registryWeather, null);
            }
            catch { }

            // Stores per item name the count, the summed value, and whether the last item of that
            // name seen was inside.
            var tally = new Dictionary<string, (int count, int total, bool inFactory)>();
            int scrapCount = 0, scrapTotal = 0, insideCount = 0, insideTotal = 0;
            foreach (var g in UnityEngine.Object.FindObjectsOfType<GrabbableObject>())
            {
                // Only fresh scrap on the moon is counted: ship-room, elevator, persisted and
                // deactivated items are excluded.
                if (g == null || g.itemProperties == null || !g.itemProperties.isScrap || g.isInShipRoom
                    || g.isInElevator || g.scrapPersistedThroughRounds || g.deactivated) continue;
                scrapCount++; scrapTotal += g.scrapValue;
                if (g.isInFactory) { insideCount++; insideTotal += g.scrapValue; }
                string n = g.itemProperties.itemName ?? "?";
                tally.TryGetValue(n, out var tp);
                tally[n] = (tp.count + 1, tp.total + g.scrapValue, g.isInFactory);
            }

            var sb = new StringBuilder();
            sb.Append("{\"utc\":").Append(J(DateTime.UtcNow.ToString("o", IC)));
            sb.Append(",\"day\":").Append(sor.gameStats.daysSpent);
            sb.Append(",\"moon\":").Append(J(level.PlanetName)).Append(",\"levelID\":").Append(level.levelID).Append(",\"risk\":").Append(J(level.riskLevel));
            sb.Append(",\"interior\":").Append(J(dungeonFlow)).Append(",\"dungeonType\":").Append(rm != null ? rm.currentDungeonType : -1);
            sb.Append(",\"weather\":").Append(J(weather));
            sb.Append(",\"rmValueMult\":").Append(F(rm != null ? rm.scrapValueMultiplier : float.NaN));
            sb.Append(",\"rmAmountMult\":").Append(F(rm != null ? rm.scrapAmountMultiplier : float.NaN));
            sb.Append(",\"bcmValueMult\":").Append(F(BcmField("scrapValueMultiplier")));
            sb.Append(",\"bcmAmountMult\":").Append(F(BcmField("scrapAmountMultiplier")));
            sb.Append(",\"bcmDifficulty\":").Append(F(BcmField("difficulty")));
            sb.Append(",\"minScrap\":").Append(level.minScrap).Append(",\"maxScrap\":").Append(level.maxScrap);
            sb.Append(",\"count\":").Append(scrapCount).Append(",\"total\":").Append(scrapTotal);
            sb.Append(",\"insideCount\":").Append(insideCount).Append(",\"insideTotal\":").Append(insideTotal);
            sb.Append(",\"items\":[");
            bool first = true;
            // Items are written as [name,count,total,inFactory], highest total first.
            foreach (var kv in tally.OrderByDescending(k => k.Value.total))
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append('[').Append(J(kv.Key)).Append(',').Append(kv.Value.count).Append(',').Append(kv.Value.total).Append(',').Append(kv.Value.inFactory ? "true" : "false").Append(']');
            }
            sb.Append("],\"pool\":[");
            first = true;
            // The spawn pool is written as [name,rarity,minValue,maxValue]; a null list becomes an
            // empty array.
            foreach (var si in level.spawnableScrap ?? new List<SpawnableItemWithRarity>())
            {
                if (si == null || si.spawnableItem == null) continue;
                if (!first) sb.Append(',');
                first = false;
                sb.Append('[').Append(J(si.spawnableItem.itemName)).Append(',').Append(si.rarity).Append(',').Append(si.spawnableItem.minValue).Append(',').Append(si.spawnableItem.maxValue).Append(']');
            }
            sb.Append("]}");

            // Serial is incremented only after the append returns. An I/O exception goes to Tick's
            // catch, and then AutoSurvey sees no new line.
            File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "ScrapDays.jsonl"), sb + "\n");
            Serial++;
            Plugin.Log.LogInfo("LandingLog: " + level.PlanetName + " / " + dungeonFlow + " / " + weather + ": "
                + scrapCount + " scrap worth " + scrapTotal + " on the moon (inside " + insideCount + " worth " + insideTotal + ") -> ScrapDays.jsonl");
        }
    }
}
