/*
 * Connects the registered maps to the running world. OnWorldReady, run when a world has finished
 * loading, installs every [CLCmap] map: it adds a map object under the map's key where the world
 * has none and keeps a lowest-priority rule for the key, which MapReplaceRegistry.WinnerOf falls
 * back to, so the map's body (with its doors and mod images) and its script are served like a
 * replacement's and any real replacement still wins. A map whose document does not validate is
 * reported to its mod and left out. EnsureMainThread guards the registry changes mods make.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using CradleLoader.Errors;
using CradleLoader.Loader;
using CradleLoader.Map.Authoring;
using m2d;
using nel;

namespace CradleLoader.Map.Internal
{
    internal static class MapRuntime
    {
        private const string Tag = "[CradleLoader.Map]";

        /// <summary>0 until MapModule.Initialize records the thread Plugin.Start runs on.</summary>
        private static int mainThread;

        /// <summary>The install rule of each [CLCmap] map in the current world.</summary>
        private static readonly Dictionary<string, MapReplacement> installed =
            new Dictionary<string, MapReplacement>(StringComparer.Ordinal);

        private static M2DBase world;

        internal static void CaptureMainThread()
        {
            mainThread = Thread.CurrentThread.ManagedThreadId;
        }

        /// <summary>Throws when called off the game's main thread.</summary>
        internal static void EnsureMainThread()
        {
            if (mainThread != 0 && Thread.CurrentThread.ManagedThreadId != mainThread)
                throw new InvalidOperationException(Tag + " Maps can only be changed from the game's main thread.");
        }

        /// <summary>The install rule of a [CLCmap] map, or null.</summary>
        internal static MapReplacement InstalledRuleOf(string key)
        {
            MapReplacement rule;
            return key != null && installed.TryGetValue(key, out rule) ? rule : null;
        }

        /// <summary>Whether the [CLCmap] map is in the current world.</summary>
        internal static bool IsInstalled(string key)
        {
            return InstalledRuleOf(key) != null && world != null && world.getMapObject().Get(key) != null;
        }

        internal static void OnWorldReady(NelM2DBase ready)
        {
            installed.Clear();
            world = ready;
            foreach (MapRegistry.Registered entry in MapRegistry.Maps)
            {
                string owner = ModulesAPI.ModNameOf(entry.Owner) ?? entry.Owner.GetName().Name;
                try
                {
                    // A copy, so the doors and images written at compile time leave the
                    // registered document as it was.
                    CmapDocument stored = CmapDocument.Parse(entry.Xml, entry.Key + ".cmap");
                    stored.Validate();
                    // A new map has no script of the game's to fall back to.
                    if (stored.Script == null) stored.Script = "";
                    installed[entry.Key] = new MapReplacement(entry.Key, owner, entry.Owner, int.MinValue, stored);
                    if (ready.getMapObject().Get(entry.Key) == null)
                        ready.getMapObject()[entry.Key] = new Map2d(ready, entry.Key);
                }
                catch (Exception e)
                {
                    ErrorLog.ReportContent(owner, Tag + " Map '" + entry.Key + "' is not installed: " + e.Message);
                }
            }
            if (installed.Count > 0)
                Plugin.Logger.LogInfo(Tag + " Installed " + installed.Count + " .cmap map(s) into the world.");
        }

        /// <summary>Drops the install rules with the world they were made for.</summary>
        internal static void OnWorldDestructing(M2DBase owner)
        {
            // A newer world that is already ready keeps its own rules.
            if (!ReferenceEquals(world, owner)) return;
            installed.Clear();
            world = null;
        }
    }
}
