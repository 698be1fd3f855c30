/*
 * Reports each finished save write to mods as a SaveWritten callback with the slot index and an
 * outcome.
 */
using System;
using System.Runtime.CompilerServices;
using CradleLoader.API;
using CradleLoader.API.Events;
using HarmonyLib;
using PixelLiner.PixelLinerLib;
using nel;

namespace CradleLoader.API.Patch;

[HarmonyPatch(typeof(SVD), nameof(SVD.saveBinary), typeof(SVD.sFile), typeof(ByteArray))]
internal static class Patch_SVD_saveBinary_Callbacks
{
    [HarmonyPostfix]
    static void Postfix(String __result, SVD.sFile Sf)
    {
        Int32 slot = Sf != null ? Sf.index : -1;
        // A null result counts as success and any returned string as failure; a null file is
        // reported as slot -1.
        Boolean succeeded = __result == null;
        GameCallbackChannels.SaveWritten.Publish(() => new SaveWrittenEventArgs(slot, succeeded));
    }
}
