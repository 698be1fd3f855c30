/*
 * For every SummonerPlayer type whose summoner is staged by the battle API, skips the game's
 * run(float) step and reports that step as done.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CradleLoader.API;
using HarmonyLib;
using nel.smnp;

namespace CradleLoader.API.Patch;

[HarmonyPatch]
static class Patch_SummonerPlayer_StagedRun
{
    /// <summary>
    /// Gathers every type in the game assembly that is or derives from SummonerPlayer, each
    /// contributing its own declared run(float) if it has one.
    /// </summary>
    static IEnumerable<MethodBase> TargetMethods() =>
        typeof(SummonerPlayer).Assembly.GetTypes()
            .Where(t => typeof(SummonerPlayer).IsAssignableFrom(t))
            .Select(t => AccessTools.DeclaredMethod(t, "run", new[] { typeof(float) }))
            .Where(m => m != null);

    static Boolean Prefix(SummonerPlayer __instance, ref Boolean __result)
    {
        if (!CLAPI.Game.Battles.IsStaged(__instance.Summoner)) return true;
        // The skipped method returns true.
        __result = true;
        return false;
    }
}
