/*
 * After every vanilla text refresh, recentres the top category row and, on every state except the
 * About-me page, adds the version suffix again.
 */
using HarmonyLib;
using nel.title;

namespace CradleLoader.Title.Patch
{
	/// <summary>
	/// After the title texts are refreshed: centers the top category row and, outside the About-me
	/// page, appends CradleLoader's version to the version line.
	/// </summary>
	[HarmonyPatch(typeof(SceneTitleTemp), "fineTexts")]
	internal static class Patch_SceneTitleTemp_fineTexts
	{
		[HarmonyPostfix]
		private static void Postfix(SceneTitleTemp __instance)
		{
			TitleMenuLayout.CenterTopRow(__instance);
			if (__instance.state != SceneTitleTemp.STATE.ABOUTME)
				TitleVersionLine.Append(__instance);
		}
	}
}
