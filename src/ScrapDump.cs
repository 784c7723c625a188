/*
 * Collects the running game's scrap, enemy, weather and interior data into one JSON document and
 * writes it to ScrapDump.json under the BepInEx root. Write first resolves optional mod types by
 * name through reflection, then calls the section writers in a fixed order, all appending to one
 * Jw builder. WriteWeathers returns a table keyed by weather type that WriteLevels uses to name
 * each level's weathers and attach their multipliers. WriteInteriors fills the shared FlowToEdf
 * map and reads it for both of its arrays. Reflective reads go through Prop and TryGet, so a
 * missing mod or member becomes a null value plus one deduplicated warning rather than an aborted
 * dump.
 */
#nullable enable
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using HarmonyLib;

namespace OddsDump;

/// <summary>Dump of every level's scrap tables and the loot formulas, written to BepInEx/ScrapDump.json.</summary>
internal static class ScrapDump
{
    /// <summary>Hand written JSON. null values are written as null. Floats use round trip format and non finite values become null.</summary>
    private sealed class Jw
    {
        /// <summary>
        /// Returns the accumulated text, which is only well-formed JSON once every opened object
        /// and array has been closed.
        /// </summary>
        public override string ToString() => _sb.ToString();

        /// <summary>
        /// Decides whether a comma precedes the next value. A value right after a key never gets
        /// one, because the key already placed the separator. Inside a container the top flag is
        /// false until the first element, so for Obj, KI("a",1), KI("b",2) the second key sees true
        /// and the output is {"a":1,"b":2}. At the root (empty stack) nothing is written.
        /// </summary>
        private void Pre()
        {
            if (_afterKey) { _afterKey = false; return; }
            if (_need.Count > 0) { if (_need.Peek()) _sb.Append(','); _need.Pop(); _need.Push(true); }
        }
        private void Str(string? s)
        {
            _sb.Append('"');
            var t = s ?? "";
            for (var i = 0; i < t.Length; i++)
            {
                var c = t[i];
                switch (c)
                {
                    case '"': _sb.Append("\\\""); break;
                    case '\\': _sb.Append("\\\\"); break;
                    case '\n': _sb.Append("\\n"); break;
                    case '\r': _sb.Append("\\r"); break;
                    case '\t': _sb.Append("\\t"); break;
                    default:
                        if (c < 32) _sb.Append("\\u" + ((int)c).ToString("x4"));
                        else _sb.Append(c);
                        break;
                }
            }
            _sb.Append('"');
        }

        /// <summary>
        /// Opening a container pushes false so that its first element is written without a leading
        /// comma; the matching End call pops that flag.
        /// </summary>
        public Jw Obj() { Pre(); _sb.Append('{'); _need.Push(false); return this; }
        /// <summary>
        /// Pops without checking for a pending key, so a caller must not leave a Key without its
        /// value before closing.
        /// </summary>
        public Jw EndObj() { _need.Pop(); _sb.Append('}'); return this; }
        public Jw Arr() { Pre(); _sb.Append('['); _need.Push(false); return this; }
        public Jw EndArr() { _need.Pop(); _sb.Append(']'); return this; }
        /// <summary>
        /// Writes the key and its colon, then sets _afterKey so the following value call skips the
        /// comma logic in Pre.
        /// </summary>
        public Jw Key(string k) { Pre(); Str(k); _sb.Append(':'); _afterKey = true; return this; }

        private Jw Raw(string raw) { Pre(); _sb.Append(raw); return this; }
        /// <summary>
        /// Inserts already-serialized JSON as a single value. Because it goes through Pre, commas
        /// are still placed correctly; WriteLevels relies on this to splice in each level's
        /// separately built object.
        /// </summary>
        public Jw RawVal(string json) => Raw(json);
        /// <summary>
        /// A null string becomes the JSON literal null, not "", unlike keys, which go through Str
        /// and turn null into "".
        /// </summary>
        public Jw S(string? v)
        {
            if (v == null) return Raw("null");
            Pre();
            Str(v);
            return this;
        }
        public Jw I(int? v) => Raw(v == null ? "null" : v.Value.ToString(IC));
        /// <summary>
        /// Uses the "R" round-trip format with invariant culture, so 0.4f is written as 0.4 with a
        /// dot separator. NaN and both infinities become null, since JSON has no literal for them;
        /// WriteWeathers relies on this for its NaN fallbacks.
        /// </summary>
        public Jw F(float? v) => Raw(v == null || float.IsNaN(v.Value) || float.IsInfinity(v.Value) ? "null" : v.Value.ToString("R", IC));
        public Jw B(bool? v) => Raw(v == null ? "null" : (v.Value ? "true" : "false"));

