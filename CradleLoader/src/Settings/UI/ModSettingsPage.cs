/*
 * Builds and runs a mods page inside the settings window. `Build` groups the settings groups by
 * owner assembly into one `Mod` each, then lays out a hidden page tab holding one panel per mod.
 * Beside it hangs a separate list window with one row per mod and a back button. `Open`, fired by
 * the button `AddOpenButton` adds, saves the settings window's size and place, narrows the window
 * by `shrink` and shows the list; `Close` restores them. Only one panel is awake at a time,
 * swapped by `Show`, which also lights its list row and rewires navigation through `Relink`. All
 * state is static and tied to one `owner`, and `Build` always calls `Forget` first, so a rebuild
 * keeps no old mods or old list window.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using CradleLoader.Infra;
using CradleLoader.Loader;
using CradleLoader.Localization;
using nel;
using UnityEngine;
using XX;

namespace CradleLoader.Settings.UI;

internal static class ModSettingsPage
{
	// The open button's row key, in the settings list.
	private const string OpenButtonName = "plrs_mods";

	// Named tabs and buttons of the page: the list, and the panel shown for the cursor's mod.
	private const string PageName = "plrs_mods_page";
	private const string ListWindowName = "plrs_mods_window";
	private const string ListName = "plrs_mods_list";
	private const string BackButtonName = "plrs_mods_back";
	private const string PanelPrefix = "plrs_mods_panel_";
	private const string ListButtonPrefix = "plrs_mods_btn_";

	// The key the mod's row records are saved under.
	private const string RecordKeyPrefix = "mods/";

	// The open button's width.
	private const float OpenButtonWidth = 246f;

	// One settings row, in pixels.
	private const float OpenButtonLineHeight = 32f;

	// The list window's title row.
	private const float TitleHeight = 30f;

	// The back button's height, a settings row's.
	private const float BackButtonHeight = 32f;

	// The mod list's width, a share of the page's - then clamped, on a narrower or wider UI alike.
	private const float ListWidthRatio = 0.3f;
	private const float ListMinWidth = 170f;
	private const float ListMaxWidth = 230f;

	// One list row tall.
	private const float ListButtonHeight = 30f;

	// Between the list's buttons, and the list's scroll insets.
	private const float ListMargin = 4f;

	// The list window's left and right insets.
	private const float ListWindowMarginLR = 14f;

	// Between the list window and the settings window, when both are on the screen.
	private const float WindowGap = 10f;

	private const int AppearDir = 0;
	private const float AppearLen = 30f;

	// A panel's left and right insets.
	private const float PanelMarginLR = 12f;

	// A panel's scroll insets.
	private const float PanelScrollMargin = 8f;

	// The page's two columns, each in its own stencil.
	private const int PanelStencil = 238;
	private const int ListStencil = 236;

	// The list window's title colour.
	private const uint TextColor = 0xFF554C4A;

	/// <summary>
	/// Filled by `Collect` in settings group order, so index i here matches panel PanelPrefix + i
	/// and list button ListButtonPrefix + i.
	/// </summary>
	private static readonly List<Mod> mods = [];
	/// <summary>
	/// The settings screen the page was built for; `Open`, `Close`, `Run` and `Relink` do nothing
	/// for any other.
	/// </summary>
	private static UiCFG? owner;
	private static Designer? page;

	// The mod the page is showing - one mod's rows at a time.
	private static Mod? shown;
	/// <summary>
	/// Set by `Open`, cleared by `Close` and `Forget`; `Open` returns early while it is set, so the
	/// saved size is never overwritten by the shrunk one.
	/// </summary>
	private static bool open;

	// The host of `family` - its own transform, hung under the settings window's parent.
	private static GameObject? host;

	private static UiBoxDesignerFamily? family;
	private static UiBoxDesigner? window;
	private static aBtn? backButton;

	// How far the settings window shrinks to open room beside the list window.
	private static float shrink;
	/// <summary>
	/// The clamped list width, which with WindowGap gives `shrink`: a 700 px window gives 210,
	/// inside 170..230, so shrink is 220; a 900 px window gives 270, clamped to 230.
	/// </summary>
	private static float listWidth;

	// The settings window's own size and place, restored when the page closes.
	private static float savedW, savedH, savedX, savedY;

	// The tab the page was opened from, switched back to on close.
	private static Designer? returnTo;

	/// <summary>True while the page is open, over the window of <paramref name="cfg" />.</summary>
	internal static bool IsOpen(UiCFG cfg) => open && cfg != null && owner == cfg;

	/// <summary>
	/// Adds the page's open button to <paramref name="tab" /> - filed under the row key
	/// <paramref name="key" /> for the search.
	/// </summary>
	internal static void AddOpenButton(UiCFG cfg, Designer tab, string key)
	{
		// The button goes on a fresh row of the current output designer.
		var dsn = cfg.BxOut;

		// The one string - the open button and its search names.
		var title = CLAPI.Localization.Text("&&cl_settings_mods_page");

		// Clicking calls `Open`, which ignores clicks before `Build`, from another screen or while
		// the page is already open.
		var b = dsn.Br().addButton(new DsnDataButton
		{
			name = OpenButtonName,
			title = OpenButtonName,
			skin_title = Plain(title),
			w = OpenButtonWidth,

			// One row tall per line of the title.
			h = OpenButtonLineHeight * TX.countLine(title),
			fnClick = _ =>
			{
				Open(cfg);

				return true;
			},
			fnHover = b => CLSettingsScreen.ShowDescription(
				cfg, b, CLAPI.Localization.Text("&&cl_settings_mods_page_desc")),
		});
		// The tab's search record counts the button as a match when any settings group matches the
		// query, and views it through a strike on the button.
		SettingsSearchFilter.OpenTab(tab, key).AddItem(AnyModMatches, title).View =
			SettingsSearchFilter.Strike(null, b);
	}

	/// <summary>
	/// Builds the page - one settings panel per installed mod, beside a list window.
	/// </summary>
	internal static void Build(UiCFG cfg)
	{
		// With null, `Forget` clears everything unconditionally, destroying any list window from
		// an earlier build before `owner` is set anew.
		Forget(null);

		owner = cfg;
		// `Collect` appends to `mods`, which `Forget` has just emptied.
		Collect();

		// No mod has a setting - no page either.
		if (mods.Count == 0)
			return;

		var dsn = cfg.BxOut;
		var content = SampleTab(cfg);
		if (dsn == null || content == null)
			return;

		// The list takes 30% of the window's width, clamped; the page gives up that width plus the
		// gap, the same amount `Open` later takes off the window.
		listWidth = Mathf.Clamp(dsn.w * ListWidthRatio, ListMinWidth, ListMaxWidth);
		shrink    = listWidth + WindowGap;

		var pageW = content.swidth_px - shrink;
		// The page gains the tab row's height back, so it is taller than the sampled tab.
		var pageH = content.sheight_px + TabRowHeight(cfg);

		dsn.endTab();
		try { BuildPage(cfg, dsn, pageW, pageH); }

		// All or nothing - a half-built page is closed and hidden before the error goes on.
		catch
		{
			try { dsn.endTab(false, true); Hide(cfg); }
			catch (Exception e) { Plugin.Logger.LogWarning($"[CradleLoader.Settings] Could not hide the half-built mod settings page: {e.Message}"); }
			// The original error goes on to the caller once cleanup has run, even if the cleanup
			// itself failed.
			throw;
		}
	}

	/// <summary>
	/// The page itself, behind `Build`'s all-or-nothing - the page tab, then the list window.
	/// </summary>
	private static void BuildPage(UiCFG cfg, UiBoxDesigner dsn,
		float pageW, float pageH)
	{
		// No margins, so each panel can take the page's whole usable width.
		page = dsn.addTab(PageName, pageW, pageH, pageW, pageH, false);
		page.margin_in_lr    = 0f;
		page.margin_in_tb    = 0f;
		page.item_margin_x_px = 0;
		page.item_margin_y_px = 0;

		page.alignx = ALIGN.NONE;
		page.init();

		var width = page.use_w;
		var rows  = 0;
		// The row count is summed only for the log line below.
		for (var i = 0; i < mods.Count; i++)
			rows += BuildPanel(cfg, mods[i], i, width, pageH);

		dsn.endTab(false, true);

		BuildWindow(cfg, dsn);

		// `Show` skips the mod already shown, so `shown` is cleared to force mods[0] to be
		// applied.
		shown = null;
		Show(mods[0]);
		// Needs both the list buttons from `BuildWindow` and each panel's first row, so it runs
		// after both are built.
		ConnectListToPanels();
		// The page stays hidden until `Open`; `Show` ran with `open` false, so it did no
		// relinking.
		Hide(cfg);

		Plugin.Logger.LogInfo(
			$"[CradleLoader.Settings] Built the mod settings page: {mods.Count} mods, {rows} settings.");

		// A page built while a search is running takes the current query at once.
		if (SettingsSearchFilter.HasQuery)
			SettingsSearchFilter.Refresh();
	}

	/// <summary>One entry per mod - groups sharing an owner assembly belong to the same mod.</summary>
	private static void Collect()
	{
		// Keyed by owner assembly: groups A1, B1, A2 give mods A (A1, A2) and B (B1), in order of
		// first appearance, each named from its first group.
		var byAssembly = new Dictionary<Assembly, Mod>();
		foreach (var group in CLAPI.Settings.Groups)
		{
			if (!byAssembly.TryGetValue(group.OwnerAssembly, out var mod))
			{
				mod = new Mod(NameOf(group));
				byAssembly[group.OwnerAssembly] = mod;
				mods.Add(mod);
			}

			mod.Groups.Add(group);
		}
	}

	/// <summary>
	/// Loader groups take the product name; others take their assembly's module name, falling back
	/// to the group's own title when that is null.
	/// </summary>
	private static string NameOf(SettingGroup group) =>
		group.IsLoaderGroup
			? CLStrings.ProductName
			: ModulesAPI.ModNameOf(group.OwnerAssembly) ?? group.DisplayTitle;

	/// <summary>Builds the mod list window, its own transform hung under the settings window's
	/// parent, its back button bundled into `family` with it.</summary>
	private static void BuildWindow(UiCFG cfg, UiBoxDesigner settings)
	{
		// A sibling of the settings window; `Forget` destroys this object and with it the family
		// component.
		host = IN.CreateGob(settings.transform.parent.gameObject, $"-{ListWindowName}");

		// Same depth as the settings window.
		IN.setZ(host.transform, settings.transform.localPosition.z);

		family = host.AddComponent<UiBoxDesignerFamily>();
		// As tall as the settings window, so the two columns line up.
		window = family.Create(ListWindowName,
			0f, 0f, listWidth, settings.h, -1, AppearLen);

		// The settings window's own frame.
		window.getBox().frametype = settings.getBox().frametype;
		window.use_scroll         = false;

		window.margin_in_lr   = ListWindowMarginLR;
		window.margin_in_tb   = settings.margin_in_tb;
		window.item_margin_x_px = 0;
		window.item_margin_y_px = 8f;
		window.alignx = ALIGN.LEFT;

		window.init();

		// The list window's title row.
		window.addP(new DsnDataP("")
		{
			text = CLAPI.Localization.Text("&&cl_settings_mods_page"),
			size = 18f * (X.ENG_MODE ? .7f : 1f),
			alignx = ALIGN.LEFT,
			aligny = ALIGNY.TOP,
			Col = MTRX.ColTrnsp,
			TxCol = C32.d2c(TextColor),
			swidth = window.use_w,
			sheight = TitleHeight,
			text_auto_condense = true,
			html = false,
		}, false);

		// The list below gets what the column has left after the back button, its row gap and 2
		// px: use_h 400 gives 400 - 32 - 8 - 2 = 358, and never under one 30 px row.
		window.Br();

		// As tall as the column leaves it - at least one row.
		var listH = Math.Max(ListButtonHeight,
			window.use_h - BackButtonHeight - window.item_margin_y_px - 2f);

		var list = window.addTab(ListName, window.use_w, listH, window.use_w, listH, true);

		// Its own stencil.
		list.stencil_ref = ListStencil;
		list.margin_in_lr   = 0f;
		list.margin_in_tb   = 0f;

		list.scrolling_margin_in_lr = ListMargin;
		list.scrolling_margin_in_tb = ListMargin;

		list.item_margin_x_px = 0;
		list.item_margin_y_px = (int)ListMargin;
		list.alignx = ALIGN.LEFT;

		// A single column, the cursor stopping at its ends.
		list.selectable_loop = 0;
		list.use_button_connection = true;
		list.init();

		for (var i = 0; i < mods.Count; i++)
		{
			// Declared inside the loop, so each row's hover and click closures capture their own
			// mod, not the last one.
			var mod = mods[i];

			// Hovering a row shows the mod's panel; clicking it goes into the panel.
			mod.Button = list.addButtonT<nel.aBtnNel>(new DsnDataButton
			{
				name = ListButtonPrefix + i,
				title = ListButtonPrefix + i,
				skin = "row",
				skin_title = Plain(mod.Name),
				w = list.use_w,
				h = ListButtonHeight,
				fnHover = _ =>
				{
					Show(mod);

					return true;
				},
				fnClick = _ =>
				{
					EnterPanel(mod);

					return true;
				},
			});

			// So a search strikes a list row like its panel.
			mod.Strike = SettingsSearchFilter.Strike(null, mod.Button);

			list.Br();
		}

		// Ends the list tab, so the back button lands in the window below the list.
		window.endTab();

		window.Br();
		// The back button closes the page through `Close`, as a cancel press outside a panel does
		// in `Run`.
		var back = Plain(CLAPI.Localization.Text("&&cl_settings_mods_page_back"));
		backButton = window.addButton(new DsnDataButton
		{
			name = BackButtonName,
			title = BackButtonName,
			skin_title = back,
			w = window.use_w,
			h = BackButtonHeight,

			// The settings window's own exit press sound.
			click_snd = "cancel",
			fnClick = _ =>
			{
				Close(cfg);

				return true;
			},
			fnHover = b => CLSettingsScreen.ShowDescription(cfg, b, null),
		});

		// The mod buttons lead down to the back button - and from it back to the top one.
		var first = mods[0].Button;
		var last  = mods[^1].Button;
		if (first != null && last != null && backButton != null)
		{
			// Down from the last row lands on back, and down from back wraps to the first row;
			// with one mod both links join the same button.
			last.setNaviB(backButton);
			backButton.setNaviB(first);
		}

		// Driven through `family`, not `window`, so the tabs inside step with it.
		family.deactivate(true);
	}

	/// <summary>One mod's panel - its settings through `CLSettingsScreen.Append`. Hidden but
	/// full, `Show` swapping them.</summary>
	private static int BuildPanel(UiCFG cfg, Mod mod, int index, float width, float height)
	{
		var dsn = cfg.BxOut;
		// Each panel takes the page's full width and height.
		var panel = page!.addTab(PanelPrefix + index, width, height, width, height, true);

		// Its own stencil.
		panel.stencil_ref    = PanelStencil;
		panel.margin_in_tb   = 0f;
		panel.margin_in_lr   = PanelMarginLR;

		// The settings window's own inter-row spacing.
		panel.item_margin_x_px = dsn.item_margin_x_px;
		panel.item_margin_y_px = dsn.item_margin_y_px;
		panel.scrolling_margin_in_lr = PanelScrollMargin;
		panel.scrolling_margin_in_tb = PanelScrollMargin;

		panel.alignx = ALIGN.NONE;
		panel.selectable_loop = 2;
		panel.use_button_connection = true;
		panel.init();
		mod.Panel = panel;

		// The mod's own search record.
		mod.Record = SettingsSearchFilter.OpenTab(panel, RecordKeyPrefix + mod.Name);
		// The record is opened before `Append`, which receives it, so the rows built below are
		// filed under this mod's panel for the search.
		mod.Record.Title = mod.Name;

		// `Append` returns how many rows it added.
		var rows = CLSettingsScreen.Append(cfg, mod.Record, mod.Groups);

		page.endTab();

		// All panels but the first asleep.
		if (index > 0)
		{
			// Both the row manager's memory and the game object are turned off; `Show` later flips
			// both together for the chosen panel.
			var mem = page.getRowManager().getBlockMemory(panel);
			if (mem != null)
				mem.active = false;
			panel.gameObject.SetActive(false);
		}

		return rows;
	}

	/// <summary>Each list button's right navi target, its panel's first row.</summary>
	private static void ConnectListToPanels()
	{
		foreach (var mod in mods)
		{
			// A mod whose panel has no first button gets no right link.
			var first = mod.Panel?.getBtn(0);
			if (mod.Button != null && first != null)
				mod.Button.setNaviR(first, false, true);
		}
	}

	/// <summary>The settings tab the page's size is taken from.</summary>
	private static Designer? SampleTab(UiCFG cfg) => cfg.CurShowingTab;

	/// <summary>The tab row's height - the page adds it back.</summary>
	private static float TabRowHeight(UiCFG cfg)
	{
		// With no tab row the page gains nothing; otherwise the row's height plus one row gap,
		// e.g. 40 + 6 = 46.
		var sample = cfg.DsTabCR;
		return sample == null ? 0f : sample.sheight_px + cfg.BxOut.item_margin_y_px;
	}

	/// <summary>Hides the showing tab and every inactive settings tab - `Build`'s start state.</summary>
	private static void Hide(UiCFG cfg)
	{
		cfg.fineTabVisibility(cfg.CurShowingTab, false, true, false);
		SettingsTabs.HideInactiveTabs(cfg);
	}

	/// <summary>
	/// Opens the page - the settings window shrinks to make room, and the list window lands
	/// beside it.
	/// </summary>
	private static void Open(UiCFG cfg)
	{
		// The `open` guard keeps a second call from saving the already shrunk width as the
		// window's own.
		if (page == null || window == null || owner != cfg || open || mods.Count == 0)
			return;

		open = true;

		// The settings window's own size and place - restored by `Close`.
		var dsn = cfg.BxOut;
		savedW = dsn.w;
		savedH = dsn.h;
		savedX = dsn.getBox().deperture_x;
		savedY = dsn.getBox().deperture_y;

		cfg.saveCurrentSelectingOnTab();

		// The tab to return to on close.
		returnTo = cfg.CurShowingTab;

		// The tab row takes no left/right input while the page is open.
		if (cfg.RTabCR != null)
			cfg.RTabCR.lr_input = false;

		// Narrower by `shrink` and moved right by half of it, so the left edge moves in by the
		// whole `shrink` and the right edge stays: savedW 700, savedX 0, shrink 220 gives width
		// 480 at x 110.
		Resize(dsn, savedW - shrink, savedX + (shrink / 2f), true);

		cfg.fineTabVisibility(page, false, false, true);

		ButtonSkinDesc.showDescBlockInner(cfg, "", 2, false, false, 0.5f, 0.5f);
		CLSettingsScreen.ShowDescription(cfg, null, null);

		family!.activate();

		// The two columns, centred as a pair in the window's old place.
		window.positionD(savedX - (savedW / 2f) + (listWidth / 2f), savedY, AppearDir, AppearLen);

		// The first mod the search has not filtered away, with its row selected.
		var mod = Preferred();
		// Cleared so `Show` applies the preferred mod even if it was shown before closing, and
		// relinks now that `open` is true.
		shown = null;
		Show(mod);
		mod.Button?.Select();
		IN.clearPushDown();
	}

	/// <summary>
	/// The mod to show, and to select: the one showing, else the first the filter leaves
	/// visible.
	/// </summary>
	private static Mod Preferred()
	{
		// Stays on the mod shown last time if the filter still leaves it; with no query nothing is
		// struck, so this returns at once.
		var current = shown ?? mods[0];
		if (!IsStruck(current))
			return current;

		foreach (var mod in mods)
		{
			if (!IsStruck(mod))
				return mod;
		}

		// Every mod is struck - keep the current one.
		return current;
	}

	/// <summary>
	/// Only a record that exists and did not match counts; a mod without a record is never struck.
	/// </summary>
	private static bool IsStruck(Mod mod)
		=> SettingsSearchFilter.HasQuery && mod.Record is { Matched: false };

	internal static void Close(UiCFG cfg)
	{
		if (!IsOpen(cfg))
			return;

		open = false;

		CLSettingsScreen.ShowDescription(cfg, null, null);

		// Driven through `family`, not `window`, so the tabs inside step with it.
		family?.deactivate(false);

		var dsn = cfg.BxOut;
		// Restores the saved width and place, animated only while the settings window is still
		// active.
		Resize(dsn, savedW, savedX, dsn.isActive());

		// The tab row's left/right input, off in `Open`.
		if (cfg.RTabCR != null)
			cfg.RTabCR.lr_input = true;

		// Falls back to the first category tab when no tab was showing at `Open`.
		cfg.fineTabVisibility(returnTo ?? cfg.ATabCateg[0], true, true, false);
		returnTo = null;
		cfg.showDescTab();
		SettingsTabs.OnFiltered(SettingsSearchFilter.HasQuery);

		IN.clearPushDown();
	}

	/// <summary>Sets the settings window's width and place - animated, or at once.</summary>
	private static void Resize(UiBoxDesigner box, float width, float x, bool animate)
	{
		if (animate)
		{
			// Height always returns to savedH; only width and x differ between calls.
			box.WHanim(width, savedH);
			box.position(x, savedY);
		}
		else
		{
			box.WH(width, savedH);
			box.posSetA(x, savedY, x, savedY);
		}

		box.rowRemakeCheck();
	}

	/// <summary>
	/// The page's per-frame hook - back from a panel row returns to its list button, back
	/// anywhere else closes the page.
	/// </summary>
	internal static bool Run(UiCFG cfg)
	{
		// False when the page is not open on this screen or the screen is not in its normal state;
		// otherwise the page takes the frame.
		if (!IsOpen(cfg) || cfg.ui_state != UiCFG.STATE.NORMAL)
			return false;

		// Without a cancel press, or while a key setter or text field has focus, the frame is
		// taken but nothing happens.
		if (!IN.isCancel() || CtSetter.hasFocus() || InputFocus.IsTyping) return true;

		SND.Ui.play("cancel");

		// Cancel on a row inside the shown panel sends the cursor back to that mod's list row;
		// anywhere else, or with nothing selected, the page closes.
		var btn = aBtn.PreSelected;
		var panel = shown?.Panel;

		if (panel == null || btn == null || !panel.isContainElement(btn) || shown?.Button == null)
		{
			Close(cfg);
		}
		else
		{
			shown!.Button!.Select(true);
			IN.clearPushDown();
		}

		return true;
	}

	/// <summary>
	/// Shows <paramref name="mod" />'s panel and lights its row; every other panel sleeps.
	/// </summary>
	private static void Show(Mod mod)
	{
		// Skips the mod already shown, which is why callers clear `shown` to force a refresh.
		if (mod == null || page == null || mod == shown)
			return;

		shown = mod;
		var row = page.getRowManager();
		foreach (var other in mods)
		{
			var current = other == mod;
			if (other.Panel != null)
			{
				var mem = row.getBlockMemory(other.Panel);
				if (mem != null)
					mem.active = current;

				// The game object is only toggled when its state differs.
				if (other.Panel.gameObject.activeSelf != current)
					other.Panel.gameObject.SetActive(current);
			}

			if (other.Button != null)
			{
				// Only the shown mod's row stays lit.
				if (other.Button.Skin is nel.ButtonSkinNelUi skin)
					skin.hilighted = current;
			}
		}

		page.rowRemakeCheck();

		// Navigation is rewired only while the page is open; before that, `Relink` would not find
		// the page showing.
		if (open && owner != null)
			Relink(owner);
	}

	/// <summary>
	/// Rewires the page's navigation while it is showing - the shown panel's rows down to the
	/// submission row.
	/// </summary>
	internal static bool Relink(UiCFG cfg)
	{
		// Acts only while the page is its owner's showing tab; false tells the caller nothing was
		// rewired.
		if (page == null || owner != cfg || cfg.CurShowingTab != page)
			return false;

		cfg.fineEnable();
		cfg.BxOut.fineNaviConnection();

		var panel = shown?.Panel;
		if (panel == null)
			return true;

		panel.fineNaviConnection();
		// When the screen has a submission row, the shown panel's rows are joined to it
		// vertically.
		if (cfg.DsSubmittion != null)
			panel.ConnectVertical(cfg.DsSubmittion, true, true, true);

		return true;
	}

	/// <summary>Shows <paramref name="mod" />'s panel and selects its first setting.</summary>
	private static void EnterPanel(Mod mod)
	{
		Show(mod);

		// A panel with no rows leaves the cursor where it was.
		if (mod.Panel?.getBtn(0) is { } btn)
			btn.Select();
	}

	/// <summary>True when <paramref name="tokens" /> match any settings group.</summary>
	private static bool AnyModMatches(string[] tokens)
	{
		// Checks every group, the loader's included, so the open button matches if any of them
		// matches.
		foreach (var group in CLAPI.Settings.Groups)
		{
			if (SettingsSearchFilter.Matches(group, NameOf(group), tokens))
				return true;
		}

		return false;
	}

	/// <summary>
	/// The search filter's hook: strike the mod rows the filter emptied, and show a panel that
	/// still holds a match.
	/// </summary>
	internal static void OnFiltered(bool querying)
	{
		// A row is struck only while a query runs and its record found nothing; with no query
		// every strike is cleared.
		foreach (var mod in mods)
			mod.Strike?.Set(querying && mod.Record is { Matched: false });

		// Only after a mod has been shown; moves off a panel the query emptied, and `Show` does
		// nothing if the preferred mod is already shown.
		if (shown != null)
			Show(Preferred());
	}

	/// <summary>Closes the page before the settings screen deactivates.</summary>
	internal static void BeforeDeactivate(UiCFG cfg) => Close(cfg);

	/// <summary>Drops the page's state; no-op on a UI other than the page's owner.</summary>
	internal static void Forget(UiCFG? cfg = null)
	{
		// Null always clears; a given screen clears only the page it owns.
		if (cfg != null && owner != cfg)
			return;

		mods.Clear();
		owner = null;
		page = null;
		shown = null;
		open = false;
		backButton = null;
		window = null;
		family = null;
		if (host != null)
			UnityEngine.Object.Destroy(host);
		host  = null;
		returnTo = null;
	}

	/// <summary>
	/// <paramref name="text" /> with markup marks removed.
	/// </summary>
	private static string Plain(string? text) => string.IsNullOrEmpty(text) ? "" : text.Replace("<", "");

	/// <summary>One mod's panel in the page: its groups and the row it lists under.</summary>
	private sealed class Mod(string name)
	{
		/// <summary>
		/// Button, Panel, Record and Strike start null and are filled during `Build`; each use
		/// checks them first.
		/// </summary>
		internal string Name { get; } = name;
		internal List<SettingGroup> Groups { get; } = [];
		internal aBtn? Button { get; set; }
		internal Designer? Panel { get; set; }

		// Its panel's record in the search filter, and the strike over its list row.
		internal SettingsSearchFilter.TabRecorder? Record { get; set; }
		internal SettingsSearchFilter.Strikeable? Strike { get; set; }
	}
}
