/*
 * Shows the mod-environment warning page until it is acknowledged, either in this session or
 * through a boolean that ResolveEntry binds lazily in a config file under the config directory.
 * BuildContent draws every paragraph and button in the previewed language, chosen by the language
 * index that InitialLanguage sets first. SwitchLanguage is driven by the bottom row built in
 * BuildExtras or by the arrow keys polled in OnFrame; it wraps that index and rebuilds. OnAlpha
 * and OnTeardown fade and destroy the row along with the page. Confirm sets the session flag,
 * closes, and only then tries to save the config.
 */
using System;
using System.IO;
using BepInEx.Configuration;
using CradleLoader.Localization;
using UnityEngine;
using XX;

namespace CradleLoader.Title;

/// <summary>
/// The mod environment warning page shown on the title screen until it is acknowledged: it lists the known
/// failure modes, points to the issue tracker and links the official rules on modifying the game program.
/// The acknowledged state is persisted in a local config; deleting Config/_cl_notice.cfg or changing the value to
/// false makes it appear next time.
/// The page language can be switched on the page; this is a preview of the page only and is not persisted.
/// </summary>
internal sealed class CLModWarning : TitleNotice
{
    internal static readonly CLModWarning Instance = new();

    /// <summary>
    /// Holds the file name only; ResolveEntry joins it with the config directory.
    /// </summary>
    private const string ConfigFileName = "_cl_notice.cfg";

    /// <summary>Preview languages in cycling order: localization key suffix plus the body font size.</summary>
    private static readonly (string Suffix, float Size)[] Languages =
        { ("en", 15f), ("zh-cn", 16f), ("zh-tc", 16f), ("_", 15.5f) };

    /// <summary>Language toggle button width/height/edge margin.</summary>
    private const float LangButtonW = 90f;
    private const float LangButtonH = 26f;
    private const float LangMarginX = 32f;
    /// <summary>
    /// Horizontal gap between the two toggle buttons inside the row's designer.
    /// </summary>
    private const float LangButtonGapX = 20f;
    /// <summary>Offset of the language toggle row from the bottom edge.</summary>
    private const float LangMarginY = 64f;
    private static readonly UnityEngine.Color32 HeadingColor = new(255, 255, 255, 255);
    private static readonly UnityEngine.Color32 BodyColor = new(220, 220, 220, 255);
    private static readonly UnityEngine.Color32 HintColor = new(200, 200, 200, 255);
    private static readonly UnityEngine.Color32 NoticeColor = new(196, 196, 196, 255);

    /// <summary>
    /// Stays null until ResolveEntry runs, and stays null for good when the config file could not
    /// be opened.
    /// </summary>
    private ConfigEntry<bool>? acknowledged;
    /// <summary>
    /// Set before the file is opened, so every later ResolveEntry call returns the cached result,
    /// success or failure, without touching the file again.
    /// </summary>
    private bool configResolved;
    /// <summary>
    /// In-memory acknowledgement that hides the page for the rest of the run, even when the config
    /// value could not be saved.
    /// </summary>
    private bool sessionAcknowledged;

    /// <summary>The language toggle row and its host.</summary>
    private GameObject? langHost;
    private Designer? langDesigner;
    /// <summary>The language currently shown (index into <see cref="Languages"/>), initialized on the first build.</summary>
    private int language = -1;
    private CLModWarning() {}

    protected override string HostName => "-cl_mod_warning";
    /// <summary>Entire page width.</summary>
    protected override float ContentWidth => 960f;
    /// <summary>Slightly larger interval between paragraphs.</summary>
    protected override float RowGap => 22f;
    /// <summary>Slightly larger line spacing within the same paragraph.</summary>
    protected override float LineSpacing => 1.2f;

    /// <summary>Shown until acknowledged in this session or in the persisted config; shown as well when the config cannot be read.</summary>
    protected override bool IsPending => !sessionAcknowledged && ResolveEntry()?.Value != true;

