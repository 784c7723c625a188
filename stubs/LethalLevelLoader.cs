// Stand-in for the LethalLevelLoader add-on mod: extended levels and interiors over the game's own moons and
// interiors, with the members OddsDump reads by reflection. Its rules, from the game's state:
// - PatchedContent.ExtendedDungeonFlows: one for each of RoundManager's interiors, named after its flow without
//   the "Flow" ending (WarehouseFlow: "Warehouse"). Its dynamic size restriction is on when the flow's length
//   spans more than 5 rooms; min and max are the flow's Length.Min and Length.Max over 10, the lerp rate 1 over the
//   interior's tile size.
// - GetValidExtendedDungeonFlows: the moon's interior weights, each with its extended interior.
// - ExtendedLevel: RoutePrice is the price on the terminal's route node for the moon, 0 without one; the route is
//   removed when the terminal has no route to the moon, locked when it costs more than the crew's credits, hidden
//   when the moon has no day clock. NumberlessPlanetName is the name after its number. CalculatedDifficultyRating
//   is the moon's three enemy power caps plus its maxScrap. ContentTags: "Free" or "Paid" by the route price, and
//   "Company" for a moon with no day clock; levelTags: the names of its random weathers.
// - Every moon and interior is the game's own: ModName and AuthorName "Base game", ContentType Vanilla.
using System.Collections.Generic;
using System.Linq;
using DunGen;
using Object = UnityEngine.Object;

namespace LethalLevelLoader
{
    public enum ContentType { Vanilla, Custom }

    public class ContentTag { public string contentTagName; }

    public class ExtendedDungeonFlow
    {
        private readonly IndoorMapType _interior;

        internal ExtendedDungeonFlow(IndoorMapType interior) { _interior = interior; }

        public DungeonFlow DungeonFlow { get { return _interior.dungeonFlow; } }
        public string DungeonName { get { return DungeonFlow.name.EndsWith("Flow") ? DungeonFlow.name.Substring(0, DungeonFlow.name.Length - 4) : DungeonFlow.name; } }
        public bool IsDynamicDungeonSizeRestrictionEnabled { get { return DungeonFlow.Length.Max - DungeonFlow.Length.Min > 5; } }
        public float DynamicDungeonSizeMin { get { return DungeonFlow.Length.Min / 10f; } }
        public float DynamicDungeonSizeMax { get { return DungeonFlow.Length.Max / 10f; } }
        public float DynamicDungeonSizeLerpRate { get { return 1f / _interior.MapTileSize; } }
        public string ModName { get { return "Base game"; } }
    }

    public class ExtendedDungeonFlowWithRarity
    {
        public ExtendedDungeonFlow extendedDungeonFlow;
        public int rarity;
    }

    public static class PatchedContent
    {
        public static List<ExtendedDungeonFlow> ExtendedDungeonFlows
        {
            get { return RoundManager.Instance.dungeonFlowTypes.Select(t => new ExtendedDungeonFlow(t)).ToList(); }
        }
    }

    public static class DungeonManager
    {
        public static List<ExtendedDungeonFlowWithRarity> GetValidExtendedDungeonFlows(ExtendedLevel extendedLevel, bool debugResults)
        {
            var flows = PatchedContent.ExtendedDungeonFlows;
            return extendedLevel.Level.dungeonFlowTypes
                .Select(d => new ExtendedDungeonFlowWithRarity { extendedDungeonFlow = flows[d.id], rarity = d.rarity }).ToList();
        }
    }

    public static class LevelManager
    {
        public static ExtendedLevel GetExtendedLevel(SelectableLevel level) { return new ExtendedLevel(level); }
    }

    public class ExtendedLevel
    {
        internal readonly SelectableLevel Level;
        public List<string> levelTags;

        internal ExtendedLevel(SelectableLevel level)
        {
            Level = level;
            levelTags = level.randomWeathers.Select(r => r.weatherType.ToString()).ToList();
        }

        private TerminalNode RouteNode
        {
            get
            {
                var route = Object.FindObjectOfType<Terminal>().terminalNodes.allKeywords.First(k => k.word == "route");
                return route.compatibleNouns.Select(n => n.result).FirstOrDefault(n => n.displayPlanetInfo == Level.levelID);
            }
        }

        public int RoutePrice { get { return RouteNode?.itemCost ?? 0; } }
        public string NumberlessPlanetName { get { return Level.PlanetName.Substring(Level.PlanetName.IndexOf(' ') + 1); } }
        public string ModName { get { return "Base game"; } }
        public string AuthorName { get { return "Base game"; } }
        public ContentType ContentType { get { return ContentType.Vanilla; } }
        public int CalculatedDifficultyRating
        {
            get { return Level.maxEnemyPowerCount + Level.maxOutsideEnemyPowerCount + Level.maxDaytimeEnemyPowerCount + Level.maxScrap; }
        }
        public bool IsRouteHidden { get { return !Level.planetHasTime; } }
        public bool IsRouteLocked { get { return RoutePrice > Object.FindObjectOfType<Terminal>().groupCredits; } }
        public bool IsRouteRemoved { get { return RouteNode == null; } }
        public List<ContentTag> ContentTags
        {
            get
            {
                var tags = new List<ContentTag> { new ContentTag { contentTagName = RoutePrice == 0 ? "Free" : "Paid" } };
                if (!Level.planetHasTime) tags.Add(new ContentTag { contentTagName = "Company" });
                return tags;
            }
        }
    }
}
