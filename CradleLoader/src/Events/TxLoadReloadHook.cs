/*
 * Harmony postfix on TX.reloadTx: after the game's text reload finishes, TxLoadCommand.ReapplyAll
 * puts the overrides back.
 */
namespace CradleLoader.Events;

using HarmonyLib;
using XX;

/// <summary>
/// Re-applies the Tx load overrides after the game reloads its text.
/// </summary>
[HarmonyPatch(typeof(TX), nameof(TX.reloadTx))]
internal static class TxLoadReloadHook
{
    private static void Postfix() => TxLoadCommand.ReapplyAll();
}
