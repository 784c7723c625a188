// Stand-in for the BrutalCompanyMinus add-on mod: its difficulty and scrap multipliers, with the members OddsDump
// reads by reflection. Its plug-in works them out every frame while hosting, by these rules:
// - daysDifficulty: 1 for each day spent; quotaDifficulty: 5 for each quota met; scrapInShipDifficulty: 1 for each
//   100 of scrap value in the ship; moonGradeDifficulty: by the current moon's risk level, D 0, C 5, B 10, A 15,
//   S 20 and 0 for any other; weatherDifficulty: 2 for each step the current moon's weather stands after None.
//   difficulty is their sum.
// - Net.Instance.currentWeatherMultipliers: one for each weather type, worth 1 + 0.05 and amounting to 1 + 0.1
//   for each step after None.
// - scrapValueMultiplier and scrapAmountMultiplier: the current weather's multipliers times (1 + difficulty / 100).
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BrutalCompanyMinus.Minus;
using Unity.Netcode;
using Object = UnityEngine.Object;

namespace BrutalCompanyMinus
{
    [BepInPlugin("standin.brutalcompanyminus", "BrutalCompanyMinus", "0.0.0")]
    public class BcmPlugin : BaseUnityPlugin
    {
        private void Update()
        {
            var sor = StartOfRound.Instance;
            if (sor == null || NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer) return;
            if (Net.Instance == null) Net.Instance = new Net();
            SelectableLevel level = sor.currentLevel;
            int steps = level.currentWeather - LevelWeatherType.None;
            Manager.daysDifficulty = sor.gameStats.daysSpent;
            Manager.quotaDifficulty = 5f * TimeOfDay.Instance.timesFulfilledQuota;
            Manager.scrapInShipDifficulty = Object.FindObjectsOfType<GrabbableObject>().Where(g => g.isInShipRoom).Sum(g => g.scrapValue) / 100f;
            Manager.moonGradeDifficulty = Math.Max(0, "DCBAS".IndexOf(level.riskLevel.Length == 1 ? level.riskLevel[0] : '?')) * 5f;
            Manager.weatherDifficulty = 2f * steps;
            Manager.difficulty = Manager.daysDifficulty + Manager.quotaDifficulty + Manager.scrapInShipDifficulty
                + Manager.moonGradeDifficulty + Manager.weatherDifficulty;
            var weather = Net.Instance.currentWeatherMultipliers.First(w => w.weatherType == level.currentWeather);
            Manager.scrapValueMultiplier = weather.scrapValueMultiplier * (1f + Manager.difficulty / 100f);
            Manager.scrapAmountMultiplier = weather.scrapAmountMultiplier * (1f + Manager.difficulty / 100f);
        }
    }

    public class Net
    {
        public static Net Instance { get; internal set; }

        public List<Weather> currentWeatherMultipliers = Enum.GetValues<LevelWeatherType>().Select(t => new Weather
        {
            weatherType = t, scrapValueMultiplier = 1f + 0.05f * (t - LevelWeatherType.None), scrapAmountMultiplier = 1f + 0.1f * (t - LevelWeatherType.None)
        }).ToList();
    }
}

namespace BrutalCompanyMinus.Minus
{
    public static class Manager
    {
        public static float difficulty, daysDifficulty, scrapInShipDifficulty, moonGradeDifficulty, weatherDifficulty, quotaDifficulty;
        public static float scrapValueMultiplier, scrapAmountMultiplier;
    }

    public class Weather
    {
        public LevelWeatherType weatherType;
        public float scrapValueMultiplier, scrapAmountMultiplier;
    }
}
