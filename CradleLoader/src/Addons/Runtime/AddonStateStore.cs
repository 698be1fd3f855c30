/*
 * The one state store behind CLAddonsAPI.State and AddonRuntime.State: two sets of ids, obtained
 * and enabled. The sets are the loader's save data (AddonSaveData), so SaveRuntime writes them
 * beside each game save, reads them back with it and empties them at a new game. The store checks
 * nothing; AddonRuntime decides which changes are allowed.
 */
using System;
using System.Collections.Generic;
using CradleLoader.Save;

namespace CradleLoader.Addons.Runtime;

/// <summary>The add-on state of one world, kept by SaveRuntime.</summary>
[CLSaveData("CradleLoader.Addons")]
internal sealed class AddonSaveData
{
    public HashSet<string> Obtained = new(StringComparer.Ordinal);
    public HashSet<string> Enabled = new(StringComparer.Ordinal);
}

internal sealed class AddonStateStore : IAddonStateStore
{
    /// <summary>The live instance, which SaveRuntime replaces on a load and a new game.</summary>
    private static AddonSaveData Data => SaveRuntime.Get<AddonSaveData>();

    public bool IsObtained(string id) => id != null && Data.Obtained.Contains(id);

    public bool IsEnabled(string id) => id != null && Data.Enabled.Contains(id);

    internal void SetObtained(string id, bool value)
    {
        if (value) Data.Obtained.Add(id); else Data.Obtained.Remove(id);
    }

    internal void SetEnabled(string id, bool value)
    {
        if (value) Data.Enabled.Add(id); else Data.Enabled.Remove(id);
    }
}
