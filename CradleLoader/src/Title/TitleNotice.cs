/*
 * Builds each title notice as its own Designer page under a host object parented to the title
 * scene, placed in front of the layout and faded in. TitleOverlays gates every notice in
 * precedence order; the first pending one builds its page once, and every other one is hidden. A
 * build runs BuildContent, measures the result to centre it vertically, adds extras, activates the
 * page and selects the returned button. AdvanceFade, run each rendered frame, raises the alpha to
 * full and calls the frame hook. Close, Hide and failed builds all end in Teardown.
 */
using System;
using CradleLoader.Localization;
using nel.title;
using UnityEngine;
using XX;

namespace CradleLoader.Title
{
	/// <summary>
	/// One full screen page CradleLoader shows on top of the finished title layout. It owns its own
	/// XX Designer page (not a cell of the game's list), so its buttons are the game's normal buttons
	/// with the game's navigation, key hints and cursor.
	/// </summary>
	internal abstract class TitleNotice
	{
		/// <summary>
		/// This is the least gap kept on each side of the column; ContentWidth is clipped to honour
		/// it.
		/// </summary>
		private const float ContentMinSideMargin = 40f;
		private const float OverlayZ = -3f;          // In front of the z=0 layout.
		private const float FadeSeconds = 0.22f;
		private const uint BackdropColor = 0xF0000000u;
		private static readonly Color32 BorderColor = C32.d2c(0xDD000000u);

		private GameObject host;
		private float fade;
		/// <summary>
		/// Set when a build throws and never cleared, so a failed notice stays skipped for this
		/// instance and lower notices get their turn.
		/// </summary>
		private bool buildFailed;

		/// <summary>Name of the overlay's host game object (its page lives under it).</summary>
		protected abstract string HostName { get; }

		/// <summary>Width of the content column, later shrunk to fit the screen with margins.</summary>
		protected abstract float ContentWidth { get; }

		/// <summary>Whether this notice is waiting to be shown.</summary>
		protected abstract bool IsPending { get; }

		/// <summary>
		/// Builds the page's content with the page-building helpers below and returns the button the
		/// cursor is placed on.
		/// </summary>
		protected abstract aBtn BuildContent();

		/// <summary>The overlay's page; valid inside BuildContent and while the notice is shown.</summary>
		protected Designer Page { get; private set; }

		/// <summary>The title scene the page is built on.</summary>
		protected SceneTitleTemp Scene { get; private set; }

		/// <summary>Gap in pixels between the items of the page.</summary>
		protected virtual float RowGap
		{
			get { return 0f; }
		}

		/// <summary>Line spacing of the page's paragraphs.</summary>
		protected virtual float LineSpacing
		{
			get { return 1.15f; }
		}

		/// <summary>Adds the notice's extras after the page has been sized.</summary>
		protected virtual void BuildExtras()
		{
		}

		/// <summary>Called once per rendered frame while the page is shown.</summary>
		protected virtual void OnFrame()
		{
		}

		/// <summary>Lets a notice drive an extra of its own from the page fade.</summary>
		protected virtual void OnAlpha(float alpha)
		{
		}

		/// <summary>Releases whatever BuildContent acquired.</summary>
		protected virtual void OnTeardown()
		{
		}

		/// <summary>
		/// Brings the page up while this notice is pending. False when it is not pending or its page
		/// failed to build, which keeps the title scene's normal keys.
		/// </summary>
		internal bool Gate(SceneTitleTemp scene)
		{
			if (!IsPending)
				return false;
			// A non-null Page means the page is already up, so repeated gating does not rebuild
			// it.
			if (!this.buildFailed && this.Page == null && !this.TryBuild(scene))
				this.buildFailed = true;
			return this.buildFailed == false;
		}

		/// <summary>Fades the page in and runs its per-frame hook.</summary>
		internal void AdvanceFade(float deltaSeconds)
		{
			if (this.Page == null)
				return;
			if (this.fade < 1f)
			{
				// Example: at 60 fps each step adds 0.0167 / 0.22 ≈ 0.076, so full alpha comes
				// after about 14 frames; Min keeps the value from passing 1.
				this.fade = Mathf.Min(1f, this.fade + deltaSeconds / FadeSeconds);
				this.SetAlpha(this.fade);
			}
			this.OnFrame();
		}

		/// <summary>Closes the page right away.</summary>
		internal void Hide()
		{
			this.Teardown();
		}

		/// <summary>Closes the page.</summary>
		protected void Close()
		{
			this.Teardown();
		}

		/// <summary>Rebuilds the page from scratch (after a change that resizes it), keeping its fade.</summary>
		protected void Rebuild()
		{
			var scene = this.Scene;
			// Teardown resets fade to 0, so the fade is saved first and restored once the new page
			// is built; if the rebuild fails the page stays closed.
			var fade = this.fade;
			this.Teardown();
			if (scene != null && this.TryBuild(scene))
			{
				this.fade = fade;
				this.SetAlpha(fade);
			}
		}

		private bool TryBuild(SceneTitleTemp scene)
		{
			try
			{
				this.Build(scene);
				return true;
			}
			catch (Exception ex)
			{
				CLAPI.Errors.Report(ex, "building the title-screen page " + this.HostName);
				// Removes whatever part of the page was built before the throw.
				this.Teardown();
				return false;
			}
		}

