/*
 * The settings search box of the in-game menu: a CuiSearchBar built into the one-cell bottom
 * subarea the settings category asks for. Typing applies the query to the settings filter, and
 * the status note shows the hint, "no match" or the match count. Wire does the same for the title
 * screen's search window; either way the box is the one of the open settings screen. Reset
 * empties the box and the query whenever the settings designer closes; Forget drops the box with
 * its screen.
 */
using CradleLoader.UI;
using nel;
using XX;

namespace CradleLoader.Settings.UI;

internal static class SettingsSearchBox
{
	// The box's name on its designer.
	private const string Name = "cl_settings_search";

	private const string Hint = "&&cl_search_hint_generic";

	/// <summary>The bottom subarea's row height, as a scale of one of the menu's rows.</summary>
	internal const float SubareaRowScale = 1f;

	private static CuiSearchBar? bar;

	/// <summary>Builds the box into the settings category's bottom subarea.</summary>
	internal static void Build(UiBoxDesigner Ds)
	{
		Wire(CuiSearchBar.Add(Ds, Name, Hint, 0f));
	}

	/// <summary>Makes a search bar the screen's box: it drives the settings filter and shows its outcome.</summary>
	internal static void Wire(CuiSearchBar search)
	{
		bar = search;
		search.Field.addChangedDelayFn(new FnFldBindings(changed =>
		{
			SettingsSearchFilter.Apply(changed.text);
			ShowStatus(search);
			return true;
		}));
	}

	/// <summary>Empties the box and lifts the query.</summary>
	internal static void Reset()
	{
		if (bar?.Field != null && !string.IsNullOrEmpty(bar.Field.text))
			bar.Field.setValue("", false, false);
		if (SettingsSearchFilter.HasQuery)
			SettingsSearchFilter.Apply("");
		if (bar != null)
			ShowStatus(bar);
	}

	internal static void Forget() => bar = null;

	private static void ShowStatus(CuiSearchBar search)
	{
		if (search.Status == null)
			return;
		var text = !SettingsSearchFilter.HasQuery
			? CLAPI.Localization.Text(Hint)
			: SettingsSearchFilter.MatchCount == 0
				? CLAPI.Localization.Text("&&cl_search_no_result")
				: string.Format(CLAPI.Localization.Text("&&cl_search_result"), SettingsSearchFilter.MatchCount);
		search.Status.Txt(string.IsNullOrEmpty(text) ? " " : text);
	}
}
