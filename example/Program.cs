// The host's part: loads the plug-in as BepInEx does, sets up the moons and the map as the game
// would, starts the ship and lands. Arguments: [moon] [seed] [dungeon type] [challenge].
using System;
using System.Collections.Generic;
using System.Linq;
using MoonScrap_Rework;
using Unity.Netcode;
using UnityEngine;

// Runs one landing from the command line: the moon name picks one of the four levels built here,
// ship.Start runs, and only then are currentLevel set and SpawnScrapInLevel called, the order the
// tests' Land helper also follows. Exit code 1 means no level has that name.
string moon = args.Length > 0 ? args[0] : "41 Experimentation";
// A seed that is not a whole number makes int.Parse throw; the same seed repeats the same
// AnomalyRandom draws.
int seed = args.Length > 1 ? int.Parse(args[1]) : 1234;

// the mod loader
Plugin plugin = new GameObject().AddComponent<Plugin>();
Console.WriteLine($"config: {plugin.Config.ConfigFilePath}");

// the game's scrap and moons
ItemGroup small = new ItemGroup(), big = new ItemGroup();
// The prefab holds a GrabbableObject pointing back at its Item and a NetworkObject; with no groups
// given, as for Dzwon, spawnPositionTypes is empty.
SpawnableItemWithRarity Scrap(string name, int min, int max, int rarity, bool twoHanded, params ItemGroup[] groups)
{
    Item item = new Item { itemName = name, minValue = min, maxValue = max, twoHanded = twoHanded, spawnPositionTypes = groups.ToList(), verticalOffset = 0.1f, restingRotation = new Vector3(0f, 90f, 0f) };
    item.spawnPrefab = new GameObject();
    item.spawnPrefab.AddComponent<GrabbableObject>().itemProperties = item;
    item.spawnPrefab.AddComponent<NetworkObject>();
    return new SpawnableItemWithRarity { spawnableItem = item, rarity = rarity };
}
List<SpawnableItemWithRarity> scrap = new List<SpawnableItemWithRarity>
{
    Scrap("Kubek", 20, 41, 40, false, small),
    Scrap("Zegar", 40, 70, 25, false, small, big),
    Scrap("Silnik", 80, 120, 10, true, big),
    Scrap("Dzwon", 50, 90, 20, false),
};
SelectableLevel Level(string name, int min, int max, bool spawns = true) =>
    new SelectableLevel { PlanetName = name, minScrap = min, maxScrap = max, spawnEnemiesAndScrap = spawns, spawnableScrap = scrap };
SelectableLevel[] levels = { Level("41 Experimentation", 8, 12), Level("85 Rend", 18, 25), Level("Kraina \"Mgieł\" [mod]", 10, 15), Level("0 Baza", 0, 0, false) };

// Matching is exact and case-sensitive, so 85 Rend must be passed as one quoted argument.
SelectableLevel level = levels.FirstOrDefault(l => l.PlanetName == moon);
if (level == null)
{
    Console.WriteLine($"Unknown moon '{moon}'. Moons: {string.Join(", ", levels.Select(l => l.PlanetName))}");
    return 1;
}

// the map's scrap nodes
for (int i = 0; i < 12; i++)
{
    RandomScrapSpawn node = new GameObject().AddComponent<RandomScrapSpawn>();
    // Nodes 0, 3, 6 and 9 take the big group and the other eight the small one; node 5 alone
    // copies positions.
    node.spawnableItems = i % 3 == 0 ? big : small;
    node.itemSpawnRange = 2f;
    node.spawnedItemsCopyPosition = i == 5;
    node.transform.position = new Vector3(i * 10f, 0f, i % 4 * 5f);
}

// the ship starts, then lands
StartOfRound ship = new GameObject().AddComponent<StartOfRound>();
ship.levels = levels;
// Only an exact fourth argument challenge sets the flag.
ship.isChallengeFile = args.Length > 3 && args[3] == "challenge";
RoundManager rm = new GameObject().AddComponent<RoundManager>();
rm.AnomalyRandom = new System.Random(seed);
rm.scrapValueMultiplier = 0.4f;
rm.scrapAmountMultiplier = 1f;
rm.increasedScrapSpawnRateIndex = -1;
rm.currentDungeonType = args.Length > 2 ? int.Parse(args[2]) : 0;
ship.Start();
rm.currentLevel = level;
rm.SpawnScrapInLevel();
return 0;
