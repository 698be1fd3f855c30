/*
 * Reports every completed autosave to mods as an AutosaveCompleted callback.
 */
using System;
using System.Runtime.CompilerServices;
using CradleLoader.API;
using CradleLoader.API.Events;
using HarmonyLib;
using nel;

namespace CradleLoader.API.Patch;

[HarmonyPatch(typeof(COOK), nameof(COOK.autoSave), typeof(NelM2DBase), typeof(bool), typeof(bool))]
internal static class Patch_COOK_autoSave_Callbacks
{
    [HarmonyPostfix]
    static void Postfix(UILogRow __result)
    {
        // Success needs both a returned log row and an empty save_failure_announce, so a null row
        // or any announcement text counts as failure.
        Boolean succeeded = __result != null && COOK.save_failure_announce == "";
        GameCallbackChannels.AutosaveCompleted.Publish(() => new AutosaveCompletedEventArgs(succeeded));
    }
}
