/*
 * Forwards map open, close, action-init and action-close moments to GameMapLifecycle. Only opens
 * in normal mode are reported. A close is reported only once the map has reached the destructed
 * mode, together with whether it was the current map before closing.
 */
using System;
using CradleLoader.API;
using CradleLoader.API.Events;
using HarmonyLib;
using m2d;
using nel;
using UnityEngine;

namespace CradleLoader.API.Patch;

[HarmonyPatch(typeof(Map2d), nameof(Map2d.open), typeof(GameObject), typeof(MAPMODE), typeof(M2SubMap))]
internal static class Patch_Map2d_open_Lifecycle
{
    [HarmonyPostfix]
    static void Postfix(Map2d __instance, MAPMODE _mode)
    {
        if (_mode == MAPMODE.NORMAL) GameMapLifecycle.Opened(__instance);
    }
}

[HarmonyPatch(typeof(Map2d), nameof(Map2d.close), new Type[0])]
internal static class Patch_Map2d_close_Lifecycle
{
    [HarmonyPrefix]
    static void Prefix(Map2d __instance, out Boolean __state) => __state = GameMapLifecycle.IsCurrent(__instance);

    [HarmonyPostfix]
    static void Postfix(Map2d __instance, Boolean __state)
    {
        // A close that leaves the map in any other mode is not reported.
        if (__instance.mode == MAPMODE.DESTRUCTED) GameMapLifecycle.Closed(__instance, __state);
    }
}

[HarmonyPatch(typeof(NelM2DBase), nameof(NelM2DBase.mapActionInitted), typeof(Map2d))]
internal static class Patch_NelM2DBase_mapActionInitted_Lifecycle
{
    [HarmonyPostfix]
    static void Postfix(Map2d Mp) => GameMapLifecycle.ActionInitialized(Mp);
}

[HarmonyPatch(typeof(NelM2DBase), nameof(NelM2DBase.mapActionClosed), typeof(Map2d))]
internal static class Patch_NelM2DBase_mapActionClosed_Lifecycle
{
    [HarmonyPostfix]
    static void Postfix(Map2d Mp) => GameMapLifecycle.ActionClosed(Mp);
}
