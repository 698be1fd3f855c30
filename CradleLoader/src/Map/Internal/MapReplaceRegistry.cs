/*
 * Holds the map replacement rules that mods add at runtime, picks the winning rule for each key,
 * and compiles the winner into a map body that is cached per M2DBase instance. Add validates a
 * document and stores a copy of it, and Dispose retires a rule; both log conflicts and warn when
 * the current world has already read the map. The readMapBody prefix asks for the winner, records
 * in applied what it used and gives the game the compiled body. The readMapEventContent prefix
 * goes through ScriptRuleOf, so the script follows the body the world actually loaded.
 * OnWorldDestructing clears those records and the caches between worlds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CradleLoader.Errors;
using CradleLoader.Loader;
using CradleLoader.Map.Authoring;
using HarmonyLib;
using m2d;
using XX;

namespace CradleLoader.Map.Internal;

internal static class MapReplaceRegistry
{
    /// <summary>
    /// Keeps rules in registration order, which WinnerOf relies on for ties; disposed rules stay in
    /// the list and are skipped.
    /// </summary>
    private static readonly List<MapReplacement> rules = new List<MapReplacement>();

    /// <summary>
    /// Keys already handed to the game in the current world, with the rule
    /// that was used for each (null when none was).
    /// </summary>
    private static readonly Dictionary<string, MapReplacement> applied =
        new Dictionary<string, MapReplacement>(StringComparer.Ordinal);

    private const string Tag = "[CradleLoader.Map]";

    /// <summary>Records which rule the world used for a key.</summary>
    internal static void MarkApplied(string key, MapReplacement rule)
    {
        // A null rule records that the game's own map was used, so ScriptRuleOf returns null
        // instead of a newer winner.
        applied[key] = rule;
    }

    /// <summary>The winner the world actually used, not the newest one.</summary>
    internal static MapReplacement ScriptRuleOf(string key)
    {
        MapReplacement rule;
        // A key the world has not read yet is missing from applied and falls back to the current
        // winner.
        return key != null && applied.TryGetValue(key, out rule) ? rule : WinnerOf(key);
    }

    /// <summary>Safe to walk while a hook disposes itself.</summary>
    internal static MapReplacement[] Snapshot() { return rules.ToArray(); }

    internal static MapReplacement Add(
        string key, CmapDocument document, int priority, Assembly caller)
    {
        MapRuntime.EnsureMainThread();
        if (key == null) { throw new ArgumentNullException("key"); }
        if (document == null) { throw new ArgumentNullException("document"); }
        if (caller == null) { throw new ArgumentNullException("caller"); }

        // Reject an invalid map before it can influence any conflict state.
        document.Validate();
        // ToXml is the shape the loader registers, so a failure there must
        // actually reach the caller instead of waiting for the first load.
        CmapDocument stored = CmapDocument.Parse(document.ToXml(), key + ".cmap");
        // The key argument always wins; a differing key in the document is only logged.
        if (document.Key != key)
        {
            Plugin.Logger.LogInfo(Tag
                + " Replacement document key '" + document.Key
                + "' is ignored; using '" + key + "'.");
        }
        stored.Key = key;
        // Is validated again because the key was changed after the first validation.
        stored.Validate();

        string source = ModulesAPI.ModNameOf(caller) ?? caller.GetName().Name;
        MapReplacement rule = new MapReplacement(key, source, caller, priority, stored);
        rules.Add(rule);
        Plugin.Logger.LogInfo(
            $"{Tag} Replacement for '{key}' registered by {source} (priority {priority}).");
        OnChanged(key);
        return rule;
    }

    internal static void Dispose(MapReplacement rule)
    {
        // Returns before the thread check, so disposing an already disposed rule does nothing from
        // any thread.
        if (rule.IsDisposed) { return; }
        MapRuntime.EnsureMainThread();
        rule.MarkDisposed();
        rule.CachedBody = null;
        rule.CachedFor = null;
        Plugin.Logger.LogInfo(
            $"{Tag} Replacement for '{rule.Key}' by {rule.Owner} is disposed.");
        OnChanged(rule.Key);
    }

    /// <summary>Highest priority wins; an exact tie goes to the newer registration.</summary>
    internal static MapReplacement WinnerOf(string key)
    {
        if (key == null) { return null; }
        MapReplacement winner = null;
        foreach (MapReplacement rule in rules)
        {
            if (rule.IsDisposed) { continue; }
            if (!string.Equals(rule.Key, key, StringComparison.Ordinal)) { continue; }
            // With >= and a loop in registration order, a later rule with equal priority takes
            // over. A at 5, then B at 5 gives B, and C at 7 would beat both.
            if (winner == null || rule.Priority >= winner.Priority) { winner = rule; }
        }
        // Without a live rule, a [CLCmap] map installed in this world is served by its own rule.
        return winner ?? MapRuntime.InstalledRuleOf(key);
    }

    /// <summary>
    /// Compiles the rule's map into a body, cached for one game instance.
    /// </summary>
    internal static byte[] BodyOf(MapReplacement rule, M2DBase m2d)
    {
        // The cache holds only for the same M2DBase reference; a new instance causes a recompile.
        if (rule.CachedBody != null && ReferenceEquals(rule.CachedFor, m2d))
        {
            return rule.CachedBody;
        }

        // Works on a fresh parse of the stored XML, so the door and image changes below leave
        // rule.Document as it was.
        CmapDocument working = CmapDocument.Parse(rule.Document.ToXml(), rule.Key + ".cmap");
        MapRegistry.Connections.ApplyDoors(working);
        MapCustomImages.Apply(m2d, working, rule.OwnerAssembly);

        byte[] body = TmapWriter.Build(CmapCompiler.Compile(working), m2d);
        rule.CachedBody = body;
        rule.CachedFor = m2d;
        return body;
    }

    private static void OnChanged(string key)
    {
        LogConflicts(key);
        // This world may already hold the old map, and the game does not
        // read the body again, so say so.
        M2DBase m2d = M2DBase.Instance;
        if (m2d == null) { return; }
        Map2d map = m2d.getMapObject().Get(key);
        // Only a map that this world has already prepared is affected, so only then is the delay
        // logged.
        if (map == null || !map.prepared) { return; }
        Plugin.Logger.LogInfo(
            $"{Tag} Replacement for '{key}' changed after this world already read the map;"
            + " it takes effect when the world is loaded again (load a save, or return to the title and continue).");
    }

    private static void LogConflicts(string key)
    {
        MapReplacement[] competitors = rules
            .Where(r => !r.IsDisposed
                && string.Equals(r.Key, key, StringComparison.Ordinal))
            .ToArray();
        // With fewer than two live rules for the key there is no conflict to report.
        if (competitors.Length < 2) { return; }

        MapReplacement winner = WinnerOf(key);
        string list = string.Join(", ", competitors.Select(
            r => r.Owner + " (priority " + r.Priority + ")"));
        Plugin.Logger.LogWarning(
            $"{Tag} {competitors.Length} replacements for '{key}': {list}. {winner.Owner} wins.");
    }

    /// <summary>Stale bodies and applied receipts do not survive a new world.</summary>
    internal static void OnWorldDestructing()
    {
        applied.Clear();
        foreach (MapReplacement rule in rules)
        {
            rule.CachedBody = null;
            rule.CachedFor = null;
        }
    }
}

[HarmonyPatch(typeof(M2DBase), "readMapBody")]
internal static class Patch_M2DBase_readMapBody_MapReplacements
{
    /// <summary>
    /// Prepares the compiled body and returns false so no CsvReader is opened.
    /// </summary>
    [HarmonyPrefix]
    private static bool Prefix(M2DBase __instance, Map2d M, ref CsvReader __result)
    {
        string key = M == null ? null : M.key;
        if (key == null) { return true; }

        MapReplacement rule = MapReplaceRegistry.WinnerOf(key);
        // Records the game's own map first, so a missing rule or a failed compile leaves applied
        // saying the original was used.
        MapReplaceRegistry.MarkApplied(key, null);
        if (rule == null) { return true; }

        try
        {
            byte[] body = MapReplaceRegistry.BodyOf(rule, __instance);
            rule.LastError = null;
            MapReplaceRegistry.MarkApplied(key, rule);
            // The compiled bytes replace what the original method would read; a null result with
            // false skips it and no CsvReader is opened.
            M.prepareBodyByteArray(body);
            __result = null;
            return false;
        }
        catch (Exception e)
        {
            // On failure the error is kept on the rule and the original map loads; applied stays
            // null, so the original script is used too.
            rule.LastError = e.Message;
            CLAPI.Errors.Report(e, "CradleLoader.Map replacing map '" + key + "'");
            return true;
        }
    }
}

[HarmonyPatch(typeof(M2DBase), "readMapEventContent", new[] { typeof(string) })]
internal static class Patch_M2DBase_readMapEventContent_MapReplacements
{
    [HarmonyPrefix]
    private static bool Prefix(string key, ref string __result)
    {
        try
        {
            MapReplacement rule = MapReplaceRegistry.ScriptRuleOf(key);
            // A rule that does not replace the script lets the game load its own script even when
            // the rule replaced the body.
            if (rule == null || !rule.ReplacesScript) { return true; }
            __result = rule.Document.Script;
            return false;
        }
        catch (Exception e)
        {
            CLAPI.Errors.Report(
                e, "CradleLoader.Map replacing script of '" + key + "'");
            return true;
        }
    }
}
