/*
 * Ties the declared settings to the game's settings screen. BeginScreen and EndScreen mark the one
 * screen the loader's additions belong to (its Owner). Append lays each group down on a designer
 * tab as a title row followed by one row per setting: the label, then a control - a button that
 * shows the value and steps it on a click (on/off, the next choice, the next slider or number step,
 * wrapping at the top), or the game's text field for a text setting. Each row is filed with the
 * search filter's record of the tab. Sync rewrites every control from its setting after values
 * changed behind the screen's back (revert, reset, resume), and ShowDescription puts a text in
 * the screen's description block while a row is hovered.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using nel;
using UnityEngine;
using XX;

namespace CradleLoader.Settings.UI;

internal static class CLSettingsScreen
{
	// A setting row, and a group's title row.
	private const float RowHeight = 32f;
	private const float TitleHeight = 30f;

	// The value control's width, right of the label.
	private const float ControlWidth = 220f;

	private const float LabelSize = 16f;
	private const float TitleSize = 18f;

	private const uint TextColor = 0xFF554C4A;

	/// <summary>
	/// One refresh per control built for the owner's screen, run by `Sync`; dropped when another
	/// screen begins or the owner ends.
	/// </summary>
	private static readonly List<Action> refreshers = [];

	/// <summary>The settings screen the loader's additions belong to, or null.</summary>
	internal static UiCFG? Owner { get; private set; }

	/// <summary>A settings screen is being built; it becomes the owner.</summary>
	internal static void BeginScreen(UiCFG cfg)
	{
		Owner = cfg;
		refreshers.Clear();
	}

	/// <summary>
	/// A settings screen is destroyed. True when it was the owner, whose state the caller then
	/// clears; false for any other screen, which leaves everything alone.
	/// </summary>
	internal static bool EndScreen(UiCFG cfg)
	{
		if (Owner == null || !ReferenceEquals(Owner, cfg))
			return false;

		Owner = null;
		refreshers.Clear();
		return true;
	}

	/// <summary>Shows every control's current value again; only for the owner.</summary>
	internal static void Sync(UiCFG cfg)
	{
		if (cfg == null || !ReferenceEquals(Owner, cfg))
			return;

		foreach (var refresh in refreshers)
		{
			try { refresh(); }
			catch (Exception e) { Plugin.Logger.LogWarning($"[CradleLoader.Settings] Could not show a setting's value: {e.Message}"); }
		}
	}

	/// <summary>
	/// Puts <paramref name="text" /> (null: nothing) in the screen's description block; true, so
	/// it serves as a hover callback.
	/// </summary>
	internal static bool ShowDescription(UiCFG cfg, aBtn? button, string? text)
	{
		if (cfg != null)
			ButtonSkinDesc.showDescBlockInner(cfg, text ?? "", 2, false, false, 0.5f, 0.5f);
		return true;
	}

	/// <summary>
	/// Lays the groups down on the record's tab and files their rows with the record; returns the
	/// number of setting rows added.
	/// </summary>
	internal static int Append(UiCFG cfg, SettingsSearchFilter.TabRecorder record, List<SettingGroup> groups)
	{
		var tab = record.Tab;
		var rows = 0;
		foreach (var group in groups)
		{
			var groupRecord = record.OpenGroup(group);
			var title = tab.addP(Paragraph(group.DisplayTitle, TitleSize, tab.use_w, TitleHeight), false);
			groupRecord.Title = SettingsSearchFilter.Strike(title);
			tab.Br();

			foreach (var setting in group.Settings)
			{
				var label = tab.addP(Paragraph(setting.DisplayLabel, LabelSize,
					Mathf.Max(0f, tab.use_w - ControlWidth - Gap(tab)), RowHeight), false);
				var control = AddControl(cfg, tab, setting);
				groupRecord.OpenRow(setting).View = SettingsSearchFilter.Strike(label, control);
				tab.Br();
				rows++;
			}
		}

		return rows;
	}

	// The gap the designer leaves between the label and the control, plus a pixel of slack.
	private static float Gap(Designer tab) => tab.item_margin_x_px + 1f;

	private static DsnDataP Paragraph(string text, float size, float width, float height) =>
		new DsnDataP(string.IsNullOrEmpty(text) ? " " : text, false)
		{
			size = size,
			alignx = ALIGN.LEFT,
			aligny = ALIGNY.MIDDLE,
			Col = MTRX.ColTrnsp,
			TxCol = C32.d2c(TextColor),
			swidth = width,
			sheight = height,
			text_auto_condense = true,
		};

	/// <summary>The row's control; null for a text setting, whose field the search does not lock.</summary>
	private static aBtn? AddControl(UiCFG cfg, Designer tab, SettingDefinition setting)
	{
		if (setting is TextSetting text)
		{
			var field = tab.addInput(new DsnDataInput
			{
				name = setting.RowKey,
				label = "",
				def = text.Value,
				w = ControlWidth,
				h = RowHeight - 6f,
				size = 14,
			});
			field.addChangedDelayFn(new FnFldBindings(changed =>
			{
				text.Value = changed.text;
				return true;
			}));
			refreshers.Add(() =>
			{
				if (field != null && field.text != text.Value)
					field.setValue(text.Value, false, false);
			});
			return null;
		}

		var button = tab.addButtonT<nel.aBtnNel>(new DsnDataButton
		{
			name = setting.RowKey,
			title = setting.RowKey,
			skin_title = ValueText(setting),
			w = ControlWidth,
			h = RowHeight - 4f,
			fnClick = b =>
			{
				Step(setting);
				b.setSkinTitle(ValueText(setting));
				return true;
			},
			fnHover = b => ShowDescription(cfg, b, setting.DisplayDescription),
		});
		refreshers.Add(() =>
		{
			if (button != null)
				button.setSkinTitle(ValueText(setting));
		});
		return button;
	}

	/// <summary>The value as the control shows it.</summary>
	private static string ValueText(SettingDefinition setting)
	{
		switch (setting)
		{
			case ToggleSetting toggle:
				return toggle.DisplayStateLabels[toggle.Value ? 1 : 0];
			case IChoiceSetting choice:
				var choices = choice.DisplayChoices;
				var index = choice.SelectedIndex;
				return choices != null && index >= 0 && index < choices.Length ? choices[index] : "";
			case SliderSetting slider:
				return slider.Value.ToString("0.##", CultureInfo.InvariantCulture);
			default:
				return Convert.ToString(setting.BoxedValue, CultureInfo.InvariantCulture) ?? "";
		}
	}

	/// <summary>One click's change: flip, next choice, or one step up, back to the minimum past the maximum.</summary>
	private static void Step(SettingDefinition setting)
	{
		switch (setting)
		{
			case ToggleSetting toggle:
				toggle.Value = !toggle.Value;
				break;
			case IChoiceSetting choice:
				var count = choice.DisplayChoices?.Length ?? 0;
				if (count > 0)
					choice.SelectedIndex = (choice.SelectedIndex + 1) % count;
				break;
			case SliderSetting slider:
				// Counted in steps from Min, so rounding never drifts off the grid: Min 0.5, Step
				// 0.5 and 2 give 2.5; 16 wraps back to 0.5.
				var steps = Mathf.Round((slider.Value - slider.Min) / slider.Step) + 1f;
				var next = slider.Min + steps * slider.Step;
				slider.Value = next > slider.Max + slider.Step / 2f ? slider.Min : Mathf.Min(next, slider.Max);
				break;
			case IntSetting number:
				var value = number.Value + Math.Max(1, number.Step);
				number.Value = value > number.Max ? number.Min : value;
				break;
		}
	}
}
