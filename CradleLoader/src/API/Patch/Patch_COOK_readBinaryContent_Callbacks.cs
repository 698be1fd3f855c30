/*
 * Publishes SaveFailed when readBinaryContent returns false. The slot is the file's index, or -1
 * without a file. The reason is COOK.load_failure_announce, with an empty reason sent as null.
 */
using System;
using CradleLoader.API;
using HarmonyLib;
using PixelLiner.PixelLinerLib;
using nel;

namespace CradleLoader.API.Patch
{
    [HarmonyPatch(typeof(COOK), "readBinaryContent", new Type[] { typeof(ByteArray), typeof(SVD.sFile), typeof(NelM2DBase) })]
    internal static class Patch_COOK_readBinaryContent_Callbacks
    {
        [HarmonyPostfix]
        private static void Postfix(bool __result, SVD.sFile Sf)
        {
            if (__result) return;
            int slot = Sf != null ? Sf.index : -1;
            string reason = COOK.load_failure_announce;
            GameCallbackChannels.SaveFailed.Publish(() => new SaveFailedEventArgs(slot, string.IsNullOrEmpty(reason) ? null : reason));
        }
    }
}
