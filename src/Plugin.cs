/*
 * Entry point: Awake stores the logger and config file in static properties for the other classes
 * and reads the Enabled setting once. Only when that setting is true does it apply the Harmony
 * patches, so a disabled plugin leaves the game's scrap spawning untouched.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace MoonScrap_Rework
{
    [BepInPlugin(MyPluginInfo.PLUGIN_GUID, MyPluginInfo.PLUGIN_NAME, MyPluginInfo.PLUGIN_VERSION)]
    public class Plugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log { get; private set; }
        internal static ConfigEntry<bool> Wlaczony { get; private set; }
        internal static ConfigFile Konfig { get; private set; }
        private readonly Harmony _harmony = new Harmony(MyPluginInfo.PLUGIN_GUID);

        private void Awake()
        {
            Log = Logger;
            Konfig = Config;
            Wlaczony = Config.Bind("General", "Enabled", true,
                "true = scrap spawns until the value pool is filled, false = vanilla scrap spawning (restart the game after changing).");

            if (!Wlaczony.Value)
            {
                Log.LogInfo("MoonScrap_Rework wyłączony w ustawieniach.");
                return;
            }

            // Registers every HarmonyPatch class in this assembly, including the spawn replacement
            // and the ship-start postfix.
            _harmony.PatchAll(typeof(Plugin).Assembly);
            Log.LogInfo($"{MyPluginInfo.PLUGIN_NAME} {MyPluginInfo.PLUGIN_VERSION} załadowany.");
        }
    }
}
