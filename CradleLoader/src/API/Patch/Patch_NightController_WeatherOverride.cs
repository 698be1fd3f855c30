/*
 * Blocks weather shuffles on any night controller whose weather WeatherOverrideRuntime currently
 * overrides, so the weather is not reshuffled.
 */
using System;
using CradleLoader.API;
using HarmonyLib;
using nel;

namespace CradleLoader.API.Patch;

[HarmonyPatch(typeof(NightController), nameof(NightController.weatherShuffle))]
static class Patch_NightController_WeatherOverride
{
    static Boolean Prefix(NightController __instance) => !WeatherOverrideRuntime.IsActive(__instance);
}
