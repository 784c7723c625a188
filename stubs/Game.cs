// Stand-in for the game itself: its moons, items, enemies and interiors, the ship (orbit, routing, the
// lever, landing and takeoff), the terminal, the HUD's chat and the local player. Plain data and the few
// moves the plug-in waits for; the world a hosted game starts with is built in World.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using DunGen;
using UnityEngine;
using Object = UnityEngine.Object;

public enum LevelWeatherType { None = -1, DustClouds, Rainy, Stormy, Foggy, Flooded, Eclipsed }

public class RandomWeatherWithVariables { public LevelWeatherType weatherType; }

public class IntWithRarity { public int id; public int rarity; }

public class IndoorMapType { public DungeonFlow dungeonFlow; public float MapTileSize = 1f; }

public class Item : ScriptableObject
{
    public string itemName;
    public bool isScrap;
    public int minValue, maxValue, creditsWorth;
    public bool twoHanded;
    public float weight = 1f;
}

public class AllItemsList : ScriptableObject { public List<Item> itemsList = new List<Item>(); }

public class SpawnableItemWithRarity { public Item spawnableItem; public int rarity; }

public class EnemyType : ScriptableObject { public string enemyName; public float PowerLevel; public int MaxCount; }

public class SpawnableEnemyWithRarity { public EnemyType enemyType; public int rarity; }

public class SelectableLevel : ScriptableObject
{
    public string PlanetName, sceneName, riskLevel;
    public int levelID;
    public LevelWeatherType currentWeather = LevelWeatherType.None;
    public RandomWeatherWithVariables[] randomWeathers = new RandomWeatherWithVariables[0];
    /// <summary>
    /// Interior weights: id is the index into RoundManager.dungeonFlowTypes.
    /// </summary>
    public IntWithRarity[] dungeonFlowTypes = new IntWithRarity[0];
    public bool planetHasTime = true, spawnEnemiesAndScrap = true;
    public float DaySpeedMultiplier = 1f, factorySizeMultiplier = 1f;
    public int minScrap, maxScrap, minTotalScrapValue, maxTotalScrapValue;
    public int maxEnemyPowerCount, maxOutsideEnemyPowerCount, maxDaytimeEnemyPowerCount;
    public List<SpawnableItemWithRarity> spawnableScrap = new List<SpawnableItemWithRarity>();
    public List<SpawnableEnemyWithRarity> Enemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> OutsideEnemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> DaytimeEnemies = new List<SpawnableEnemyWithRarity>();
}

public class EndOfGameStats { public int daysSpent; }

public class GrabbableObject : MonoBehaviour
{
    public Item itemProperties;
    public int scrapValue;
    public bool isInFactory, isInShipRoom, isInElevator, scrapPersistedThroughRounds, deactivated;
}

public class InteractTrigger { public bool interactable = true; }

public class StartMatchLever : MonoBehaviour
{
    public InteractTrigger triggerScript = new InteractTrigger();

    /// <summary>
    /// The stand-in has no lever to animate.
    /// </summary>
    public void LeverAnimation() { }

    /// <summary>
    /// In orbit and not travelling the ship goes down; landed, it takes off.
    /// </summary>
    public void PullLever()
    {
        var sor = StartOfRound.Instance;
        if (sor.inShipPhase && !sor.travellingToNewLevel) sor.Move(StartOfRound.Moving.Landing);
        else if (sor.shipHasLanded && !sor.shipIsLeaving) sor.Move(StartOfRound.Moving.Leaving);
    }
}

public class StartOfRound : MonoBehaviour
{
    internal enum Moving { None, Travel, Landing, Leaving }

    public static StartOfRound Instance;
    public SelectableLevel[] levels;
    public SelectableLevel currentLevel;
    public int currentLevelID;
    public bool inShipPhase = true, shipHasLanded, shipIsLeaving, travellingToNewLevel, newGameIsLoading, firingPlayersCutsceneRunning;
    public EndOfGameStats gameStats = new EndOfGameStats();
    public AllItemsList allItemsList;
    private Moving _moving;
    private float _movedAt;
    private int _routeTo, _routeCredits;

    public StartOfRound() { Instance = this; }

    /// <summary>
    /// In orbit and not moving, the ship travels for a few seconds; then it is at the moon and the
    /// terminal holds the given credits.
    /// </summary>
    public void ChangeLevelServerRpc(int levelID, int newGroupCreditsAmount)
    {
        if (!inShipPhase || _moving != Moving.None) return;
        _routeTo = levelID;
        _routeCredits = newGroupCreditsAmount;
        Move(Moving.Travel);
    }

    /// <summary>
    /// Each move takes a few seconds, and the lever is not interactable while the ship moves.
    /// </summary>
    internal void Move(Moving move)
    {
        _moving = move;
        _movedAt = Time.time;
        travellingToNewLevel = move == Moving.Travel;
        if (move == Moving.Landing) inShipPhase = false;
        shipIsLeaving = move == Moving.Leaving;
        Object.FindObjectOfType<StartMatchLever>().triggerScript.interactable = false;
    }

