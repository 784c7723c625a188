// Stand-in for the WeatherRegistry add-on mod: one weather for each of the game's weather types, with the
// members OddsDump reads by reflection. Its rules, from the game's weather types alone:
// - Name: the type's name as a player reads it, a space before each inner capital (DustClouds: "Dust Clouds").
// - ScrapValueMultiplier: 1 + 0.1 for each step the type stands after None (None 1, Eclipsed 1.7);
//   ScrapAmountMultiplier: 1 - 0.05 for each step (None 1, Eclipsed 0.65).
// - Type: Clear for None, else Vanilla, since every weather is the game's own.
// - Settings.ScrapMultipliers: true while any weather's multipliers differ from 1.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace WeatherRegistry
{
    public enum WeatherType { Clear, Vanilla }

    public class Weather
    {
        internal Weather(LevelWeatherType type) { VanillaWeatherType = type; }

        public LevelWeatherType VanillaWeatherType { get; }
        public string Name { get { return Regex.Replace(VanillaWeatherType.ToString(), "(?<=[a-z])(?=[A-Z])", " "); } }
        public float ScrapValueMultiplier { get { return 1f + 0.1f * Steps; } }
        public float ScrapAmountMultiplier { get { return 1f - 0.05f * Steps; } }
        public WeatherType Type { get { return Steps == 0 ? WeatherType.Clear : WeatherType.Vanilla; } }
        private int Steps { get { return (int)VanillaWeatherType - (int)LevelWeatherType.None; } }
    }

    public static class WeatherManager
    {
        public static List<Weather> Weathers { get; } = Enum.GetValues<LevelWeatherType>().Select(t => new Weather(t)).ToList();

        public static Weather GetWeather(LevelWeatherType type) { return Weathers.First(w => w.VanillaWeatherType == type); }
        public static Weather GetCurrentWeather(SelectableLevel level) { return GetWeather(level.currentWeather); }
    }

    public static class Settings
    {
        public static bool ScrapMultipliers
        {
            get { return WeatherManager.Weathers.Any(w => w.ScrapValueMultiplier != 1f || w.ScrapAmountMultiplier != 1f); }
        }
    }
}
