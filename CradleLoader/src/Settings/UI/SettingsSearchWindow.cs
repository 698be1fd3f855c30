/*
 * The settings search of the title screen, where the settings window has no subarea of its own:
 * a small window of its own right under the settings window, holding a search bar wired like the
 * in-game box. ShrinkPanel takes the window's height off the settings window before the game
 * builds it, ShowUnder creates the search window under it afterwards (replacing one left from an
 * earlier screen), Hide puts it away with the settings designer and Resume brings it back.
 */
using CradleLoader.UI;
using nel;
using UnityEngine;
using XX;

namespace CradleLoader.Settings.UI;

internal static class SettingsSearchWindow
{
	private const string Name = "cl_settings_search_window";

	// The search window's height and its gap to the settings window.
	private const float Height = 44f;
	private const float Gap = 8f;

	private const float MarginLR = 14f;

	private static GameObject? host;
	private static UiBoxDesignerFamily? family;

	/// <summary>Only the title's settings screen gets the window; the in-game menu has its box.</summary>
	internal static bool Wanted(bool isTitle) => isTitle;

	/// <summary>Makes room under the settings window: it loses the search window's height and gap.</summary>
	internal static void ShrinkPanel(UiBoxDesigner bx)
	{
		if (bx == null)
			return;
		bx.WH(bx.w, Mathf.Max(0f, bx.h - Height - Gap));
	}

	/// <summary>Creates the search window under the settings window.</summary>
	internal static void ShowUnder(UiBoxDesigner bx)
	{
		Remove();
		if (bx == null)
			return;

		host = IN.CreateGob(bx.transform.parent.gameObject, "-" + Name);
		IN.setZ(host.transform, bx.transform.localPosition.z);
		family = host.AddComponent<UiBoxDesignerFamily>();
		var window = family.Create(Name, 0f, 0f, bx.w, Height, -1, 30f);
		window.getBox().frametype = bx.getBox().frametype;
		window.use_scroll = false;
		window.margin_in_lr = MarginLR;
		window.margin_in_tb = 0f;
		window.alignx = ALIGN.LEFT;
		window.init();
		SettingsSearchBox.Wire(CuiSearchBar.Add(window, Name, "&&cl_search_hint_generic", 0f));

		// Centred under the settings window, the gap between them.
		var box = bx.getBox();
		window.positionD(box.deperture_x, box.deperture_y - bx.h / 2f - Gap - Height / 2f, 0, 30f);
		family.activate();
	}

	internal static void Hide() => family?.deactivate(false);

	internal static void Resume() => family?.activate();

	private static void Remove()
	{
		if (host != null)
			UnityEngine.Object.Destroy(host);
		host = null;
		family = null;
	}
}
