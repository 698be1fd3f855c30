/*
 * Creates at most one overlay host object, kept across scene loads; later calls are no-ops.
 */
using UnityEngine;

namespace CradleLoader.Map.Debugging;

internal static class MapDebugRuntime
{
    private static GameObject root;

    internal static void EnsureOverlay()
    {
        // Unity's null check also treats a destroyed root as null.
        if (root != null)
            return;

        root = new("CradleLoader.Map Debug");
        Object.DontDestroyOnLoad(root);
        root.AddComponent<MapDebugOverlay>();
    }
}
