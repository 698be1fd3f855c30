/*
 * Reports story events to mods as they start and end. A successful listenerOpen records the opened
 * reader as Running, and evEnd publishes a close only for that same reader, which is captured
 * before evEnd runs.
 */
using System;
using CradleLoader.API;
using CradleLoader.API.Events;
using evt;
using HarmonyLib;

namespace CradleLoader.API.Patch;

[HarmonyPatch(typeof(EV), nameof(EV.listenerOpen))]
internal static class Patch_EV_listenerOpen_Callbacks
{
    [HarmonyPostfix]
    static void Postfix(Boolean __result)
    {
        EvReader opened = EV.curEv;
        if (__result && opened != null)
        {
            Patch_EV_evEnd_Callbacks.Running = opened;
            GameCallbackChannels.EventOpened.Publish(() => new StoryEventArgs(opened));
        }
    }
}

[HarmonyPatch(typeof(EV), nameof(EV.evEnd))]
internal static class Patch_EV_evEnd_Callbacks
{
    internal static EvReader Running;

    [HarmonyPrefix]
    static void Prefix(out EvReader __state) => __state = EV.curEv;

    [HarmonyPostfix]
    static void Postfix(Boolean __result, EvReader __state)
    {
        // A failed end, or the end of a reader other than the one last opened, publishes nothing.
        // For example, if a second event opened in the meantime, the end of the first one is not
        // reported.
        if (!__result || __state == null || __state != Running) return;
        Running = null;
        GameCallbackChannels.EventClosed.Publish(() => new StoryEventArgs(__state));
    }
}
