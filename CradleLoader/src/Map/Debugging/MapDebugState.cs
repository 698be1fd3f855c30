/*
 * Plain data holders with no behavior: one snapshot gathers lists of map entries, registrations
 * and replacements alongside plain string lists.
 */
using System;
using System.Collections.Generic;
using CradleLoader.Map.Authoring;

namespace CradleLoader.Map.Debugging;

internal sealed class MapDebugSnapshot
{
    internal string CurrentKey;
    internal string Activity;
    internal DateTime CapturedAt;
    /// <summary>
    /// Read-only list interfaces give readers of the snapshot no way to change its contents.
    /// </summary>
    internal IReadOnlyList<MapDebugEntry> Maps;
    internal IReadOnlyList<MapDebugRegistration> Registrations;
    internal IReadOnlyList<string> Routes;
    internal IReadOnlyList<string> SkippedLinks;
    internal IReadOnlyList<MapDebugReplacement> Replacements;
    internal IReadOnlyList<string> ElementKinds;
    internal IReadOnlyList<string> LiveElements;
    internal IReadOnlyList<string> ScriptBindings;
}

internal sealed class MapDebugReplacement
{
    internal string Key;
    internal string Owner;
    internal int Priority;
    internal string State;
    internal bool ReplacesScript;
    internal string LastError;
}

internal sealed class MapDebugRegistration
{
    internal string Key;
    internal string Owner;
    internal bool Installed;
}

internal sealed class MapDebugEntry
{
    internal string Key;
    internal string Owner;
    internal string Xml;
    /// <summary>
    /// Parsed document kept alongside the raw Xml text of the same map.
    /// </summary>
    internal CmapDocument Document;
    /// <summary>
    /// Two independent flags, so one entry can be both current and loading at the same time.
    /// </summary>
    internal bool IsCurrent;
    internal bool IsLoading;
}
