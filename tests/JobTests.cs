using System;
using System.IO;
using HarmonyLib;
using MoonScrap_Rework;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class JobTests
{
    // Loads the plug-in as the mod loader does, in a working directory of its own, and returns
    // what it logged.
    private static (Plugin Plugin, string Log) Load(string config = null)
    {
        string dir = Path.Combine(Path.GetTempPath(), "MoonScrap_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
        if (config != null)
        {
            File.WriteAllText(Path.Combine(dir, "BepInEx", "config", "Snow.MoonScrap_Rework.cfg"), config);
        }
        Directory.SetCurrentDirectory(dir);
        return Capture(() => new GameObject().AddComponent<Plugin>());
    }

    private static (T, string) Capture<T>(Func<T> run)
    {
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

    [Fact]
    public void LoadingWritesTheSettingAndPatchesBothMethods()
    {
        var (plugin, log) = Load();

        Assert.Contains("[General]", File.ReadAllText(plugin.Config.ConfigFilePath));
        Assert.Contains("Enabled = true", File.ReadAllText(plugin.Config.ConfigFilePath));
        Assert.Contains("MoonScrap_Rework 0.2.1 załadowany.", log);
        Assert.Single(Harmony.GetPatchInfo(typeof(RoundManager).GetMethod("SpawnScrapInLevel")).Prefixes);
        Assert.Single(Harmony.GetPatchInfo(typeof(StartOfRound).GetMethod("Start")).Postfixes);
    }
}