        /// <summary>
        /// Key-plus-value shorthands that let a whole object be written as one fluent chain.
        /// </summary>
        public Jw KS(string k, string? v) => Key(k).S(v);
        public Jw KI(string k, int? v) => Key(k).I(v);
        public Jw KF(string k, float? v) => Key(k).F(v);
        public Jw KB(string k, bool? v) => Key(k).B(v);
        public Jw KObj(string k) => Key(k).Obj();
        public Jw KArr(string k) => Key(k).Arr();

        /// <summary>
        /// Initial capacity is 1 &lt;&lt; 20, i.e. 1,048,576 chars, sized so the whole dump can
        /// grow without many reallocations.
        /// </summary>
        private readonly StringBuilder _sb = new StringBuilder(1 << 20);
        /// <summary>
        /// One flag per open container: false until it has received its first element, then true,
        /// meaning the next element needs a comma.
        /// </summary>
        private readonly Stack<bool> _need = new Stack<bool>();
        /// <summary>
        /// Set by Key and cleared by the next value's Pre, so exactly one value attaches to each
        /// key without a comma.
        /// </summary>
        private bool _afterKey;
    }

    /// <summary>
    /// Invariant culture keeps numbers and dates identical on every machine, e.g. a dot as the
    /// decimal separator.
    /// </summary>
    private static readonly CultureInfo IC = CultureInfo.InvariantCulture;

    /// <summary>
    /// Keys already warned about. The set is static and never cleared, so each key is logged at
    /// most once for the life of the process, even across repeated Write calls.
    /// </summary>
    private static readonly HashSet<string> Warned = new HashSet<string>();
    /// <summary>
    /// A null exception logs "not found"; otherwise the exception type name and message are logged.
    /// </summary>
    private static void Warn(string key, Exception? e)
    {
        if (Warned.Add(key))
            Plugin.Log.LogWarning($"ScrapDump: {key}: {(e == null ? "not found" : e.GetType().Name + " " + e.Message)}");
    }

    // ---- reflection plumbing ----
    private static Type? _lllLM, _lllEL, _lllEDF, _lllPC, _lllTag;
    /// <summary>
    /// These reflection handles are filled by Resolve on every Write and stay null when the mod
    /// type or method is absent. Callers check for null or use ?.Invoke, so an absent mod simply
    /// drops its data.
    /// </summary>
    private static MethodInfo? _getExt;
    private static Type? _wrWM, _wrW;
    private static Type? _bcmMgr, _bcmNet, _bcmWeather;
    private static MethodInfo? _dawnItems, _dawnEnemies;
    /// <summary>
    /// Maps each dungeon flow asset to the first LLL ExtendedDungeonFlow that references it.
    /// WriteInteriors rebuilds it on each call and then uses it for both the interiors and
    /// dawnDungeons arrays.
    /// </summary>
    private static readonly Dictionary<UnityEngine.Object, object> FlowToEdf =
        new Dictionary<UnityEngine.Object, object>();

    /// <summary>
    /// Looks up every optional type by full name, so the dump works with any subset of those mods
    /// loaded. Only a missing GetExtendedLevel or item-weight handler is warned about here; the
    /// other absences show up later as empty or absent sections.
    /// </summary>
    private static void Resolve()
    {
        _lllLM = AccessTools.TypeByName("LethalLevelLoader.LevelManager");
        _lllEL = AccessTools.TypeByName("LethalLevelLoader.ExtendedLevel");
        _lllEDF = AccessTools.TypeByName("LethalLevelLoader.ExtendedDungeonFlow");
        _lllPC = AccessTools.TypeByName("LethalLevelLoader.PatchedContent");
        _lllTag = AccessTools.TypeByName("LethalLevelLoader.ContentTag");
        // Uses the overload taking one SelectableLevel, so WriteLevels can invoke it statically
        // with the level as the only argument.
        _getExt = _lllLM == null ? null : AccessTools.Method(_lllLM, "GetExtendedLevel", new[] { typeof(SelectableLevel) });
        if (_getExt == null) Warn("LLL LevelManager.GetExtendedLevel", null);
        _wrWM = AccessTools.TypeByName("WeatherRegistry.WeatherManager");
        _wrW = AccessTools.TypeByName("WeatherRegistry.Weather");
        _bcmMgr = AccessTools.TypeByName("BrutalCompanyMinus.Minus.Manager");
        _bcmNet = AccessTools.TypeByName("BrutalCompanyMinus.Net");
        _bcmWeather = AccessTools.TypeByName("BrutalCompanyMinus.Minus.Weather");
        _dawnItems = AccessTools.Method(AccessTools.TypeByName("Dawn.ItemRegistrationHandler"), "UpdateItemWeightsOnLevel", new[] { typeof(SelectableLevel) });
        _dawnEnemies = AccessTools.Method(AccessTools.TypeByName("Dawn.EnemyRegistrationHandler"), "UpdateEnemyWeightsOnLevel", new[] { typeof(SelectableLevel) });
        if (_dawnItems == null) Warn("Dawn ItemRegistrationHandler.UpdateItemWeightsOnLevel", null);
    }

