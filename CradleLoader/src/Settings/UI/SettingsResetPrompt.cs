/*
 * Adds two checkboxes to the end of the settings reset dialog, one for the loader's settings and
 * one for the mods' settings. `ExtendKeys` appends their labels and marks the keys as extended,
 * `Height` grows the dialog by two rows, `AfterOpen` locks the mods box when no mod groups exist
 * and wires both boxes' navigation, and `OnSubmit` resets each checked category's settings to
 * their defaults. The boxes are found by position from the end of the checkbox list, so
 * `AfterOpen` and `OnSubmit` do nothing unless `ExtendKeys` ran first.
 */
using System;
using System.Linq;
using BepInEx.Logging;
using CradleLoader.Loader;
using nel;
using UnityEngine;
using XX;

namespace CradleLoader.Settings.UI;

/// <summary>
/// The settings reset prompt's two extra checkboxes - one for the loader's settings, one for
/// the mods' settings.
/// </summary>
internal static class SettingsResetPrompt
{
	// One checkbox row's height - the dialog opens one row taller per extra box.
	private const float RowHeight = 38f;

	// The two extra boxes, at the tail of the checkbox list.
	private const int ExtraRows = 2;

	// Set once the keys carry the two extra boxes.
	private static bool keysExtended;

	// The two boxes' places, from the tail.
	private static int LoaderIndexOf(BtnContainer<aBtn> checks) => checks.Length - ExtraRows;
	/// <summary>
	/// With four boxes the loader box is index 2 and the mods box index 3.
	/// </summary>
	private static int ModsIndexOf(BtnContainer<aBtn> checks) => checks.Length - 1;

	/// <summary>The reset prompt's checkbox labels, with the two extra boxes appended.</summary>
	internal static string[] ExtendKeys(string[] keys)
	{
		// Only ever set to true in this file.
		keysExtended = true;

		// A null key array yields just the two new labels.
		return [..keys ?? [], CLAPI.Localization.Text("&&cl_settings_reset_loader"),
			CLAPI.Localization.Text("&&cl_settings_reset_mods")];
	}

	/// <summary>The reset prompt's window height plus the two extra rows.</summary>
	internal static float Height(float vanilla) => vanilla + RowHeight * ExtraRows;

	/// <summary>
	/// Locks the mods box when no mod has a setting, and wires the navigation of the two
	/// extra boxes.
	/// </summary>
	internal static void AfterOpen(UiCFG cfg)
	{
		var checks = cfg.BConResetChecks;
		// Fewer than two boxes means the extra ones are absent.
		if (!keysExtended || checks == null || checks.Length < ExtraRows)
			return;

		var loader = LoaderIndexOf(checks);
		var mods   = ModsIndexOf(checks);

		// The mods box locks when every group is a loader group; the loader box is never locked
		// here.
		LockIfEmpty(checks, mods, CLAPI.Settings.Groups.Any(g => !g.IsLoaderGroup));

		var box = checks.Get(mods)!;
		if (cfg.BConResetU is { Length: >= ExtraRows } && cfg.BConResetTab != null)
		{
			// Up from the second lower button goes to the mods box; left and right from either
			// extra box go to the second tab button.
			cfg.BConResetU.Get(ExtraRows - 1)!.setNaviT(box);
			box.setNaviL(cfg.BConResetTab.Get(ExtraRows - 1)!, false, true).setNaviR(cfg.BConResetTab.Get(ExtraRows - 1)!, false, true);
			checks.Get(loader)!.setNaviL(cfg.BConResetTab.Get(ExtraRows - 1)!, false, true).setNaviR(cfg.BConResetTab.Get(ExtraRows - 1)!, false, true);
		}
	}

	/// <summary>
	/// Locks the box when there is nothing to reset, unchecking it first; no-op when the lock
	/// state already matches.
	/// </summary>
	private static void LockIfEmpty(BtnContainer<aBtn> checks, int index, bool hasGroups)
	{
		var box = checks.Get(index);
		// Already in the wanted lock state, so nothing changes.
		if (box == null || box.isLocked() == !hasGroups)
			return;

		if (!hasGroups && box.isChecked())
		{
			// Locked, it could not be unchecked any more.
			box.SetChecked(false, true);
		}

		box.SetLocked(!hasGroups, true, false);
	}

	/// <summary>
	/// The confirm - resets the loader's and/or the mods' settings to their defaults, as the
	/// two boxes say.
	/// </summary>
	internal static void OnSubmit(UiCFG cfg)
	{
		var checks = cfg.BConResetChecks;
		if (!keysExtended || checks == null || checks.Length < ExtraRows)
			return;

		var loader = IsChecked(checks, LoaderIndexOf(checks));
		var mods   = IsChecked(checks, ModsIndexOf(checks));
		// Neither box checked: nothing is reset or logged.
		if (!loader && !mods)
			return;

		var reset = 0;
		foreach (var group in CLAPI.Settings.Groups)
		{
			// Loader groups need the loader box, all other groups the mods box.
			if ((group.IsLoaderGroup ? !loader : !mods))
				continue;

			foreach (var setting in group.Settings)
			{
				// Settings already at default are skipped and not counted; the static Equals also
				// handles null on either side.
				if (Equals(setting.BoxedValue, setting.DefaultValue))
					continue;

				try
				{
					setting.BoxedValue = setting.DefaultValue;
					reset++;
				}
				catch (Exception e)
				{
					Plugin.Logger.LogWarning($"[CradleLoader.Settings] Failed to reset {setting.RowKey}: {e.Message}");
				}
			}
		}

		// The screen is synced once, after every reset, even when some of them failed.
		CLSettingsScreen.Sync(cfg);
		Plugin.Logger.LogInfo(
			$"[CradleLoader.Settings] Reset {reset} setting(s) to default ({(loader ? "loader" : "")}{(loader && mods ? " + " : "")}{(mods ? "mods" : "")}).");
	}

	/// <summary>
	/// True when the box at <paramref name="index" /> is there, unlocked and checked.
	/// </summary>
	private static bool IsChecked(BtnContainer<aBtn> checks, int index)
	{
		var box = checks.Get(index);
		// A locked box counts as unchecked even if its check mark stayed.
		return box != null && !box.isLocked() && box.isChecked();
	}
}
