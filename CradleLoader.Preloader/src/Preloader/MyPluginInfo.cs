/*
 * Preloader GUID, display name and version, used by ModPreloader's patcher attribute.
 */
namespace CradleLoader.Preloader
{
    public static class MyPluginInfo
    {
        public const string PLUGIN_GUID = "CradleLoader.Preloader";
        public const string PLUGIN_NAME = "CradleLoader Preloader";
        public const string PLUGIN_VERSION = "1.1.0";
    }
}
