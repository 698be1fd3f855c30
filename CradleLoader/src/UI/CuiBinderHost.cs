/*
 * Ties each binder's lifetime to its window: the host component sits on the window, Replace
 * disposes the old binder whenever a new one is attached, and OnDestroy disposes the last. A
 * second component collects binders that asked for a rebuild and runs each in LateUpdate,
 * reporting any failure per binder.
 */
using System;
using UnityEngine;

namespace CradleLoader.UI;

// Lives on the UiBoxDesigner, and is therefore destroyed with it.
internal sealed class CuiBinderHost : MonoBehaviour {
    /// <summary>
    /// At most one binder per window.
    /// </summary>
    private CuiBinder binder;

    internal void Replace(CuiBinder next) {
        binder?.Dispose();
        binder = next;
    }

    private void OnDestroy() => Replace(null);
}

// Rebuilds are coalesced per frame: several settings can change in the same model
// update.
internal sealed class CuiRebuildQueue : MonoBehaviour {
    /// <summary>
    /// Created by the first Enqueue, on the manager's root when it exists, otherwise on a new
    /// object kept across scene loads.
    /// </summary>
    private static CuiRebuildQueue instance;
    /// <summary>
    /// Static, so binders can be queued before the component exists.
    /// </summary>
    private static readonly System.Collections.Generic.List<CuiBinder> queued = new();

    internal static void Enqueue(CuiBinder binder) {
        // No duplicate check here; the binder's rebuildQueued flag keeps it from being queued
        // twice before it runs.
        queued.Add(binder);
        if (instance == null) {
            var root = CUIManager.Root;
            if (root == null) {
                root = new GameObject("CradleLoader.UI.RebuildQueue");
                UnityEngine.Object.DontDestroyOnLoad(root);
            }
            instance = root.GetComponent<CuiRebuildQueue>();
            if (instance == null) instance = root.AddComponent<CuiRebuildQueue>();
        }
    }

    private void LateUpdate() {
        if (queued.Count == 0) return;
        // Snapshot and clear first, so a binder that re-queues itself while a field is focused
        // lands in next frame's list rather than looping in this one.
        var work = queued.ToArray();
        queued.Clear();
        foreach (var binder in work) CLAPI.Errors.Guard(binder.RebuildNow, "rebuilding a CUI after its data changed");
    }
}
