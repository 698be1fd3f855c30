/*
 * Sets the alpha of the title's language list, link row and one-point text to 0 while a page
 * covers the screen, and back to 1 afterwards, keeping its flag per title-scene instance.
 */
using nel.title;

namespace CradleLoader.Title
{
	/// <summary>
	/// Hides the title's language list, link row and one-point text while a full screen page is
	/// shown, and brings them back when the page closes.
	/// </summary>
	internal static class TitleChrome
	{
		private static SceneTitleTemp trackedScene;
		private static bool suppressed;

		internal static void Apply(SceneTitleTemp scene, bool suppress)
		{
			if (!ReferenceEquals(scene, trackedScene))
			{
				trackedScene = scene;  // A new title screen: the flag does not carry over.
				suppressed = false;
			}
			if (suppress)
			{
				suppressed = true;
				SetAlpha(scene, 0f);
			}
			else if (suppressed)
			{
				// Restores only what this class hid, so calls without suppression leave the game's
				// own alpha alone.
				suppressed = false;
				SetAlpha(scene, 1f);
			}
		}

		private static void SetAlpha(SceneTitleTemp scene, float alpha)
		{
			var dsLang = scene.DsLang;
			if (dsLang != null)
				dsLang.alpha = alpha;
			var dsLink = scene.DsLink;
			if (dsLink != null)
				dsLink.alpha = alpha;
			var onePoint = scene.TxOnePoint;
			if (onePoint != null)
				onePoint.alpha = alpha;
		}
	}
}
