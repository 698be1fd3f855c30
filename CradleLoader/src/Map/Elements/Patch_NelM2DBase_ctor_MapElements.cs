/*
 * Harmony postfix on the NelM2DBase constructor that wraps the instance's label point factory, so
 * mod map elements are tried first and every other key goes to the factory the game had set.
 */
using System;
using HarmonyLib;
using m2d;
using nel;

namespace CradleLoader.Map.Elements
{
    /// <summary>
    /// Chains the map element factory in front of the game's label point factory.
    /// </summary>
    [HarmonyPatch(typeof(NelM2DBase), MethodType.Constructor, new Type[] { typeof(M2ImageContainer), typeof(bool) })]
    internal static class Patch_NelM2DBase_ctor_MapElements
    {
        [HarmonyPostfix]
        private static void Postfix(NelM2DBase __instance)
        {
            try
            {
                M2LabelPoint.FnCreateLp original = __instance.FnCreateLp;
                // The original delegate is captured before it is replaced. TryCreate returns null
                // for keys it does not own, and ?? passes those to the original. If anything here
                // throws, the game's factory stays in place.
                __instance.FnCreateLp = (string cmd, M2MapLayer lay) => MapElementRegistry.TryCreate(cmd, lay) ?? original(cmd, lay);
            }
            catch (Exception exception)
            {
                CLAPI.Errors.Report(exception, "CradleLoader.Map.Elements label point factory");
            }
        }
    }
}
