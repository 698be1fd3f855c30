/*
 * Skips the game's previous-run error dialog when the setting asks for it. It also uses the return
 * value of the dialog check to let CradleLoader's overlays take the title screen's input once no
 * vanilla dialog is up.
 */
using CradleLoader.Settings;
using HarmonyLib;
using nel.title;

namespace CradleLoader.Title.Patch
{
	/// <summary>
	/// The vanilla "an error was recorded last time" dialog: skipped, with its log path written to
	/// the log, when the option is on. The dialog shows only at the title top, so the overlays are
	/// gated there after the game's own check.
	/// </summary>
	[HarmonyPatch(typeof(SceneTitleTemp), "errorAnnounceBox")]
	internal static class Patch_SceneTitleTemp_errorAnnounceBox
	{
		[HarmonyPrefix]
		// Runs before the vanilla one: its check needs XX.Logger.error_occur_path non-null.
		private static void Prefix()
		{
			var path = XX.Logger.error_occur_path;
			if (path == null || !CLSettings.BlockVanillaErrorPopup)
				return;
			// Clearing both the path and the error flag leaves the vanilla check nothing to show;
			// the path is logged first so the file can still be found.
			XX.Logger.error_occur_path = null;
			XX.Logger.loaded_file_error_flag = XX.Logger.ERRORFLAG.NONE;
			Plugin.Logger.LogInfo($"[CradleLoader.Title] Skipped the vanilla \"errors in the previous run\" notice; the vanilla log is kept at {path}");
		}

		[HarmonyPostfix]
		private static void Postfix(SceneTitleTemp __instance, bool switch_to_top_state, ref bool __result)
		{
			// True means the vanilla dialog is up, so the overlays wait until it closes.
			if (__result)
				return;
			// The same conditions under which the vanilla dialog can be open: immediate check, TOP state.
			if (switch_to_top_state || __instance.state != SceneTitleTemp.STATE.TOP)
				return;
			// Reporting true while a notice is showing withholds the title's normal keys from the
			// scene.
			if (TitleOverlays.Gate(__instance))
				__result = true;
		}
	}
}