    /// <summary>
    /// Reads a member by name. If o is a Type, the member is read as static (null target);
    /// otherwise it is read from that instance. A property is tried before a field. A null o
    /// returns null, and a name found as neither throws MissingMemberException, which surrounding
    /// TryGet calls turn into a warning.
    /// </summary>
    private static object? Prop(object? o, string name)
    {
        if (o == null) return null;
        var t = o as Type ?? o.GetType();
        var target = o is Type ? null : o;
        var pr = AccessTools.Property(t, name);
        if (pr != null) return pr.GetValue(target, null);
        var f = AccessTools.Field(t, name);
        if (f != null) return f.GetValue(target);
        throw new MissingMemberException(t.FullName, name);
    }

    /// <summary>
    /// Runs f and, on any exception, logs once under warnKey and returns fallback. With a nullable
    /// value type such as int?, the default fallback is null, which the writers emit as JSON null.
    /// </summary>
    private static T? TryGet<T>(Func<T> f, string warnKey, T? fallback = default)
    {
        try { return f(); }
        catch (Exception e) { Warn(warnKey, e); return fallback; }
    }

    /// <summary>Writes BepInEx/ScrapDump.json from the current scene state.</summary>
    public static void Write()
    {
        // Resolve must run first because every later section reads the reflection handles it sets.
        Resolve();
        // sor.levels is read outside any try in WriteLevels and in the final log line, so Write
        // expects StartOfRound to exist in the scene.
        var sor = StartOfRound.Instance;
        var rm = RoundManager.Instance;
        var w = new Jw();

        w.Obj();
        w.KS("tool", "OddsDump ScrapDump 1.2.0");
        w.KS("utc", DateTime.UtcNow.ToString("o", IC));
        // Falls back to 0 when the read fails, e.g. when there is no game stats object.
        w.KI("days", TryGet(() => sor.gameStats.daysSpent, "daysSpent", 0));
        w.KI("quotasMet", TryGet(() => TimeOfDay.Instance.timesFulfilledQuota, "quotas", 0));

        WriteGlobals(w, rm);
        WriteFormula(w);
        // WriteWeathers must run before WriteLevels because its returned type-to-weather table is
        // passed into WriteLevels.
        var wr = WriteWeathers(w);
        WriteItems(w, sor);
        WriteInteriors(w, rm);
        WriteLevels(w, sor, wr);

        w.EndObj();

        // The file is overwritten on each call, so only the latest dump is kept.
        var path = Path.Combine(Paths.BepInExRootPath, "ScrapDump.json");
        var json = w.ToString();
        File.WriteAllText(path, json);
        Plugin.Log.LogInfo($"ScrapDump written: {path} ({json.Length} chars, {sor.levels.Length} levels)");
    }

    // ---------------- writing ----------------