    private void Update()
    {
        if (_moving == Moving.None || Time.time - _movedAt < (_moving == Moving.Travel ? 3f : 4f)) return;
        if (_moving == Moving.Travel)
        {
            currentLevelID = _routeTo;
            currentLevel = levels[_routeTo];
            Object.FindObjectOfType<Terminal>().groupCredits = _routeCredits;
        }
        else if (_moving == Moving.Landing)
        {
            shipHasLanded = true;
            RoundManager.Instance.LoadLevel(currentLevel);
        }
        else
        {
            shipHasLanded = false;
            inShipPhase = true;
            gameStats.daysSpent++;
            RoundManager.Instance.DespawnScrap();
        }
        _moving = Moving.None;
        travellingToNewLevel = shipIsLeaving = false;
        Object.FindObjectOfType<StartMatchLever>().triggerScript.interactable = true;
    }
}

public class RoundManager : MonoBehaviour
{
    public static RoundManager Instance;
    public IndoorMapType[] dungeonFlowTypes;
    public SelectableLevel currentLevel;
    public RuntimeDungeon dungeonGenerator = new RuntimeDungeon();
    public int currentDungeonType = -1, increasedScrapSpawnRateIndex = -1;
    public float scrapValueMultiplier = 0.4f, scrapAmountMultiplier = 1f, mapSizeMultiplier = 1f;

    public RoundManager() { Instance = this; }

    /// <summary>
    /// Picks the interior by the moon's interior weights, then spawns (minScrap to maxScrap - 1) *
    /// scrapAmountMultiplier items, each picked by rarity and worth (minValue to maxValue - 1) *
    /// scrapValueMultiplier, four in five inside the factory.
    /// </summary>
    internal void LoadLevel(SelectableLevel level)
    {
        currentLevel = level;
        currentDungeonType = level.dungeonFlowTypes.Length == 0 ? -1 : level.dungeonFlowTypes[Pick(level.dungeonFlowTypes.Select(d => d.rarity))].id;
        dungeonGenerator.Generator.DungeonFlow = currentDungeonType < 0 ? null : dungeonFlowTypes[currentDungeonType].dungeonFlow;
        if (!level.spawnEnemiesAndScrap) return;
        int count = (int)(StandIn.World.Rng.Next(level.minScrap, level.maxScrap) * scrapAmountMultiplier);
        for (int i = 0; i < count; i++)
        {
            Item item = level.spawnableScrap[Pick(level.spawnableScrap.Select(s => s.rarity))].spawnableItem;
            new GrabbableObject
            {
                name = item.name, itemProperties = item, isInFactory = StandIn.World.Rng.Next(5) > 0,
                scrapValue = (int)(StandIn.World.Rng.Next(item.minValue, item.maxValue) * scrapValueMultiplier)
            };
        }
    }

    /// <summary>
    /// The ship has left: scrap that is not in the ship stays behind and is gone.
    /// </summary>
    internal void DespawnScrap()
    {
        foreach (var g in Object.FindObjectsOfType<GrabbableObject>())
            if (!g.isInShipRoom) Object.Destroy(g);
    }

    private static int Pick(IEnumerable<int> weights)
    {
        var list = weights.ToList();
        int roll = StandIn.World.Rng.Next(list.Sum());
        for (int i = 0; i < list.Count - 1; i++)
            if ((roll -= list[i]) < 0) return i;
        return list.Count - 1;
    }
}

public class TimeOfDay : MonoBehaviour
{
    public static TimeOfDay Instance;
    public int profitQuota, quotaFulfilled, timesFulfilledQuota;

    public TimeOfDay() { Instance = this; }

    /// <summary>
    /// Refreshes the quota display, which the stand-in does not have.
    /// </summary>
    public void UpdateProfitQuotaCurrentTime() { }
}

public class Terminal : MonoBehaviour
{
    public int groupCredits;
    public TerminalNodesList terminalNodes;
}

public class TerminalNodesList : ScriptableObject { public TerminalKeyword[] allKeywords; }

public class TerminalKeyword : ScriptableObject
{
    public string word;
    public CompatibleNoun[] compatibleNouns;
}

public class CompatibleNoun { public TerminalNode result; }

public class TerminalNode : ScriptableObject
{
    public CompatibleNoun[] terminalOptions;
    /// <summary>
    /// -1 means the node neither reroutes nor shows a moon.
    /// </summary>
    public int buyRerouteToMoon = -1, displayPlanetInfo = -1;
    public int itemCost;
}

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance;

    public HUDManager() { Instance = this; }

    public void AddChatMessage(string chatMessage, string nameOfUserWhoTyped, int playerWhoSent, bool dontRepeat)
    {
        Console.WriteLine("[Chat] " + chatMessage);
    }
}

public class PlayerControllerB : MonoBehaviour { public bool isPlayerDead; }

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;

    public GameNetworkManager() { Instance = this; }
}
