// Stand-in for the game's start and its hosted world: what the game has from launch (the network manager
// of the game, the HUD) and the world a hosted game starts with, in orbit on day 0. The moons, items,
// enemies and interiors are made up for the stand-in.
using System.Collections.Generic;
using System.Linq;
using DunGen;
using Unity.Netcode;
using static LevelWeatherType;

namespace StandIn
{
    public static class World
    {
        internal static readonly System.Random Rng = new System.Random();

        /// <summary>
        /// What the game has before any game is hosted; its chat shows on the console.
        /// </summary>
        public static void Launch()
        {
            new GameNetworkManager();
            new HUDManager();
        }

        /// <summary>
        /// Hosts a game: this machine is the server, the ship sits in orbit over the first moon, each moon
        /// has its first random weather (or none without one), and some scrap already lies in the ship.
        /// </summary>
        public static void Host()
        {
            new NetworkManager { IsServer = true };
            new RoundManager
            {
                dungeonFlowTypes = new[] { Interior("WarehouseFlow", 8, 14, 1f), Interior("TunnelsFlow", 6, 10, 1.5f), Interior("VaultFlow", 10, 18, 2f) }
            };

            Item cup = Scrap("Tin Cup", 30, 75), floppy = Scrap("C:\\ Floppy", 70, 150), lamp = Scrap("Old Lamp", 100, 220),
                vinyl = Scrap("12\" Vinyl", 120, 260), block = Scrap("Engine Block", 200, 400, true), gold = Scrap("Gold Bar", 375, 525, true);
            var flashlight = new Item { name = "Flashlight", itemName = "Flashlight", creditsWorth = 15 };
            EnemyType crawler = Enemy("Crawler", 1f, 4), sporeBug = Enemy("Spore Bug", 1f, 3), stalker = Enemy("Stalker", 2f, 1),
                hound = Enemy("Hound", 3f, 2), moth = Enemy("Moth", 0f, 6);

            var levels = new[]
            {
                new SelectableLevel
                {
                    PlanetName = "5 Tarn", levelID = 0, sceneName = "Level1Tarn", riskLevel = "D", minScrap = 8, maxScrap = 12,
                    minTotalScrapValue = 300, maxTotalScrapValue = 600, maxEnemyPowerCount = 4, maxOutsideEnemyPowerCount = 3, maxDaytimeEnemyPowerCount = 6,
                    randomWeathers = Weathers(DustClouds, Foggy), dungeonFlowTypes = Rarities(0, 300, 1, 40),
                    spawnableScrap = Pool((cup, 60), (floppy, 40), (lamp, 20)), Enemies = Foes((crawler, 60), (sporeBug, 40)),
                    OutsideEnemies = Foes((hound, 10)), DaytimeEnemies = Foes((moth, 50))
                },
                new SelectableLevel
                {
                    PlanetName = "19 Cinder", levelID = 1, sceneName = "Level2Cinder", riskLevel = "B", minScrap = 10, maxScrap = 15,
                    DaySpeedMultiplier = 1.2f, factorySizeMultiplier = 1.3f, minTotalScrapValue = 400, maxTotalScrapValue = 800,
                    maxEnemyPowerCount = 7, maxOutsideEnemyPowerCount = 6, maxDaytimeEnemyPowerCount = 4,
                    randomWeathers = Weathers(DustClouds, Stormy, Eclipsed), dungeonFlowTypes = Rarities(1, 200, 2, 90),
                    spawnableScrap = Pool((floppy, 50), (vinyl, 30), (block, 15)), Enemies = Foes((stalker, 40), (crawler, 30), (sporeBug, 10)),
                    OutsideEnemies = Foes((hound, 50))
                },
                new SelectableLevel
                {
                    PlanetName = "56 \"Vale\"", levelID = 2, sceneName = "Level3Vale", riskLevel = "S", minScrap = 14, maxScrap = 20,
                    factorySizeMultiplier = 1.8f, minTotalScrapValue = 700, maxTotalScrapValue = 1200, maxEnemyPowerCount = 12,
                    maxOutsideEnemyPowerCount = 8, maxDaytimeEnemyPowerCount = 2,
                    randomWeathers = Weathers(Flooded, Rainy, Stormy), dungeonFlowTypes = Rarities(0, 50, 1, 50, 2, 300),
                    spawnableScrap = Pool((lamp, 40), (vinyl, 40), (block, 30), (cup, 10)), Enemies = Foes((stalker, 70), (sporeBug, 20)),
                    OutsideEnemies = Foes((hound, 80)), DaytimeEnemies = Foes((moth, 20))
                },
                new SelectableLevel
                {
                    PlanetName = "71 Depot", levelID = 3, sceneName = "CompanyBuilding", riskLevel = "Safe", planetHasTime = false, spawnEnemiesAndScrap = false
                },
                new SelectableLevel
                {
                    PlanetName = "44 Liquidation", levelID = 4, sceneName = "Level4Liquidation", riskLevel = "A", minScrap = 12, maxScrap = 16,
                    maxEnemyPowerCount = 9, maxOutsideEnemyPowerCount = 5, randomWeathers = Weathers(Foggy), dungeonFlowTypes = Rarities(0, 100, 2, 100),
                    spawnableScrap = Pool((gold, 5), (block, 50), (floppy, 50)), Enemies = Foes((crawler, 50), (stalker, 50))
                }
            };
            foreach (var level in levels)
                level.currentWeather = level.randomWeathers.Select(r => r.weatherType).DefaultIfEmpty(None).First();

            new StartOfRound
            {
                levels = levels, currentLevel = levels[0], currentLevelID = 0,
                allItemsList = new AllItemsList { itemsList = new List<Item> { flashlight, cup, floppy, lamp, vinyl, block, gold } }
            };
            RoundManager.Instance.currentLevel = levels[0];
            new TimeOfDay { profitQuota = 130 };
            // Liquidation has no route.
            var route = new TerminalKeyword
            {
                word = "route", compatibleNouns = new[] { Route(0, 0), Route(1, 0), Route(2, 550), Route(3, 0) }
            };
            new Terminal { groupCredits = 60, terminalNodes = new TerminalNodesList { allKeywords = new[] { route } } };
            new StartMatchLever();
            GameNetworkManager.Instance.localPlayerController = new PlayerControllerB();
            foreach (var item in new[] { gold, gold, lamp })
                new GrabbableObject { name = item.name, itemProperties = item, scrapValue = item.minValue * 2 / 5, isInShipRoom = true };
        }

