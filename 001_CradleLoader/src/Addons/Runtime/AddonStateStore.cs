/*
 * The one state store behind CLAddonsAPI.State and AddonRuntime.State: two sets of ids, obtained
 * and enabled. It keeps state for this session only and checks nothing; AddonRuntime decides
 * which changes are allowed.
 */
using System;
using System.Collections.Generic;

namespace CradleLoader.Addons.Runtime;

internal sealed class AddonStateStore : IAddonStateStore
{
    private readonly HashSet<string> obtained = new(StringComparer.Ordinal);
    private readonly HashSet<string> enabled = new(StringComparer.Ordinal);

    public bool IsObtained(string id) => id != null && obtained.Contains(id);

    public bool IsEnabled(string id) => id != null && enabled.Contains(id);

    internal void SetObtained(string id, bool value)
    {
        if (value) obtained.Add(id); else obtained.Remove(id);
    }

    internal void SetEnabled(string id, bool value)
    {
        if (value) enabled.Add(id); else enabled.Remove(id);
    }
}
