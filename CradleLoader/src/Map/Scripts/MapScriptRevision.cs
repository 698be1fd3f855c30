/*
 * Counts binding changes in a revision number and records, for each map, the number in force when
 * its event container was built. A Harmony prefix on Map2d.open clears the EVC of a map whose
 * recorded number is out of date, so open rebuilds it. A map never passed to MarkBuilt is never
 * stale. A Harmony postfix on M2DBase.readMapEventContent, which builds that container's script,
 * appends the map's bindings from MapScriptRegistry.BuildScript and marks the map built.
 */
using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using m2d;

namespace CradleLoader.Map.Scripts
{
    /// <summary>
    /// Versions the bindings, so a map whose event container was built under an earlier
    /// set of bindings can be recognised without rescanning them.
    /// </summary>
    internal static class MapScriptRevision
    {
        private static int current;
        /// <summary>
        /// The weak table keeps no Map2d alive, and StrongBox wraps the int because the table's
        /// values must be reference types.
        /// </summary>
        private static readonly ConditionalWeakTable<Map2d, StrongBox<int>> builtAt = new ConditionalWeakTable<Map2d, StrongBox<int>>();

        internal static void Bump() => current++;

        internal static void MarkBuilt(Map2d map)
        {
            // Removed first because ConditionalWeakTable.Add throws when the key already exists.
            builtAt.Remove(map);
            builtAt.Add(map, new StrongBox<int>(current));
        }

        /// <summary>
        /// A map built at 4 is stale once two registrations raise current to 6.
        /// </summary>
        internal static bool IsStale(Map2d map)
            => builtAt.TryGetValue(map, out StrongBox<int> built) && built.Value != current;
    }

    /// <summary>
    /// Drops an event container built under an earlier set of bindings, so the map's
    /// <c>EVC</c> is cleared before <c>open</c> reads it.
    /// </summary>
    [HarmonyPatch(typeof(Map2d), nameof(Map2d.open))]
    internal static class Patch_Map2d_open_MapScriptRevision
    {
        [HarmonyPrefix]
        private static void Prefix(Map2d __instance)
        {
            // EVC is cleared only when a container exists and is stale.
            if (__instance.EVC != null && MapScriptRevision.IsStale(__instance)) __instance.EVC = null;
        }
    }

    /// <summary>
    /// Appends the map's registered events to the script its event container is built from, and
    /// records the revision it was built under.
    /// </summary>
    [HarmonyPatch(typeof(M2DBase), "readMapEventContent", new[] { typeof(string) })]
    internal static class Patch_M2DBase_readMapEventContent_MapScripts
    {
        [HarmonyPostfix]
        private static void Postfix(M2DBase __instance, string key, ref string __result)
        {
            try
            {
                Map2d map = __instance.getMapObject().Get(key);
                if (map == null) return;
                string script = MapScriptRegistry.BuildScript(map);
                if (script != null) __result = (__result ?? "") + "\n" + script;
                MapScriptRevision.MarkBuilt(map);
            }
            catch (Exception e) { CLAPI.Errors.Report(e, "CradleLoader.Map events of '" + key + "'"); }
        }
    }
}