        private static IndoorMapType Interior(string flow, int minLength, int maxLength, float tileSize)
        {
            return new IndoorMapType
            {
                dungeonFlow = new DungeonFlow { name = flow, Length = new IntRange { Min = minLength, Max = maxLength } }, MapTileSize = tileSize
            };
        }

        private static Item Scrap(string name, int minValue, int maxValue, bool twoHanded = false)
        {
            return new Item
            {
                name = name.Replace(" ", ""), itemName = name, isScrap = true, minValue = minValue, maxValue = maxValue,
                twoHanded = twoHanded, weight = twoHanded ? 1.4f : 1.05f
            };
        }

        private static EnemyType Enemy(string name, float power, int maxCount)
        {
            return new EnemyType { name = name.Replace(" ", ""), enemyName = name, PowerLevel = power, MaxCount = maxCount };
        }

        private static RandomWeatherWithVariables[] Weathers(params LevelWeatherType[] types)
        {
            return types.Select(t => new RandomWeatherWithVariables { weatherType = t }).ToArray();
        }

        /// <summary>
        /// Pairs of interior index and rarity.
        /// </summary>
        private static IntWithRarity[] Rarities(params int[] pairs)
        {
            return Enumerable.Range(0, pairs.Length / 2).Select(i => new IntWithRarity { id = pairs[2 * i], rarity = pairs[2 * i + 1] }).ToArray();
        }

        private static List<SpawnableItemWithRarity> Pool(params (Item item, int rarity)[] items)
        {
            return items.Select(p => new SpawnableItemWithRarity { spawnableItem = p.item, rarity = p.rarity }).ToList();
        }

        private static List<SpawnableEnemyWithRarity> Foes(params (EnemyType enemy, int rarity)[] enemies)
        {
            return enemies.Select(p => new SpawnableEnemyWithRarity { enemyType = p.enemy, rarity = p.rarity }).ToList();
        }

        /// <summary>
        /// A route noun for the moon: its node shows the moon and the price, and its confirm option reroutes.
        /// </summary>
        private static CompatibleNoun Route(int levelID, int price)
        {
            var confirm = new TerminalNode { buyRerouteToMoon = levelID, itemCost = price };
            return new CompatibleNoun
            {
                result = new TerminalNode { displayPlanetInfo = levelID, itemCost = price, terminalOptions = new[] { new CompatibleNoun { result = confirm } } }
            };
        }
    }
}
