/*
 * Publishes ItemUsed with grade and result after NelItem.Use returns non-zero.
 */
using CradleLoader.API;
using HarmonyLib;
using nel;
using NelItem = nel.NelItem;

namespace CradleLoader.API.Patch
{
    // 消費ログ。
    [HarmonyPatch(typeof(NelItem), "Use")]
    internal static class Patch_NelItem_Use_Callbacks
    {
        [HarmonyPostfix]
        private static void Postfix(NelItem __instance, int grade, PR Pr, NelItem.IItemUser Usr, int __result)
        {
            // Calls without a player or without an item user are ignored even when Use succeeds.
            if (__result != 0 && Pr != null && Usr != null)
                GameCallbackChannels.ItemUsed.Publish(() => new ItemUsedEventArgs(__instance, grade, __result));
        }
    }
}