    private static void WriteGlobals(Jw w, RoundManager rm)
    {
        w.KObj("globals");
        w.KF("scrapValueMultiplier", TryGet(() => (float?)rm.scrapValueMultiplier, "rm.scrapValueMultiplier"));
        w.KF("scrapAmountMultiplier", TryGet(() => (float?)rm.scrapAmountMultiplier, "rm.scrapAmountMultiplier"));
        w.KI("increasedScrapSpawnRateIndex", TryGet(() => (int?)rm.increasedScrapSpawnRateIndex, "rm.increasedScrapSpawnRateIndex"));
        w.KF("mapSizeMultiplier", TryGet(() => (float?)rm.mapSizeMultiplier, "rm.mapSizeMultiplier"));
        // Reads the static ScrapMultipliers member through Prop on the Type. It is written as
        // null, not false, when the settings type is absent, so "mod missing" stays
        // distinguishable from "setting off".
        w.KB("weatherRegistryScrapMultipliers", TryGet(() =>
        {
            var t = AccessTools.TypeByName("WeatherRegistry.Settings");
            return t == null ? (bool?)null : (bool)Prop(t, "ScrapMultipliers")!;
        }, "WeatherRegistry.Settings.ScrapMultipliers"));

        w.KObj("brutalCompanyMinus");
        if (_bcmMgr == null)
            w.KB("present", false);
        else
        {
            w.KB("present", true);
            foreach (var name in new[] { "difficulty", "daysDifficulty", "scrapInShipDifficulty",
                "moonGradeDifficulty", "weatherDifficulty", "quotaDifficulty", "scrapValueMultiplier", "scrapAmountMultiplier" })
            {
                // Each name is read as a static field. A missing field throws a null reference
                // inside TryGet, and a non-float field fails the unboxing cast; both write null
                // and warn once under a key specific to that name.
                w.KF(name, TryGet(() => (float?)(float)AccessTools.Field(_bcmMgr, name).GetValue(null), "BCM Manager." + name));
            }
            w.KArr("weatherMultipliers");
            try
            {
                var net = Prop(_bcmNet, "Instance");
                // When the Net type or its Instance is absent, list stays null and the array is
                // written empty without a warning.
                var list = net == null ? null : AccessTools.Field(_bcmNet, "currentWeatherMultipliers").GetValue(net) as IEnumerable;
                if (list != null)
                {
                    var ft = AccessTools.Field(_bcmWeather, "weatherType");
                    var fv = AccessTools.Field(_bcmWeather, "scrapValueMultiplier");
                    var fa = AccessTools.Field(_bcmWeather, "scrapAmountMultiplier");
                    foreach (var x in list)
                    {
                        // Read before the object is opened, so a failed read cannot leave it open.
                        var wt = ft.GetValue(x).ToString(); var v = (float)fv.GetValue(x); var a = (float)fa.GetValue(x);
                        w.Obj().KS("weather", wt).KF("value", v).KF("amount", a).EndObj();
                    }
                }
            }
            catch (Exception e) { Warn("BCM weather multipliers", e); }
            // Closed outside the try so that the array is well-formed even when reading the
            // multipliers throws partway.
            w.EndArr();
        }
        w.EndObj();
        w.EndObj();
    }

    private static void WriteFormula(Jw w)
    {
        // These entries are fixed explanatory text written verbatim. They are not computed from
        // the scene and do not change between dumps.
        w.KObj("formula");
        w.KS("count", "n = (int)(Random.Next(minScrap, maxScrap) * scrapAmountMultiplier)  [Next max is exclusive]; +6 if currentDungeonType == 4 (vanilla Mineshaft)");
        w.KS("pick", "each item: weighted by spawnableScrap rarity; one entry (increasedScrapSpawnRateIndex) can be forced to weight 100");
        w.KS("value", "each item: (int)(Random.Next(item.minValue, item.maxValue) * scrapValueMultiplier)  [Next max exclusive]");
        w.KS("singleItemDay", "21/500 chance: every item is the same entry (prefers rarity>=5 and one-handed; 60% abort if no such entry in 2 tries); value then clamped 50..170");
        w.KS("minTotalScrapValue", "only logged in v81; not used to top up or cap the total. maxTotalScrapValue is not read at all");
        w.KS("scrapValueMultiplier", "vanilla scene value 0.4. WeatherRegistry prefix (priority 0) sets it to weather.ScrapValueMultiplier * 0.4 and scrapAmountMultiplier = weather.ScrapAmountMultiplier, overwriting anything set before");
        w.KS("brutalCompanyMinus", "after spawn (waitForScrapToSpawnToSync) BCM multiplies every value by Manager.scrapValueMultiplier and adds (Manager.scrapAmountMultiplier - 1) * n extra items. Manager multipliers = BCM weather table * level properties * difficulty scale * events");
        w.KS("unplaced", "items whose spawnPositionTypes have no matching RandomScrapSpawn in the interior are skipped, so the real count can be lower");
        w.EndObj();
    }

    /// <summary>
    /// Besides writing every weather, returns a table from the vanilla weather type number to name
    /// and multipliers. If several weathers share a type, only the first is kept; a weather whose
    /// type could not be read gets -99 and is left out. Unreadable multipliers fall back to NaN,
    /// which Jw writes as null.
    /// </summary>
    private static Dictionary<int, (string name, float value, float amount)> WriteWeathers(Jw w)
    {
        var ids = new Dictionary<int, (string, float, float)>();
        w.KArr("weathers");
        try
        {
            if (_wrWM == null || _wrW == null) { Warn("WeatherRegistry types", null); }
            else
            {
                // Weathers is read as a static member of the manager type; a null result is
                // treated as an empty list.
                var lst = Prop(_wrWM, "Weathers") as IEnumerable;
                foreach (var x in lst ?? new object[0])
                {
                    var name = TryGet(() => (string)Prop(x, "Name")!, "WR Weather.Name", "?");
                    var type = TryGet(() => Convert.ToInt32(Prop(x, "VanillaWeatherType")), "WR Weather.VanillaWeatherType", -99);
                    var val = TryGet(() => (float)Prop(x, "ScrapValueMultiplier")!, "WR Weather.ScrapValueMultiplier", float.NaN);
                    var amt = TryGet(() => (float)Prop(x, "ScrapAmountMultiplier")!, "WR Weather.ScrapAmountMultiplier", float.NaN);
                    var kind = TryGet(() => Prop(x, "Type")?.ToString(), "WR Weather.Type");
                    w.Obj().KS("name", name).KI("type", type).KS("kind", kind)
                        .KF("scrapValueMultiplier", val).KF("scrapAmountMultiplier", amt).EndObj();
                    // For example, two weathers reporting type 3 keep only the first one's name
                    // and multipliers in the returned table.
                    if (type != -99 && !ids.ContainsKey(type)) ids[type] = (name, val, amt);
                }
            }
        }
        catch (Exception e) { Warn("WeatherRegistry weathers", e); }
        w.EndArr();
        return ids;
    }

