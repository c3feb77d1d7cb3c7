/*
 * Plugin ID, name and version constants for the plugin attribute and Harmony.
 */
namespace MoonScrap_Rework
{
    public static class MyPluginInfo
    {
        public const string PLUGIN_GUID = "Snow.MoonScrap_Rework";
        public const string PLUGIN_NAME = "MoonScrap_Rework";
        public const string PLUGIN_VERSION = "0.2.1";
    }
}
