/*
 * Runs the callback registered under the title of the newly selected top-category button, catching
 * and reporting any exception so the menu keeps working.
 */
using HarmonyLib;
using nel.title;
using XX;

namespace CradleLoader.Title.Patch
{
	/// <summary>
	/// Runs the callback registered for a main-menu button when its top category gets selected,
	/// unless a button's page is already open. A failing callback is reported, not rethrown.
	/// </summary>
	[HarmonyPatch(typeof(SceneTitleTemp), "fnChangedTopCateg")]
	internal static class Patch_SceneTitleTemp_fnChangedTopCateg
	{
		[HarmonyPostfix]
		private static void Postfix(BtnContainerRadio<aBtn> _B, int cur_value)
		{
			var mainMenu = CLAPI.MainMenu;
			// A negative value means no category is selected; while a registered button's page is
			// open, selection changes start no further callback.
			if (cur_value < 0 || mainMenu.CurrentOpenButton != null)
				return;
			var button = _B.Get(cur_value);
			if (mainMenu.TryGetCallback(button.title, out var callback))
			{
				try
				{
					callback();
				}
				catch (System.Exception ex)
				{
					CLAPI.Errors.Report(ex, $"running the callback of main menu button \"{button.title}\"");
				}
			}
		}
	}
}