    private static void WriteItems(Jw w, StartOfRound sor)
    {
        w.KArr("items");
        try
        {
            // Null entries are skipped. An exception stops the rest of the list, but the array is
            // still closed below.
            foreach (var it in sor.allItemsList.itemsList)
            {
                if (it == null) continue;
                w.Obj().KS("name", it.itemName).KS("asset", it.name).KB("isScrap", it.isScrap)
                    .KI("minValue", it.minValue).KI("maxValue", it.maxValue).KB("twoHanded", it.twoHanded)
                    .KF("weight", it.weight).KI("creditsWorth", it.creditsWorth).EndObj();
            }
        }
        catch (Exception e) { Warn("allItemsList", e); }
        w.EndArr();
    }

    /// <summary>
    /// First rebuilds FlowToEdf from LLL's ExtendedDungeonFlows, then writes the RoundManager
    /// interiors, then Dawn's dungeons, matching both interior lists to LLL entries by their flow
    /// asset.
    /// </summary>
    private static void WriteInteriors(Jw w, RoundManager rm)
    {
        // LLL ExtendedDungeonFlow for each flow
        FlowToEdf.Clear();
        try
        {
            // An absent LLL type makes Prop return null, which yields an empty map without a
            // warning.
            var lst = Prop(_lllPC, "ExtendedDungeonFlows") as IEnumerable;
            foreach (var edf in lst ?? new object[0])
            {
                var flow = Prop(edf, "DungeonFlow") as UnityEngine.Object;
                if (flow != null && !FlowToEdf.ContainsKey(flow)) FlowToEdf[flow] = edf;
            }
        }
        catch (Exception e) { Warn("LLL ExtendedDungeonFlows", e); }

        w.KArr("interiors");
        try
        {
            // index is the position in rm.dungeonFlowTypes; WriteLevels' dungeonFlowTypes entries
            // store ids that the index can be compared with.
            for (var i = 0; i < rm.dungeonFlowTypes.Length; i++)
            {
                var t = rm.dungeonFlowTypes[i];
                w.Obj().KI("index", i);
                var flow = t?.dungeonFlow;
                object? edf = null;
                if (flow != null) FlowToEdf.TryGetValue(flow, out edf);
                w.KS("flow", flow != null ? flow.name : null);
                // Prefers LLL's DungeonName and falls back to the flow asset's own name when no
                // LLL entry matches.
                w.KS("name", edf != null ? TryGet(() => (string)Prop(edf, "DungeonName")!, "LLL DungeonName") : flow?.name);
                w.KF("mapTileSize", t == null ? null : t.MapTileSize);
                // A null flow throws inside TryGet, so the length is written as null and
                // "flow.Length" is warned about once.
                w.KI("lengthMin", TryGet(() => (int?)flow!.Length.Min, "flow.Length"));
                w.KI("lengthMax", TryGet(() => (int?)flow!.Length.Max, "flow.Length"));
                // The dynamic size fields exist only on LLL entries, so they are omitted entirely,
                // not written as null, for interiors LLL does not know.
                if (edf != null)
                {
                    w.KB("dynamicSizeRestriction", TryGet(() => (bool?)(bool)Prop(edf, "IsDynamicDungeonSizeRestrictionEnabled")!, "LLL IsDynamicDungeonSizeRestrictionEnabled"));
                    w.KF("dynamicSizeMin", TryGet(() => (float?)(float)Prop(edf, "DynamicDungeonSizeMin")!, "LLL DynamicDungeonSizeMin"));
                    w.KF("dynamicSizeMax", TryGet(() => (float?)(float)Prop(edf, "DynamicDungeonSizeMax")!, "LLL DynamicDungeonSizeMax"));
                    w.KF("dynamicSizeLerp", TryGet(() => (float?)(float)Prop(edf, "DynamicDungeonSizeLerpRate")!, "LLL DynamicDungeonSizeLerpRate"));
                    w.KS("mod", TryGet(() => (string)Prop(edf, "ModName")!, "LLL edf ModName"));
                }
                w.EndObj();
            }
        }
        catch (Exception e) { Warn("interiors", e); }
        w.EndArr();

        // Dawn dungeon entries
        w.KArr("dawnDungeons");
        try
        {
            var lc = AccessTools.TypeByName("Dawn.LethalContent");
            // Reads the static Dungeons field and then its Values, so any collection exposing a
            // Values enumerable works; an absent type or field gives an empty array.
            var dungeons = lc == null ? null : AccessTools.Field(lc, "Dungeons")?.GetValue(null);
            var values = dungeons == null ? null : Prop(dungeons, "Values") as IEnumerable;
            foreach (var d in values ?? new object[0])
            {
                var flow = TryGet(() => Prop(d, "DungeonFlow") as UnityEngine.Object, "Dawn DungeonFlow");
                object? edf = null;
                if (flow != null) FlowToEdf.TryGetValue(flow, out edf);
                w.Obj();
                w.KS("key", TryGet(() => Prop(d, "Key")?.ToString(), "Dawn Key"));
                w.KS("flow", flow != null ? flow.name : null);
                w.KS("name", edf != null ? TryGet(() => (string)Prop(edf, "DungeonName")!, "LLL DungeonName") : null);
                w.KI("extraScrapGeneration", TryGet(() => (int?)(int)Prop(d, "ExtraScrapGeneration")!, "Dawn ExtraScrapGeneration"));
                w.KF("mapTileSize", TryGet(() => (float?)(float)Prop(d, "MapTileSize")!, "Dawn MapTileSize"));
                var clamp = TryGet(() => Prop(d, "DungeonClampRange"), "Dawn DungeonClampRange");
                // Convert.ToSingle accepts an int, float or double bound. Both bounds are null
                // when the clamp range itself could not be read.
                w.KF("clampMin", clamp == null ? null : TryGet(() => (float?)Convert.ToSingle(Prop(clamp, "Min")), "Dawn BoundedRange.Min"));
                w.KF("clampMax", clamp == null ? null : TryGet(() => (float?)Convert.ToSingle(Prop(clamp, "Max")), "Dawn BoundedRange.Max"));
                w.EndObj();
            }
        }
        catch (Exception e) { Warn("Dawn dungeons", e); }
        w.EndArr();
    }

