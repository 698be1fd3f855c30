/*
 * Harmony prefix on SceneGame.Awake that calls TxLoadCommand.ResetForNewGame before the scene's
 * own Awake runs.
 */
namespace CradleLoader.Events;

using HarmonyLib;
using nel;

/// <summary>
/// Resets the Tx load state when a game scene starts.
/// </summary>
[HarmonyPatch(typeof(SceneGame), "Awake")]
internal static class TxLoadSceneAwakeHook
{
    private static void Prefix() => TxLoadCommand.ResetForNewGame();
}
