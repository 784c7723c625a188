// Stand-in for the Dawn add-on mod: weights of each moon's interiors, scrap and enemies that depend on its weather,
// and its registry of interiors, with the members OddsDump reads by reflection; its plug-in registers the moons.
// Its rules, from the game's state:
// - Once a game is hosted, every moon's interior, scrap and enemy weights are registered as its weights for the
//   weather the moon has then.
// - Update...OnLevel rewrites the moon's weights for its current weather: for a weather d steps away from the
//   registered one in the game's weather order, each entry at an odd position weighs (1 + d) times its registered
//   weight and the others keep theirs. So the registered weather gives the registered weights back.
// - LethalContent.Dungeons holds one entry for each of RoundManager's interiors: Key "dawn:" and the flow's name in
//   lower case, its flow and tile size, ExtraScrapGeneration the flow's Length.Max - Length.Min, and a clamp range
//   from Length.Min to Length.Max.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using DunGen;

namespace Dawn
{
    [BepInPlugin("standin.dawn", "Dawn", "0.0.0")]
    public class DawnPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// A moon's weights as registered, and the weather it had then.
        /// </summary>
        internal sealed class Moon
        {
            public LevelWeatherType Weather;
            public int[] Interiors, Scrap, Enemies;
        }

        internal static readonly Dictionary<SelectableLevel, Moon> Registered = new Dictionary<SelectableLevel, Moon>();

        private void Update()
        {
            if (StartOfRound.Instance == null) return;
            foreach (var level in StartOfRound.Instance.levels)
                if (!Registered.ContainsKey(level))
                    Registered[level] = new Moon
                    {
                        Weather = level.currentWeather, Interiors = level.dungeonFlowTypes.Select(d => d.rarity).ToArray(),
                        Scrap = level.spawnableScrap.Select(s => s.rarity).ToArray(), Enemies = level.Enemies.Select(e => e.rarity).ToArray()
                    };
        }

        /// <summary>
        /// Sets each entry's weight for the moon's current weather; an unregistered moon keeps its weights.
        /// </summary>
        internal static void Reweigh(SelectableLevel level, Func<Moon, int[]> part, Action<int, int> set)
        {
            if (!Registered.TryGetValue(level, out var moon)) return;
            int steps = Math.Abs(level.currentWeather - moon.Weather);
            int[] weights = part(moon);
            for (int i = 0; i < weights.Length; i++) set(i, weights[i] * (i % 2 == 1 ? 1 + steps : 1));
        }
    }

    public static class DungeonRegistrationHandler
    {
        public static void UpdateDungeonWeightOnLevel(SelectableLevel level)
        {
            DawnPlugin.Reweigh(level, m => m.Interiors, (i, w) => level.dungeonFlowTypes[i].rarity = w);
        }
    }

    public static class ItemRegistrationHandler
    {
        public static void UpdateItemWeightsOnLevel(SelectableLevel level)
        {
            DawnPlugin.Reweigh(level, m => m.Scrap, (i, w) => level.spawnableScrap[i].rarity = w);
        }
    }

    public static class EnemyRegistrationHandler
    {
        public static void UpdateEnemyWeightsOnLevel(SelectableLevel level)
        {
            DawnPlugin.Reweigh(level, m => m.Enemies, (i, w) => level.Enemies[i].rarity = w);
        }
    }

    public class BoundedRange
    {
        public float Min, Max;
    }

    public class DawnDungeonInfo
    {
        public string Key;
        public DungeonFlow DungeonFlow;
        public int ExtraScrapGeneration;
        public float MapTileSize;
        public BoundedRange DungeonClampRange;
    }

    public class DungeonRegistry
    {
        public IEnumerable<DawnDungeonInfo> Values
        {
            get
            {
                return RoundManager.Instance.dungeonFlowTypes.Select(t => new DawnDungeonInfo
                {
                    Key = "dawn:" + t.dungeonFlow.name.ToLowerInvariant(), DungeonFlow = t.dungeonFlow, MapTileSize = t.MapTileSize,
                    ExtraScrapGeneration = t.dungeonFlow.Length.Max - t.dungeonFlow.Length.Min,
                    DungeonClampRange = new BoundedRange { Min = t.dungeonFlow.Length.Min, Max = t.dungeonFlow.Length.Max }
                });
            }
        }
    }

    public static class LethalContent
    {
        public static DungeonRegistry Dungeons = new DungeonRegistry();
    }
}
