/*
 * Two Harmony patches connect registered maps to the running game. A postfix on the world's load
 * completion hands the world to the map runtime. A prefix on the departure lookup answers exits of
 * registered maps from their routes, and falls back to the game's own lookup whenever a step
 * fails. Exceptions are reported and never reach the game.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using nel;
using XX;
using CradleLoader.Errors;
using CradleLoader.Map.Authoring;
using m2d;

namespace CradleLoader.Map.Internal
{
    // Runs the world-ready installation once the world has finished loading.
    [HarmonyPatch(typeof(NelM2DBase), nameof(NelM2DBase.LoadAfter))]
    internal static class Patch_NelM2DBase_LoadAfter_MapConnections
    {
        [HarmonyPostfix]
        private static void Postfix(NelM2DBase __instance)
        {
            try { MapRuntime.OnWorldReady(__instance); }
            catch (Exception e) { CLAPI.Errors.Report(e, "CradleLoader.Map world-ready installation"); }
        }
    }

    // Sends an exit of a registered map to the destination its route names; anything else keeps
    // the game's own lookup.
    [HarmonyPatch(typeof(WholeMapItem), nameof(WholeMapItem.getDepertureRect), new Type[] { typeof(Map2d), typeof(int), typeof(string) })]
    internal static class Patch_WholeMapItem_getDepertureRect_MapConnections
    {
        // Static for the whole process, so a missing destination map is reported once, however
        // many exits lead to it.
        private static readonly HashSet<string> reportedMissingTargets = new HashSet<string>(StringComparer.Ordinal);

        [HarmonyPrefix]
        private static bool Prefix(Map2d SrcMp, int aim, string jump_key, ref WholeMapItem.WMTransferPoint.WMRectItem __result)
        {
            try
            {
                // Returning true lets the game's original lookup run; only aims 0 to 3 have a side
                // letter.
                if (SrcMp is null || jump_key == null || aim < 0 || aim > 3) return true;
                if (MapRegistry.Find(SrcMp.key) == null) return true;
                // Aim 2 with jump key 'A' gives the edge 'ExitR_A'.
                char side = "LTRB"[aim];
                string edge = "Exit" + side + "_" + jump_key;
                var route = MapRegistry.FindRoute(SrcMp.key, edge);
                if (route == null) return true;
                string targetKey;
                // TryParseEdge overwrites side, which is not read again; only the parsed targetKey
                // is passed on, together with the original aim.
                if (!CmapcEndpoints.TryParseEdge(route.ToLp, out side, out targetKey)) return true;
                var target = M2DBase.Instance?.getMapObject().Get(route.ToMap);
                if (target is null)
                {
                    if (reportedMissingTargets.Add(route.ToMap))
                        ErrorLog.ReportContent(MapRegistry.OwnerOfRoute(route), "[CradleLoader.Map] " + edge + " of " + SrcMp.key + " leads to '" + route.ToMap + "', which is not in the game's map list. The original lookup is used.");
                    return true;
                }
                // Returning false skips the original method, so the game uses this result.
                __result = new WholeMapItem.WMTransferPoint.WMRectItem(targetKey, aim, target);
                return false;
            }
            catch (Exception e) { CLAPI.Errors.Report(e, "CradleLoader.Map connection departure"); }
            return true;
        }
    }
}
