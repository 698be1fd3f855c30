/*
 * Hooks the moment enemies and event NPCs appear on a map and passes each instance to
 * AIReplaceRegistry so it can be offered for replacement. Apply installs both postfixes once. Each
 * postfix reports any exception through CLAPI.Errors instead of letting it escape the game's
 * appear call.
 */
using System;
using HarmonyLib;
using m2d;
using nel;

namespace CradleLoader.AI
{
    /// <summary>
    /// Join-time seams: enemies and NPCs are offered for replacement when they appear.
    /// </summary>
    internal static class AIReplacePatches
    {
        /// <summary>
        /// Set on the first Apply call so the postfixes are not installed twice.
        /// </summary>
        private static bool applied;

        internal static void Apply()
        {
            if (applied)
            {
                return;
            }
            applied = true;

            var harmony = new Harmony("CradleLoader.AI.Replace");

            // NelEnemy.appear( Map2d, NOD.BasicData ) is the join point for enemies.
            harmony.Patch(
                AccessTools.Method(typeof(NelEnemy), nameof(NelEnemy.appear), new Type[] { typeof(Map2d), typeof(NOD.BasicData) }),
                postfix: new HarmonyMethod(typeof(AIReplacePatches), nameof(AfterEnemyAppear)));

            // Non-combat NPCs: one shared appear( Map2d ) at the declaring base.
            harmony.Patch(
                AccessTools.Method(typeof(M2EventItem), nameof(M2EventItem.appear), new Type[] { typeof(Map2d) }),
                postfix: new HarmonyMethod(typeof(AIReplacePatches), nameof(AfterNpcAppear)));
        }

        private static void AfterEnemyAppear(NelEnemy __instance)
        {
            // The exception is reported and swallowed, so a failing replacement does not abort the
            // native appear that has just run.
            try
            {
                AIReplaceRegistry.OnEnemyAppear(__instance);
            }
            catch (Exception exc)
            {
                CLAPI.Errors.Report(exc, "CradleLoader.AI replace enemy");
            }
        }

        private static void AfterNpcAppear(M2EventItem __instance)
        {
            try
            {
                AIReplaceRegistry.OnNpcAppear(__instance);
            }
            catch (Exception exc)
            {
                CLAPI.Errors.Report(exc, "CradleLoader.AI replace NPC");
            }
        }
    }
}