    protected override aBtn BuildContent()
    {
        // Only the first build reads the locale. Later rebuilds keep the previewed index, so a
        // switched language survives Rebuild.
        if (this.language < 0) this.language = InitialLanguage();
        var lang = Languages[this.language];
        var suffix = lang.Suffix;
        var size = lang.Size;
        // Looked up from the previewed suffix, so the paragraphs use that language's font family
        // rather than the current locale's.
        var font = FontOf(suffix);
        Paragraph(Text("&&cl_notice_warning_heading", suffix), 20f, HeadingColor, 0f, bold: true, font: font);
        // The localized body takes the issue-tracker address as its format argument, and its font
        // size comes from the Languages entry.
        Paragraph(string.Format(Text("&&cl_notice_warning_body", suffix), "https://github.com/SELVIVO/CradleLoader/issues"), size, BodyColor, 0f,
            bold: false, hint: false, font: font);
        Paragraph(Text("&&cl_notice_warning_disclaimer", suffix) + "\nhttps://docs.nanamehacha.dev/en/alice_in_cradle/license/game_program_modifying_limitation", 13.5f, NoticeColor, 0f,
            bold: false, hint: false, font: font);
        Button("cl_warning_guidelines", Text("&&cl_notice_warning_guidelines", suffix), 340f, 30f, OpenGuidelines);
        // Only the confirm button is returned from BuildContent; the guidelines button above it is
        // not.
        var confirm = Button("cl_warning_confirm", Text("&&cl_notice_warning_confirm", suffix), 400f, 38f, this.Confirm);
        Paragraph(Text("&&cl_notice_warning_hint", suffix), 13f, HintColor, 0f, bold: true, hint: true, font: font);
        return confirm;
    }

    /// <summary>Row of previous/next language buttons, each labeled in the language it switches to.</summary>
    protected override void BuildExtras()
    {
        // The row is exactly as wide as its contents: two LangButtonW buttons of 90 plus one
        // LangButtonGapX of 20 make 200.
        const float langW = 200f;
        this.langHost = IN.CreateGob(this.Scene.gameObject, "-cl_mod_warning_lang", false);
        this.langDesigner = this.langHost.AddComponent<Designer>();
        this.langDesigner.Smallest();
        this.langDesigner.WH(langW, LangButtonH);
        this.langDesigner.alignx = ALIGN.LEFT;
        this.langDesigner.item_margin_x_px = LangButtonGapX;
        this.langDesigner.init();
        this.AddLangButton("cl_warning_lang_prev", -1);
        this.AddLangButton("cl_warning_lang_next", +1);
        // Both buttons are added between init and activate, after the designer's size, alignment
        // and margin are set.
        this.langDesigner.activate();
        // Pinned to the bottom right of the screen.
        IN.PosP(this.langHost.transform, IN.wh - LangMarginX - langW / 2f, -IN.hh + LangMarginY + 13f, -3f);
    }

    private void AddLangButton(string name, int step)
    {
        // Each label names the language the button leads to, computed when the button is created.
        // With English at index 0, prev is labeled from index 3 and next from index 1.
        var dsn = new DsnDataButton { name = name, skin = "normal_dark",
            title = Text("&&cl_notice_warning_self_label", Languages[Wrap(this.language + step)].Suffix),
            w = LangButtonW, h = LangButtonH,
            fnClick = _ => { this.SwitchLanguage(step); return true; } };
        // The null-forgiving operator holds because BuildExtras assigns langDesigner before either
        // AddLangButton call.
        this.langDesigner!.addButtonT<nel.aBtnNel>(dsn);
    }
    /// <summary>
    /// Right is checked first and returns. When both keys register in one frame, the page steps
    /// forward once instead of stepping twice and ending where it started.
    /// </summary>
    protected override void OnFrame()
    {
        // On-page language switch (preview only), cycling with the right/left keys.
        if (IN.isRP(1)) { this.SwitchLanguage(+1); return; }
        if (IN.isLP(1)) { this.SwitchLanguage(-1); }
    }

    protected override void OnAlpha(float alpha)
    {
        // Fade the language toggle row together with the page.
        if (this.langDesigner != null) this.langDesigner.alpha = alpha;
    }

    protected override void OnTeardown()
    {
        // Destroy the language toggle row together with the page.
        this.langDesigner = null;
        // Both references are cleared, so OnAlpha, which tests langDesigner for null, skips the
        // destroyed row.
        if (this.langHost != null) { UnityEngine.Object.Destroy(this.langHost); this.langHost = null; }
    }