		private void Build(SceneTitleTemp scene)
		{
			this.Scene = scene;
			var screenW = IN.wh * 2f;
			var screenH = IN.hh * 2f;
			// The column keeps its margins when the screen is narrower.
			var columnW = Mathf.Min(ContentWidth, screenW - 2f * ContentMinSideMargin);
			this.host = IN.CreateGob(scene.gameObject, HostName, false);
			IN.setZ(this.host.transform, OverlayZ);
			var page = this.Page = this.host.AddComponent<Designer>();
			page.Smallest();
			page.WH(screenW, screenH);
			page.bgcol = C32.d2c(BackdropColor);
			// The lr margins center the column; the top margin is set below once the content is
			// measured, so the block is vertically centered.
			page.margin_in_lr = (screenW - columnW) / 2f;
			page.alignx = ALIGN.LEFT;
			page.item_margin_y_px = RowGap;
			page.margin_in_tb = 0f;
			// The first init lays the page out with no top margin, so maxh_pixel measures the
			// content alone.
			page.init();
			var target = this.BuildContent();
			// Example: content 400 pixels tall on a 600-pixel screen gets a 100-pixel top margin;
			// content taller than the screen gets 0 and starts at the top.
			page.margin_in_tb = Mathf.Max(0f, (screenH - page.maxh_pixel) / 2f);
			page.init();  // Re-anchor the finished block at the measured top margin.
			this.BuildExtras();
			page.activate();
			if (target != null)
				target.Select(true);
			this.fade = 0f;
			// The page starts fully transparent, and AdvanceFade brings it up.
			this.SetAlpha(0f);
			IN.clearPushDown(true);  // A key held in the previous screen must not press a page button.
		}

		private void SetAlpha(float alpha)
		{
			this.Page.alpha = alpha;
			this.OnAlpha(alpha);
		}

		private void Teardown()
		{
			// This runs even when nothing was built, because TitleOverlays hides every notice it
			// does not show on each gate, so OnTeardown overrides must tolerate being called with
			// nothing acquired.
			this.OnTeardown();
			this.Page = null;
			this.fade = 0f;
			if (this.host != null)
			{
				UnityEngine.Object.Destroy(this.host);
				this.host = null;
			}
		}

		/// <summary>
		/// Adds a word-wrapped paragraph (`bold` outlines it with a border). `hint` reads the text as
		/// markup, for the key-hint tags; it only styles intact literals, so never pass user text
		/// that could break the markup.
		/// </summary>
		protected void Paragraph(string text, float size, Color32 color, float height = 0f, bool bold = false, bool hint = false, MFont font = null)
		{
			// Null text becomes an empty paragraph instead of failing.
			var d = new DsnDataP(text ?? "", hint);
			d.size = size;
			d.alignx = ALIGN.LEFT;
			d.aligny = ALIGNY.TOP;
			d.TxCol = color;
			d.TxBorderCol = bold ? BorderColor : default(Color32);
			d.TargetFont = font ?? TX.getDefaultFont();
			d.swidth = this.Page.use_w;
			d.sheight = height;  // 0: one game-sized row per visual line (wrapped inside the label).
			d.text_auto_wrap = true;
			d.lineSpacing = LineSpacing;
			d.do_not_error_unknown_tag = true;
			this.Page.addP(d, false);
			this.Page.Br();
		}

		/// <summary>Adds a blank row the width of the page.</summary>
		protected void Spacer(float height)
		{
			this.Page.addP(new DsnDataP("", false) { swidth = this.Page.use_w, sheight = height }, false);
			this.Page.Br();
		}

		/// <summary>
		/// Adds a button the game's way (its skin, hover and pointer handling) that runs `onClick`.
		/// </summary>
		protected aBtn Button(string name, string title, float width, float height, Action onClick)
		{
			var page = this.Page;
			var data = new DsnDataButton();
			data.name = name;
			data.skin = "normal_dark";
			data.title = title;
			data.w = width;
			data.h = height;
			// The callback's outcome is ignored; the button is always told true.
			data.fnClick = _ => { onClick(); return true; };
			var button = page.addButtonT<nel.aBtnNel>(data);
			this.Page.Br();
			return button;
		}

		/// <summary>Resolves a CradleLoader-embedded string (current culture, English fallback) for the page.</summary>
		protected static string Text(string key, string locale = null)
		{
			return CLAPI.Localization.Builtin(key, locale);
		}

		protected static string Clip(string text, int max)
		{
			// Example: Clip("abcdef", 3) gives "abc…", four characters, because the ellipsis is
			// added after the cut; null and empty text come back unchanged.
			return (!string.IsNullOrEmpty(text) && text.Length > max) ? text.Substring(0, max) + "…" : text;
		}
	}

	/// <summary>
	/// The notices shown above the title's content, one at a time: the first pending one in
	/// precedence order is shown and every other one is closed.
	/// </summary>
	internal static class TitleOverlays
	{
		// Evaluation order is the precedence order: CradleLoader's modded-environment warning, mod
		// load issues, the errors of this run, then the update notice.
		private static readonly TitleNotice[] all = new TitleNotice[]
		{
			CLModWarning.Instance,
			CLModLoadNotice.Instance,
			CLErrorNotice.Instance,
			CLUpdateNotice.Instance,
		};

		internal static bool IsShowing { get; private set; }

		/// <summary>Gates the notices in precedence order and hides every other instance. Returns whether one is showing.</summary>
		internal static bool Gate(SceneTitleTemp scene)
		{
			TitleNotice shown = null;
			foreach (var notice in all)
			{
				if (notice.Gate(scene))
				{
					shown = notice;
					break;
				}
			}
			foreach (var notice in all)
			{
				// This also closes a page that was up but lost its place, such as a lower notice
				// once a higher one becomes pending.
				if (!ReferenceEquals(notice, shown))
					notice.Hide();
			}
			IsShowing = shown != null;
			return IsShowing;
		}

		/// <summary>Fades the gated pages in; call once per rendered title frame.</summary>
		internal static void AdvanceFade(float deltaSeconds)
		{
			// Notices without a page return at once, so in effect only the shown one advances.
			foreach (var notice in all)
				notice.AdvanceFade(deltaSeconds);
		}
	}
}
