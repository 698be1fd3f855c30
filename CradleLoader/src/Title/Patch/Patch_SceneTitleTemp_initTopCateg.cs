/*
 * Hands the title its top-level menu keys: the vanilla keys with every button added through
 * CLAPI.MainMenu in place, so the game builds one button per key with the key as its title.
 */
using HarmonyLib;
using nel.title;

namespace CradleLoader.Title.Patch
{
	/// <summary>
	/// Before the title builds its top category row, replaces the row's keys with the main menu's
	/// key list.
	/// </summary>
	[HarmonyPatch(typeof(SceneTitleTemp), "initTopCateg")]
	internal static class Patch_SceneTitleTemp_initTopCateg
	{
		[HarmonyPrefix]
		private static void Prefix(SceneTitleTemp __instance)
		{
			__instance.Atop_categ_keys = CLAPI.MainMenu.BuildButtonKeys();
		}
	}
}
