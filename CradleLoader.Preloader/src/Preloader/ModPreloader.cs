/*
 * Runs as a BepInEx patcher and hands mod-package preparation to ModInstaller. It passes the game
 * version this loader build targets and the version read from the game's data files. Either
 * version can be null when it cannot be found.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Preloader.Core.Patching;
using CradleLoader.Loader.Packages;

namespace CradleLoader.Preloader
{
    // The BepInEx preloader entry point. The mod packages are prepared in
    // Initialize().
    [PatcherPluginInfo(MyPluginInfo.PLUGIN_GUID, MyPluginInfo.PLUGIN_NAME, MyPluginInfo.PLUGIN_VERSION)]
    public sealed class ModPreloader : BasePatcher
    {
        /// <summary>
        /// Key of the assembly metadata attribute that records the targeted game version.
        /// </summary>
        private const string MetadataKey = "AicGameVersion";

        internal static ManualLogSource Logger { get; private set; }

        public override void Initialize()
        {
            // Set first, because ModScanner and RunningGameVersion log through Logger during the
            // run below.
            Logger = Log;
            // Any failure is logged instead of being thrown out of Initialize.
            try
            {
                ModInstaller.Run(BuiltFor(), RunningGameVersion());
            }
            catch (Exception ex)
            {
                Log.LogError($"Mod packages could not be prepared: {ex}");
            }
        }

        // The game version the loader build was made for; null when not stamped.
        private static string BuiltFor()
        {
            // The first metadata attribute with this key decides, and an empty value counts the
            // same as no attribute.
            foreach (var attribute in typeof(ModPreloader).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>())
            {
                if (attribute.Key == MetadataKey)
                {
                    return string.IsNullOrEmpty(attribute.Value) ? null : attribute.Value;
                }
            }
            return null;
        }

        // The game's version ("0.31a"), read straight from the data files.
        private static string RunningGameVersion()
        {
            try
            {
                var globalGamemanagers = Path.Combine(Paths.GameDataPath, "globalgamemanagers");
                if (!File.Exists(globalGamemanagers))
                {
                    return null;
                }
                var bytes = File.ReadAllBytes(globalGamemanagers);
                // Each byte becomes one char with the same value, so ASCII text inside the binary
                // file can be matched by the regex below.
                var chars = new char[bytes.Length];
                for (var index = 0; index < bytes.Length; index++)
                {
                    chars[index] = (char)bytes[index];
                }
                // The first substring made of "0.", two digits, an optional lowercase letter and
                // optional further digits is taken as the version; no match gives null.
                var match = Regex.Match(new string(chars), @"0\.\d{2}[a-z]?\d*");
                return match.Success ? match.Value : null;
            }
            catch (Exception ex)
            {
                // A read error only produces a warning and a null version.
                Logger.LogWarning($"Could not read the game version: {ex.Message}");
                return null;
            }
        }
    }
}