    /// <summary>
    /// Searches the scene for the terminal and its "route" keyword. For each compatible noun it
    /// first checks that noun's confirm options for one that reroutes to this level's ID and
    /// returns that option's cost; otherwise it returns the noun's own cost if the noun displays
    /// this planet. It returns null when no terminal, keyword or match is found. The scene search
    /// runs once per level.
    /// </summary>
    private static int? TerminalRoutePrice(SelectableLevel lvl)
    {
        var t = UnityEngine.Object.FindObjectOfType<Terminal>();
        if (t == null || t.terminalNodes == null) return null;
        var route = t.terminalNodes.allKeywords.FirstOrDefault(k => k != null && k.word == "route");
        if (route == null || route.compatibleNouns == null) return null;
        foreach (var noun in route.compatibleNouns)
        {
            var node = noun?.result;
            if (node == null) continue;
            if (node.terminalOptions != null)
                foreach (var opt in node.terminalOptions)
                    if (opt?.result != null && opt.result.buyRerouteToMoon == lvl.levelID)
                        return opt.result.itemCost;
            if (node.displayPlanetInfo == lvl.levelID) return node.itemCost;
        }
        return null;
    }

    /// <summary>
    /// A null list writes an empty array and null entries are skipped. A missing enemy type still
    /// writes the entry, with null name, power and maxCount, so its rarity is kept.
    /// </summary>
    private static void Enemies(Jw w, string key, List<SpawnableEnemyWithRarity>? list)
    {
        w.KArr(key);
        if (list != null)
            foreach (var e in list)
            {
                if (e == null) continue;
                var et = e.enemyType;
                w.Obj().KS("name", et != null ? et.enemyName : null).KI("rarity", e.rarity)
                    .KF("power", et != null ? et.PowerLevel : null)
                    .KI("maxCount", et != null ? et.MaxCount : null).EndObj();
            }
        w.EndArr();
    }

