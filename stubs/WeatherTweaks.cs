// Stand-in for the WeatherTweaks add-on mod: the weighted list of a moon's next weather and its MaxMultiplier
// setting, with the members OddsDump reads by reflection. Its rules, from the moon's own state:
// - The keys are the moon's possible weathers (None, then each of its random weathers once), as WeatherRegistry
//   weathers.
// - None weighs 100 * (1 - difficulty / 2), any other weather 50 * (1 + difficulty); the moon's current weather,
//   which stands for the day before, weighs half of that, as weathers seldom repeat. Weights are rounded down.
// - MaxMultiplier is a setting of its own config file, config/WeatherTweaks.cfg, 1 unless the user changes it.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using WeatherRegistry;

namespace WeatherTweaks
{
    public static class Variables
    {
        public static WeightedList GetPlanetWeightedList(SelectableLevel level, float difficulty)
        {
            var list = new WeightedList();
            foreach (var type in level.randomWeathers.Select(r => r.weatherType).Prepend(LevelWeatherType.None).Distinct())
            {
                float weight = type == LevelWeatherType.None ? 100f * (1f - difficulty / 2f) : 50f * (1f + difficulty);
                list.Add(WeatherManager.GetWeather(type), (int)(type == level.currentWeather ? weight / 2f : weight));
            }
            return list;
        }
    }

    public class WeightedList
    {
        private readonly Dictionary<Weather, int> _weights = new Dictionary<Weather, int>();

        public List<Weather> Keys { get { return _weights.Keys.ToList(); } }
        public int Get(Weather key) { return _weights[key]; }
        internal void Add(Weather key, int weight) { _weights[key] = weight; }
    }

    public static class ConfigManager
    {
        public static ConfigEntry<float> MaxMultiplier { get; } = new ConfigFile(Path.Combine(Paths.ConfigPath, "WeatherTweaks.cfg"))
            .Bind("Weights", "MaxMultiplier", 1f, "Difficulty at which bad weathers weigh the most.");
    }
}
