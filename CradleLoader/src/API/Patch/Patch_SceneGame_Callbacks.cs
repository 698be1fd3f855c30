/*
 * Reports world lifecycle to GameSessionRuntime. A world ends before restartGameSceneASync, before
 * restartGame with clear_gameover, and before destruct. It starts after restartGameSceneASync.
 */
using System;
using nel;
using CradleLoader.API;
using HarmonyLib;

namespace CradleLoader.API.Patch
{
    // ワールドの開始・終了。リスタートの前後を引っかける
    [HarmonyPatch(typeof(SceneGame), "restartGameSceneASync")]
    internal static class Patch_SceneGame_restartGameSceneASync_World
    {
        [HarmonyPrefix]
        private static void Prefix()
        {
            GameSessionRuntime.WorldEnding();
        }

        [HarmonyPostfix]
        private static void Postfix(bool __result)
        {
            // The method's own return value is passed on unchanged.
            GameSessionRuntime.WorldStarted(__result);
        }
    }

    // gameover からのリスタート
    [HarmonyPatch(typeof(NelM2DBase), "restartGame", new Type[] { typeof(bool) })]
    internal static class Patch_NelM2DBase_restartGame_World
    {
        [HarmonyPrefix]
        private static void Prefix(bool clear_gameover)
        {
            // With clear_gameover false the world is not ended.
            if (clear_gameover) GameSessionRuntime.WorldEnding();
        }
    }

    [HarmonyPatch(typeof(NelM2DBase), "destruct", new Type[] { typeof(bool) })]
    internal static class Patch_NelM2DBase_destruct_World
    {
        [HarmonyPrefix]
        private static void Prefix()
        {
            GameSessionRuntime.WorldEnding();
        }
    }
}