    /// <summary>
    /// Each level is written into a fresh builder and spliced into the outer array only after it
    /// completes. A throw partway through leaves no half-open objects in the main document; the
    /// level is replaced by a stub with its index, name and an error field.
    /// </summary>
    private static void WriteLevels(Jw w, StartOfRound sor, Dictionary<int, (string name, float value, float amount)> wr)
    {
        w.KArr("levels");
        // Null levels are skipped, so the written index fields can have gaps but always match
        // positions in sor.levels.
        for (var i = 0; i < sor.levels.Length; i++)
        {
            var lvl = sor.levels[i];
            if (lvl == null) continue;
            // Saves the outer builder; w is reassigned to it after the level, whether or not the
            // level succeeded.
            var outer = w;
            w = new Jw();
            string? json;
            try
            {
                w.Obj();
                w.KI("index", i).KS("name", lvl.PlanetName).KI("levelID", lvl.levelID)
                    .KS("scene", lvl.sceneName).KS("riskLevel", lvl.riskLevel)
                    .KB("spawnEnemiesAndScrap", lvl.spawnEnemiesAndScrap)
                    .KB("planetHasTime", lvl.planetHasTime)
                    .KF("daySpeedMultiplier", lvl.DaySpeedMultiplier);
                object? ext = null;
                // When LLL is absent, _getExt is null, ext stays null and hasExtendedLevel is
                // false.
                try { ext = _getExt?.Invoke(null, new object[] { lvl }); } catch (Exception e) { Warn("GetExtendedLevel", e); }
                w.KB("hasExtendedLevel", ext != null);
                // The LLL route price wins when present; the terminal price is the fallback and is
                // also written on its own for comparison.
                var routeLLL = ext != null ? TryGet(() => (int?)(int)Prop(ext, "RoutePrice")!, "LLL RoutePrice") : null;
                var routeTerm = TryGet(() => TerminalRoutePrice(lvl), "terminal route price");
                w.KI("routePrice", routeLLL ?? routeTerm)
                    .KS("routePriceSource", routeLLL != null ? "LLL ExtendedLevel.RoutePrice" : routeTerm != null ? "terminal route confirm node itemCost" : null)
                    .KI("routePriceTerminal", routeTerm);
                if (ext != null)
                {
                    w.KS("numberlessName", TryGet(() => (string)Prop(ext, "NumberlessPlanetName")!, "LLL NumberlessPlanetName"))
                        .KS("mod", TryGet(() => (string)Prop(ext, "ModName")!, "LLL ModName"))
                        .KS("author", TryGet(() => (string)Prop(ext, "AuthorName")!, "LLL AuthorName"))
                        .KS("contentType", TryGet(() => Prop(ext, "ContentType")?.ToString(), "LLL ContentType"))
                        .KI("calculatedDifficultyRating", TryGet(() => (int?)(int)Prop(ext, "CalculatedDifficultyRating")!, "LLL CalculatedDifficultyRating"))
                        .KB("isHidden", TryGet(() => (bool?)(bool)Prop(ext, "IsRouteHidden")!, "LLL IsRouteHidden"))
                        .KB("isLocked", TryGet(() => (bool?)(bool)Prop(ext, "IsRouteLocked")!, "LLL IsRouteLocked"))
                        .KB("isRemoved", TryGet(() => (bool?)(bool)Prop(ext, "IsRouteRemoved")!, "LLL IsRouteRemoved"));
                    w.KArr("tags");
                    try
                    {
                        var tags = Prop(ext, "ContentTags") as IEnumerable;
                        foreach (var tag in tags ?? new object[0])
                            if (tag != null) w.S((string)AccessTools.Field(_lllTag, "contentTagName").GetValue(tag));
                    }
                    catch (Exception e) { Warn("LLL ContentTags", e); }
                    w.EndArr();
                    w.KArr("levelTags");
                    try
                    {
                        // Only a field that is an IEnumerable<string> is used; any other type
                        // falls through to an empty array.
                        var tags = AccessTools.Field(_lllEL, "levelTags")?.GetValue(ext) as IEnumerable<string>;
                        foreach (var t in tags ?? new string[0]) w.S(t);
                    }
                    catch (Exception e) { Warn("LLL levelTags", e); }
                    w.EndArr();
                }
                else
                    w.KS("numberlessName", TryGet(() => new string(lvl.PlanetName.SkipWhile(c => char.IsDigit(c) || c == ' ').ToArray()), "numberless"));

                w.KI("minScrap", lvl.minScrap).KI("maxScrap", lvl.maxScrap)
                    .KI("minTotalScrapValue", lvl.minTotalScrapValue).KI("maxTotalScrapValue", lvl.maxTotalScrapValue)
                    .KF("factorySizeMultiplier", lvl.factorySizeMultiplier);
                w.KI("maxEnemyPowerCount", lvl.maxEnemyPowerCount).KI("maxOutsideEnemyPowerCount", lvl.maxOutsideEnemyPowerCount)
                    .KI("maxDaytimeEnemyPowerCount", lvl.maxDaytimeEnemyPowerCount);
                Enemies(w, "enemies", lvl.Enemies);
                Enemies(w, "outsideEnemies", lvl.OutsideEnemies);
                Enemies(w, "daytimeEnemies", lvl.DaytimeEnemies);

                w.KArr("spawnableScrap");
                if (lvl.spawnableScrap != null)
                    foreach (var s in lvl.spawnableScrap)
                    {
                        if (s == null) continue;
                        var it = s.spawnableItem;
                        w.Obj().KS("name", it != null ? it.itemName : null).KI("rarity", s.rarity);
                        if (it != null)
                            w.KI("minValue", it.minValue).KI("maxValue", it.maxValue).KB("isScrap", it.isScrap)
                                .KB("twoHanded", it.twoHanded).KF("weight", it.weight);
                        w.EndObj();
                    }
                w.EndArr();

                w.KArr("randomWeathers");
                // None (-1) is always listed first. Weather types from randomWeathers are then added
                // once each, in their order of first appearance.
                var seen = new List<int> { (int)LevelWeatherType.None };
                if (lvl.randomWeathers != null)
                    foreach (var rw in lvl.randomWeathers)
                    {
                        if (rw == null) continue;
                        var t = (int)rw.weatherType;
                        if (!seen.Contains(t)) seen.Add(t);
                    }
                foreach (var t in seen)
                {
                    w.Obj().KI("type", t);
                    // Weathers found in the WeatherRegistry table get its name and multipliers;
                    // others get only the enum name and no multiplier fields.
                    if (wr.TryGetValue(t, out var info))
                        w.KS("name", info.name).KF("scrapValueMultiplier", info.value).KF("scrapAmountMultiplier", info.amount);
                    else w.KS("name", ((LevelWeatherType)t).ToString());
                    w.EndObj();
                }
                w.EndArr();

                // For each weather, the level's currentWeather is switched temporarily, the Dawn
                // weight handlers are run, and the resulting scrap and enemy rarities are recorded
                // under that weather's name. With no Dawn handlers present, every weather lists
                // the same current tables.
                w.KObj("byWeather");
                var saved = lvl.currentWeather;
                foreach (var t in seen)
                {
                    try
                    {
                        // The handlers are invoked after currentWeather is set, so whatever they
                        // compute sees the weather being listed.
                        lvl.currentWeather = (LevelWeatherType)t;
                        _dawnItems?.Invoke(null, new object[] { lvl });
                        _dawnEnemies?.Invoke(null, new object[] { lvl });
                        w.KObj(wr.TryGetValue(t, out var info) ? info.name : ((LevelWeatherType)t).ToString());
                        w.KArr("scrap");
                        foreach (var s in lvl.spawnableScrap ?? new List<SpawnableItemWithRarity>())
                            if (s != null) w.Arr().S(s.spawnableItem != null ? s.spawnableItem.itemName : null).I(s.rarity).EndArr();
                        w.EndArr();
                        w.KArr("enemies");
                        foreach (var e in lvl.Enemies ?? new List<SpawnableEnemyWithRarity>())
                            if (e != null) w.Arr().S(e.enemyType != null ? e.enemyType.enemyName : null).I(e.rarity).EndArr();
                        w.EndArr();
                        w.EndObj();
                    }
                    catch (Exception e) { Warn("Dawn weights " + lvl.PlanetName + " " + t, e); }
                    finally { lvl.currentWeather = saved; }
                }
                // Runs the handlers once more after currentWeather is back to its saved value, so
                // the level's tables are recomputed for the real weather rather than left at the
                // last listed one.
                try { _dawnItems?.Invoke(null, new object[] { lvl }); _dawnEnemies?.Invoke(null, new object[] { lvl }); }
                catch (Exception e) { Warn("Dawn restore", e); }
                w.EndObj();

                w.KArr("dungeonFlowTypes");
                if (lvl.dungeonFlowTypes != null)
                    foreach (var d in lvl.dungeonFlowTypes)
                        w.Obj().KI("id", d.id).KI("rarity", d.rarity).EndObj();
                w.EndArr();

                w.EndObj();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"ScrapDump level {lvl.PlanetName}: {e}");
                // Marks the level as failed so its partial text is discarded below.
                w = null!;
            }
            json = w == null ? null : w.ToString();
            w = outer;
            // A failed level is written as a stub so the levels array keeps one entry per non-null
            // level.
            if (json != null) w.RawVal(json);
            else w.Obj().KI("index", i).KS("name", lvl.PlanetName).KS("error", "see LogOutput.log").EndObj();
        }
        w.EndArr();
    }
}