    private void SwitchLanguage(int step)
    {
        // Preview only: rebuild the page in the selected language.
        this.language = Wrap(this.language + step);
        // The new index lives only in this field, so the next launch starts again from
        // InitialLanguage.
        Rebuild();
    }

    /// <summary>
    /// The array length is added before the modulo so a negative step wraps: Wrap(-1) is 3 and
    /// Wrap(4) is 0. This covers the single steps used here, where index plus 4 is never negative.
    /// </summary>
    private static int Wrap(int index) => (index + Languages.Length) % Languages.Length;

    /// <summary>Language for the page when first built: follows the current Chinese/Japanese locale; otherwise English.</summary>
    private static int InitialLanguage()
    {
        var l = Locales.Current;
        // The exact traditional-Chinese match must run before the zh prefix test, because that
        // locale also starts with zh. For example, zh-TC gives 2, zh-cn gives 1, ja gives 3, and a
        // null locale gives 0.
        if (string.Equals(l, "zh-tc", System.StringComparison.OrdinalIgnoreCase)) return 2;
        if (l != null && l.StartsWith("zh", System.StringComparison.OrdinalIgnoreCase)) return 1;
        if (l == "_" || l?.StartsWith("ja", System.StringComparison.OrdinalIgnoreCase) == true) return 3;
        return 0;
    }

    /// <summary>
    /// The default font of the previewed language family; falls back to the current language's default font when
    /// that family is unavailable.
    /// </summary>
    private static MFont FontOf(string family)
    {
        try
        {
            // A missing family and an exception from the lookup both end at the current language's
            // default font.
            var f = TX.getFamilyByName(family)?.getDefaultFont();
            if (f != null) return f;
        }
        catch (Exception e) { Plugin.Logger.LogWarning($"[CradleLoader] Failed to get the font for language family {family}; using the current language's font: {e.Message}"); }
        return TX.getDefaultFont();
    }

    private static void OpenGuidelines()
    {
        // Only opens the browser; failures are logged.
        try { UnityEngine.Application.OpenURL("https://docs.nanamehacha.dev/en/alice_in_cradle/license/game_program_modifying_limitation"); }
        catch (Exception e) { Plugin.Logger.LogWarning($"[CradleLoader] Failed to open the official rules page: {e.Message}"); }
    }

    /// <summary>Closes the page and persists the acknowledged state.</summary>
    private void Confirm()
    {
        sessionAcknowledged = true;
        Close();

        // The page is already dismissed for the session before this save, so a failed save only
        // loses persistence. A null entry from ResolveEntry skips the save without logging.
        try { var entry = ResolveEntry(); if (entry != null) { entry.Value = true; entry.ConfigFile.Save(); } }
        catch (Exception e) { Plugin.Logger.LogWarning($"[CradleLoader] Could not save the acknowledged state of the mod warning page: {e.Message}"); }
    }

    /// <summary>
    /// Binds <c>[Notice] ModEnvironmentWarningAcknowledged</c> in _cl_notice.cfg in the config directory, once.
    /// If the config file cannot be opened, returns null, meaning the page is shown.
    /// </summary>
    private ConfigEntry<bool>? ResolveEntry()
    {
        if (this.configResolved) return this.acknowledged;
        this.configResolved = true;
        try
        {
            Directory.CreateDirectory(CLAPI.Paths.ConfigDir);
            // saveOnInit has BepInEx write the file when it is opened, and Bind gives the flag a
            // default of false when the key is absent.
            var file = new ConfigFile(Path.Combine(CLAPI.Paths.ConfigDir, ConfigFileName), saveOnInit: true);
            this.acknowledged = file.Bind("Notice", "ModEnvironmentWarningAcknowledged", false,
                "Whether the player has acknowledged the mod environment warning page on the title screen. Setting it back to false (or deleting this file) makes it appear again.");
        }
        catch (Exception e)
        {
            // Logs the full exception. The null returned below makes IsPending treat the page as
            // not acknowledged.
            Plugin.Logger.LogError($"[CradleLoader] Failed to open {ConfigFileName}; the mod warning page will show again next time: {e}");
            this.acknowledged = null;
        }
        return this.acknowledged;
    }
}
