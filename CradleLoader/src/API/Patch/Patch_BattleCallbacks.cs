/*
 * Supports staged battles: script-chosen enemy kinds are cleared for staged summoners, and the
 * defeated close of an enemy summoner is reported to mods as BattleWon.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CradleLoader.API;
using CradleLoader.API.Events;
using HarmonyLib;
using nel;
using nel.smnp;

namespace CradleLoader.API.Patch;

[HarmonyPatch]
static class Patch_SummonerPlayer_StagedContent
{
    static IEnumerable<MethodBase> TargetMethods() =>
        typeof(SummonerPlayer).Assembly.GetTypes()
            .Where(t => typeof(SummonerPlayer).IsAssignableFrom(t))
            .Select(t => AccessTools.DeclaredMethod(t, "prepareEnemyConentFromScript"))
            .Where(m => m != null);

    /// <summary>
    /// Runs after the other postfixes, so kinds added by those postfixes are cleared as well.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    static void Postfix(SummonerPlayer __instance, List<SmnEnemyKind> AKindL)
    {
        if (CLAPI.Game.Battles.IsStaged(__instance.Summoner)) AKindL.Clear();
    }
}

[HarmonyPatch(typeof(EnemySummoner), nameof(EnemySummoner.close))]
static class Patch_EnemySummoner_BattleWon
{
    static void Prefix(EnemySummoner __instance, ref Boolean defeated)
    {
        // Only a defeated close of the summoner script that is currently active counts as a win.
        if (!defeated || EnemySummoner.ActiveScript != __instance) return;
        M2LpSummon point = __instance.getSummonedArea();
        Boolean quiet = StagedBattleRuntime.IsQuiet(point);
        GameCallbackChannels.BattleWon.Publish(() => new BattleWonEventArgs(point, quiet));
        // For a quiet staged point, mods are told of the win first, and then the game's close sees
        // defeated as false.
        if (quiet) defeated = false;
    }
}
