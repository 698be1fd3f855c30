/*
 * Reports the game menu opening and closing to mods, pairing each close with an earlier open
 * through the shared Open flag.
 */
using System;
using CradleLoader.API;
using CradleLoader.API.Events;
using HarmonyLib;
using nel.gm;

namespace CradleLoader.API.Patch;

[HarmonyPatch(typeof(UiGameMenu), nameof(UiGameMenu.activate))]
internal static class Patch_UiGameMenu_activate_Notify
{
    [HarmonyPostfix]
    static void Postfix(UiGameMenu __instance)
    {
        Patch_UiGameMenu_deactivate_Notify.Open = true;
        GameCallbackChannels.GameMenuOpened.Publish(() => new GameMenuEventArgs(__instance));
    }
}

[HarmonyPatch(typeof(UiGameMenu), nameof(UiGameMenu.deactivate))]
internal static class Patch_UiGameMenu_deactivate_Notify
{
    internal static Boolean Open;

    [HarmonyPostfix]
    static void Postfix(UiGameMenu __instance)
    {
        // A deactivate call with no activate before it, or a repeated call, publishes nothing;
        // only the first one after an open does.
        if (!Open) return;
        Open = false;
        GameCallbackChannels.GameMenuClosed.Publish(() => new GameMenuEventArgs(__instance));
    }
}
