/*
 * Starts the Map area from Plugin.Start and does its per-frame work. Initialize records the main
 * thread, registers the map event command and scan, the map element scan and the debug overlay.
 * Update notices when the world the maps were served to is gone or replaced and tears down what
 * was kept for it: the replacement caches and receipts, the mod map images and the install rules.
 * LateUpdate refreshes the debug page's snapshot while it is on screen.
 */
using CradleLoader.Map.Debugging;
using CradleLoader.Map.Elements;
using CradleLoader.Map.Internal;
using CradleLoader.Map.Scripts;
using m2d;

namespace CradleLoader.Map;

/// <summary>
/// Starts the map area once and drives it every frame.
/// </summary>
internal static class MapModule
{
    private static bool initialized;

    /// <summary>The world seen last frame; a destroyed or replaced one is torn down.</summary>
    private static M2DBase world;

    internal static void Initialize()
    {
        if (initialized)
            return;
        initialized = true;
        MapRuntime.CaptureMainThread();
        MapScriptRegistry.Initialize();
        MapElementRegistry.Initialize();
        MapDebugRuntime.EnsureOverlay();
    }

    internal static void Update()
    {
        M2DBase current = M2DBase.Instance;
        // Unity null: a destroyed world reads as none.
        if (current == null)
            current = null;
        if (ReferenceEquals(current, world))
            return;
        if (!ReferenceEquals(world, null))
        {
            MapReplaceRegistry.OnWorldDestructing();
            MapCustomImages.OnWorldDestructing(world);
            MapRuntime.OnWorldDestructing(world);
        }
        world = current;
    }

    internal static void LateUpdate()
    {
        MapDebugPage.Refresh();
    }
}
