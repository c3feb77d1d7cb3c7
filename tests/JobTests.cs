/*
 * Drives the plug-in end to end through the stub host: each test loads it in a fresh temporary
 * working directory, with an optional hand-written config, builds moons, scrap and nodes, starts a
 * ship and lands, then reads the captured console output and the config file. The plug-in's
 * effects are seen only as text: its own log lines, the config it writes and the sync lines the
 * stub round manager prints for each spawned item. Tests run one at a time because they share the
 * working directory, Console.Out, the Harmony patches and the engine stub's static object list,
 * which keeps every node made by earlier tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using MoonScrap_Rework;
using Unity.Netcode;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class JobTests
{
    // Loads the plug-in as the mod loader does, in a working directory of its own, and returns
    // what it logged.
    private static (Plugin Plugin, string Log) Load(string config = null)
    {
        // A GUID-named directory per load, so no config written by an earlier test is read again.
        string dir = Path.Combine(Path.GetTempPath(), "MoonScrap_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
        if (config != null)
        {
            // The name must match the file the plug-in's base class builds from its GUID, so the
            // stub ConfigFile constructor reads this text when the plug-in is created.
            File.WriteAllText(Path.Combine(dir, "BepInEx", "config", "Snow.MoonScrap_Rework.cfg"), config);
        }
        // Must come before AddComponent: the stub base constructor joins the current directory
        // into the config path when the plug-in object is made.
        Directory.SetCurrentDirectory(dir);
        // Harmony patches are process-wide, so those of the previous test's plug-in are removed
        // first; without this a patched method would carry one prefix or postfix per earlier load.
        new Harmony(MyPluginInfo.PLUGIN_GUID).UnpatchAll(MyPluginInfo.PLUGIN_GUID); // the loader loads a plug-in once
        return Capture(() => new GameObject().AddComponent<Plugin>());
    }

    private static (T, string) Capture<T>(Func<T> run)
    {
        // Console.Out is swapped for the call and put back in finally, even when run throws; run
        // finishes before the log is read, since tuple parts are evaluated left to right.
        TextWriter console = Console.Out;
        StringWriter log = new StringWriter();
        Console.SetOut(log);
        try
        {
            return (run(), log.ToString());
        }
        finally
        {
            Console.SetOut(console);
        }
    }

    private static SpawnableItemWithRarity Scrap(string name, int min, int max, int rarity, params ItemGroup[] groups)
    {
        Item item = new Item { itemName = name, minValue = min, maxValue = max, spawnPositionTypes = groups.ToList(), spawnPrefab = new GameObject() };
        item.spawnPrefab.AddComponent<GrabbableObject>().itemProperties = item;
        item.spawnPrefab.AddComponent<NetworkObject>();
        return new SpawnableItemWithRarity { spawnableItem = item, rarity = rarity };
    }

    private static SelectableLevel Moon(string name, int minScrap, int maxScrap, params SpawnableItemWithRarity[] scrap) =>
        new SelectableLevel { PlanetName = name, minScrap = minScrap, maxScrap = maxScrap, spawnableScrap = scrap.ToList() };

    /// <summary>
    /// itemSpawnRange stays 0 and only x is set; later assertions compare exact node coordinates.
    /// </summary>
    private static void Node(ItemGroup group, float x, bool copyPosition = false)
    {
        RandomScrapSpawn node = new GameObject().AddComponent<RandomScrapSpawn>();
        node.spawnableItems = group;
        node.spawnedItemsCopyPosition = copyPosition;
        node.transform.position = new Vector3(x, 0f, 0f);
    }

    // Starts the ship with these moons as the game does, lands on the first one and returns the log.
    private static string Land(int seed, SelectableLevel[] levels, Action<RoundManager> setup = null)
    {
        // Each call makes a new ship and round manager, and their Awake repoints
        // StartOfRound.Instance and RoundManager.Instance to these two.
        StartOfRound ship = new GameObject().AddComponent<StartOfRound>();
        ship.levels = levels;
        RoundManager rm = new GameObject().AddComponent<RoundManager>();
        rm.AnomalyRandom = new System.Random(seed);
        // setup runs before Start and outside the capture, so it can change what the landing
        // reads, and anything it prints is not returned.
        setup?.Invoke(rm);
        return Capture(() =>
        {
            ship.Start();
            rm.currentLevel = levels[0];
            rm.SpawnScrapInLevel();
            return 0;
        }).Item2;
    }

    // The items that reached the game's sync coroutine.
    private static (string Name, int Value, string At)[] Synced(string log) =>
        Regex.Matches(log, @"sync: (\S+) = (\d+) at (\(.*\))").Select(m => (m.Groups[1].Value, int.Parse(m.Groups[2].Value), m.Groups[3].Value)).ToArray();

    [Fact]
    public void LoadingWritesTheSettingAndPatchesBothMethods()
    {
        var (plugin, log) = Load();

        string config = File.ReadAllText(plugin.Config.ConfigFilePath);
        Assert.Contains("[General]", config);
        Assert.Contains("Enabled = true", config);
        Assert.Contains("MoonScrap_Rework 0.2.1 załadowany.", log);
        // Exactly one patch each, which holds only because Load unpatches earlier loads.
        Assert.Single(Harmony.GetPatchInfo(typeof(RoundManager).GetMethod("SpawnScrapInLevel")).Prefixes);
        Assert.Single(Harmony.GetPatchInfo(typeof(StartOfRound).GetMethod("Start")).Postfixes);
    }

    [Fact]
    public void SwitchedOffLeavesTheGamesSpawnAlone()
    {
        // A [General] section with Enabled = false, read by the stub ConfigFile, so Bind keeps the
        // saved false.
        var (plugin, log) = Load("[General]\nEnabled = false\n");
        string landing = Land(1, new[] { Moon("Wyspa", 8, 12, Scrap("Kubek", 20, 41, 10)) });

        Assert.Contains("MoonScrap_Rework wyłączony w ustawieniach.", log);
        Assert.False(Harmony.HasAnyPatches(MyPluginInfo.PLUGIN_GUID));
        Assert.DoesNotContain("[Pool]", File.ReadAllText(plugin.Config.ConfigFilePath));
        Assert.Contains("The game's own scrap spawn ran.", landing);
    }

    [Fact]
    public void ShipStartWritesThePoolsOfGameAndModdedMoons()
    {
        var (plugin, _) = Load();
        StartOfRound ship = new GameObject().AddComponent<StartOfRound>();
        ship.levels = new[] { Moon("41 Experimentation", 8, 12, Scrap("Kubek", 20, 41, 10)), Moon("Bagno", 2, 4, Scrap("Kubek", 20, 41, 10)) };
        // Made before Start with a value multiplier of 0.5; the next test leaves it at its default
        // of 1.
        new GameObject().AddComponent<RoundManager>().scrapValueMultiplier = 0.5f;
        string log = Capture(() => { ship.Start(); return 0; }).Item2;

        string config = File.ReadAllText(plugin.Config.ConfigFilePath);
        Assert.Contains("41 Experimentation - min = 252", config);
        Assert.Contains("41 Experimentation - max = 347", config);
        // The expected 30–45 equal 2 and 3 items times 15 credits, half of the Kubek mean of 30
        // that the next test's comment uses.
        Assert.Contains("Księżyc spoza gry: Bagno — pula 30–45 kr (2–3 szt. ze średnią z jego złomu).", log);
    }

    [Fact]
    public void ModdedMoonDefaultsFollowTheirScrapAndOnlyScrapMoonsGetPools()
    {
        var (plugin, _) = Load();
        StartOfRound ship = new GameObject().AddComponent<StartOfRound>();
        ship.levels = new[]
        {
            // rarity 30 at mean 30 and rarity 10 at mean 70 average 40; the null item and rarity -10 are left out
            Moon(" Góra=\n\t\\\"'[Sztuk] ", 8, 12, Scrap("Kubek", 20, 41, 30), Scrap("Zegar", 60, 81, 10), new SpawnableItemWithRarity { rarity = 50 }, Scrap("Złoto", 900, 1000, -10)),
            Moon("Równina", 5, 5, Scrap("Kubek", 20, 41, 30)),
            Moon("Pustka", 5, 8, Scrap("Złoto", 900, 1000, -10)),
            null,
            new SelectableLevel { PlanetName = "Spokój", spawnEnemiesAndScrap = false, spawnableScrap = { Scrap("Kubek", 20, 41, 30) } },
            Moon("Nic", 5, 8),
        };
        new GameObject().AddComponent<RoundManager>();
        Capture(() => { ship.Start(); return 0; });

        string config = File.ReadAllText(plugin.Config.ConfigFilePath);
        // After trimming, the seven characters =, newline, tab, backslash, double quote, single
        // quote and [ between Góra and Sztuk each become an underscore, as does the closing ]; the
        // values fit 8 × 40 and 11 × 40.
        Assert.Contains("Góra_______Sztuk_ - min = 320", config);
        Assert.Contains("Góra_______Sztuk_ - max = 440", config);
        // With min and max both 5 and the Kubek mean of 30, the expected max is 150 = 5 × 30.
        Assert.Contains("Równina - max = 150", config);
        Assert.Contains("Pustka - min = 0", config);
        Assert.Contains("Pustka - max = 0", config);
        // The null level, the one with spawnEnemiesAndScrap false and the one with no scrap get no
        // entry.
        Assert.DoesNotContain("Spokój", config);
        Assert.DoesNotContain("Nic", config);
    }

    [Fact]
    public void LandingSpawnsScrapUntilThePoolIsFilled()
    {
        Load();
        ItemGroup small = new ItemGroup();
        Node(small, 10f);
        Node(small, 20f);
        // Only Kubek is in the group of the two nodes; Zegar has no group.
        string log = Land(1, new[] { Moon("220 Assurance", 8, 12, Scrap("Kubek", 20, 41, 40, small), Scrap("Zegar", 40, 70, 25)) });

        // The range of the game moon 220 Assurance is fixed in the expected text; the drawn pool,
        // item count and credit sum are read out of the summary line.
        Match summary = Regex.Match(log, @"220 Assurance: pula (\d+) kr \(zakres 509–587\), złom: (\d+) szt\. za (\d+) kr\.");
        Assert.True(summary.Success, log);
        int target = int.Parse(summary.Groups[1].Value), sum = int.Parse(summary.Groups[3].Value);
        var synced = Synced(log);
        Assert.InRange(target, 509, 587);
        Assert.Equal(int.Parse(summary.Groups[2].Value), synced.Length);
        Assert.Equal(sum, synced.Sum(s => s.Value));
        // The spawn is expected to end with the first item that brings the sum to the pool: the
        // sum reaches it, and without the last item it would fall short.
        Assert.True(sum >= target && sum - synced.Last().Value < target);
        Assert.Contains($"sync: {synced.Length} items, total {sum}", log);
        Assert.DoesNotContain("The game's own scrap spawn ran.", log);
    }

    [Fact]
    public void HandEditedPoolsAreKeptAndSorted()
    {
        // Hand-edited values: min above max for 85 Rend, and both negative for Kamień.
        var (plugin, _) = Load("[Pool]\n85 Rend - min = 300\n85 Rend - max = 100\nKamień - min = -5\nKamień - max = -9\n");
        string rend = Land(1, new[] { Moon("85 Rend", 18, 25, Scrap("Kubek", 20, 41, 10)) });
        string stone = Land(1, new[] { Moon("Kamień", 8, 12, Scrap("Kubek", 20, 41, 10)) });

        Assert.Contains("85 Rend - min = 300", File.ReadAllText(plugin.Config.ConfigFilePath));
        // Min 300 with max 100 is expected to give the range 300–300, and the negative pair 0–0
        // with no scrap.
        Assert.Contains("85 Rend: pula 300 kr (zakres 300–300)", rend);
        Assert.Contains("Kamień: pula 0 kr (zakres 0–0), złom: 0 szt. za 0 kr.", stone);
    }

    [Fact]
    public void FailingPoolSpawnFallsBackToTheGames()
    {
        Load("[Pool]\nPadlina - max = 2147483647\n");
        // A max of int.MaxValue is expected to make the pool spawn fail, so the error is logged
        // and the game's own spawn runs instead.
        string log = Land(1, new[] { Moon("Padlina", 8, 12, Scrap("Kubek", 20, 41, 10)) });

        Assert.Contains("[Error  : MoonScrap_Rework] Spawn według puli nie zadziałał, używam spawnu gry: ", log);
        Assert.Contains("The game's own scrap spawn ran.", log);
    }

    [Fact]
    public void DungeonType4AndChallengeFileAddCredits()
    {
        Load();
        SelectableLevel[] levels = { Moon("Loch", 8, 12, Scrap("Kubek", 20, 41, 10)) };
        string dungeon = Land(1, levels, rm => rm.currentDungeonType = 4);
        // Land has already made the new ship when setup runs, so StartOfRound.Instance is that
        // ship here.
        string challenge = Land(1, levels, rm => StartOfRound.Instance.isChallengeFile = true);

        // Dungeon type 4 is expected to add 6 items for 180 credits, 30 each.
        Assert.Contains(", +180 za 6 szt. dodatku gry)", dungeon);
        Match extra = Regex.Match(challenge, @", \+(\d+) za (\d+) szt\. dodatku gry\)");
        // The challenge file is expected to add a drawn count of 10 to 29 items, still at 30
        // credits each.
        Assert.InRange(int.Parse(extra.Groups[2].Value), 10, 29);
        Assert.Equal(30 * int.Parse(extra.Groups[2].Value), int.Parse(extra.Groups[1].Value));
    }

    [Fact]
    public void IncreasedSpawnRateIndexGetsWeight100()
    {
        Load();
        ItemGroup group = new ItemGroup();
        Node(group, 10f);
        Node(group, 20f);
        // Index 1 is Dzban, whose own rarity is 0 against Kubek's 1, yet it should outnumber
        // Kubek.
        var synced = Synced(Land(1, new[] { Moon("Waga", 8, 12, Scrap("Kubek", 20, 41, 1, group), Scrap("Dzban", 20, 41, 0, group)) }, rm => rm.increasedScrapSpawnRateIndex = 1));

        Assert.True(synced.Count(s => s.Name == "Dzban") > synced.Count(s => s.Name == "Kubek"));
    }

    [Fact]
    public void ScrapGoesToItsGroupsNodesWithoutReusingThem()
    {
        Load();
        ItemGroup pair = new ItemGroup(), copied = new ItemGroup();
        // Nodes lie 1000 apart; the node at 4000 has a group no item uses, and the copy-position
        // node at 1000 shares a group with the one at 5000.
        Node(pair, 2000f);
        Node(pair, 3000f);
        Node(new ItemGroup(), 4000f);
        Node(copied, 1000f, copyPosition: true);
        Node(copied, 5000f);
        var paired = Synced(Land(1, new[] { Moon("Para", 8, 12, Scrap("Moneta", 20, 41, 10, pair)) }));
        var copiedOnce = Synced(Land(1, new[] { Moon("Kopia", 8, 12, Scrap("Moneta", 20, 41, 10, copied)) }));

        Assert.All(paired, s => Assert.Contains(s.At, new[] { "(2000.0, 0.0, 0.0)", "(3000.0, 0.0, 0.0)" }));
        // Both nodes are taken before either is used again.
        Assert.All(paired.Chunk(2).Where(p => p.Length == 2), p => Assert.NotEqual(p[0].At, p[1].At));
        Assert.Single(copiedOnce, s => s.At == "(1000.0, 0.0, 0.0)");
    }

    [Fact]
    public void SpawnStopsAtTheItemLimitAndTheAttemptCap()
    {
        Load("[Pool]\nPył - min = 10\nPył - max = 10\n");
        // A node with no group, which also stays in the stub's object list for the tests after
        // this one.
        Node(null, 10f);
        // Proch is worth 0 to 1 and the expected total is 0, so the pool of 10 is never reached
        // and the 30-item limit ends the spawn.
        string limit = Land(1, new[] { Moon("Pył", 1, 2, Scrap("Proch", 0, 1, 10)) });
        // Kubek's only group has no node, so no spawn place is found.
        string cap = Land(1, new[] { Moon("Głaz", 8, 12, Scrap("Kubek", 20, 41, 10, new ItemGroup())) });

        Assert.Contains("złom: 30 szt. za 0 kr (limit 30 szt.).", limit);
        Assert.Contains("złom: 0 szt. za 0 kr (zabrakło miejsc spawnu).", cap);
    }

    [Fact]
    public void OneItemRoundSpawnsOneTypeAtClampedValues()
    {
        Load();
        Node(null, 10f);
        // Seed 28 is one the test expects to draw a one-item round; another seed gives other
        // draws.
        string log = Land(28, new[] { Moon("Jedynka", 8, 12, Scrap("Kubek", 20, 41, 40), Scrap("Silnik", 200, 300, 40)) });

        var synced = Synced(log);
        Assert.Matches(@", runda jednego przedmiotu \((Kubek|Silnik)\)", log);
        Assert.Single(synced.Select(s => s.Name).Distinct());
        Assert.All(synced, s => Assert.Contains(s.Value, new[] { 50, 170 }));
    }
}
