/*
 * Stand-in for BepInEx.Paths: the folders of the game and of BepInEx. The host sets the game
 * folder with SetGameRoot before anything else runs.
 */
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        /// <summary>The name of the game's executable; its data folder is &lt;name&gt;_Data.</summary>
        public const string ProcessName = "Game";

        /// <summary>
        /// Fixed in this stub; BepInEx reads it from its own assembly.
        /// </summary>
        public static SemanticVersioning.Version BepInExVersion { get; } = new SemanticVersioning.Version("6.0.0");
        public static string GameRootPath { get; private set; }
        public static string ExecutablePath { get; private set; }
        public static string GameDataPath { get; private set; }
        public static string ManagedPath { get; private set; }
        public static string BepInExRootPath { get; private set; }
        public static string BepInExAssemblyDirectory { get; private set; }
        public static string PluginPath { get; private set; }
        public static string PatcherPluginPath { get; private set; }
        public static string ConfigPath { get; private set; }
        public static string CachePath { get; private set; }

        public static void SetGameRoot(string gameRoot)
        {
            GameRootPath = Path.GetFullPath(gameRoot);
            // Uses the fixed process name; BepInEx takes it from the running executable.
            ExecutablePath = Path.Combine(GameRootPath, ProcessName + ".exe");
            GameDataPath = Path.Combine(GameRootPath, ProcessName + "_Data");
            ManagedPath = Path.Combine(GameDataPath, "Managed");
            BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
            BepInExAssemblyDirectory = Path.Combine(BepInExRootPath, "core");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
            PatcherPluginPath = Path.Combine(BepInExRootPath, "patchers");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            CachePath = Path.Combine(BepInExRootPath, "cache");
        }
    }
}
