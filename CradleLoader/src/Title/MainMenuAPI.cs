/*
 * Keeps the ordered list of title main-menu button keys, starting with the four vanilla ones,
 * together with click callbacks and the custom windows behind some buttons. AddButton and
 * AddWindowButton validate a name and position, then insert the key and its callback. A window
 * button's callback is OpenWindow, which records the open key, switches the title scene to the
 * window's own state id and applies its command bar. While CurrentOpenButton is set,
 * PollOpenWindow watches the window; ReturnToTop, StartGame and QuitGame clear that key along with
 * the suppression state. Current must hold the title scene for any state change to happen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CradleLoader.Errors;
using CradleLoader.Infra;
using nel.title;
using XX;

namespace CradleLoader.Title;

/// <summary>
/// Extends the title main menu with action buttons and buttons that open custom windows.
/// Used on the title main thread.
/// </summary>
public sealed class MainMenuAPI
{
    /// <summary>Names that refer to the vanilla buttons, mapped to their keys.</summary>
    private static readonly Dictionary<string, string> reservedKeyMap = new()
    {
        ["startgame"] = "&&btn_new_game",
        ["continue"] = "&&btn_continue",
        ["settings"] = "&&btn_option",
        ["quit"] = "&&btn_quit",
    };

    /// <summary>Vanilla main menu button keys in order.</summary>
    private static readonly string[] vanillaButtonKeys =
        { "&&btn_new_game", "&&btn_continue", "&&btn_option", "&&btn_quit" };

    /// <summary>Custom buttons can only be inserted at index 2 or later (after new game/continue).</summary>
    private const int FirstInsertableIndex = 2;

    /// <summary>Custom window entry: the window definition plus the title state id assigned to it.</summary>
    private readonly struct WindowEntry(MainMenuWindow window, SceneTitleTemp.STATE state)
    {
        internal MainMenuWindow Window { get; } = window;
        /// <summary>
        /// The state id is fixed when the button is added and never changes for that window.
        /// </summary>
        internal SceneTitleTemp.STATE State { get; } = state;
    }

    /// <summary>
    /// Starts as a copy of the vanilla keys, and the shown code only ever adds to it, so positions
    /// 0 and 1 always stay new game and continue.
    /// </summary>
    private readonly List<string> buttonKeys = [.. vanillaButtonKeys];
    /// <summary>
    /// Has an entry for every custom key, plain or window button; vanilla keys have no callback
    /// here.
    /// </summary>
    private readonly Dictionary<string, Action> callbacks = [];
    /// <summary>Custom window entries by key.</summary>
    private readonly Dictionary<string, WindowEntry> windows = [];
    /// <summary>Next state id for a custom window; counting down from a negative value keeps clear of the game's own states.</summary>
    private int nextStateSeed = -9000;

    internal MainMenuAPI() { }

    /// <summary>Inserts a button into the main menu; <paramref name="onClick"/> runs on the title main thread after selection.
    /// <paramref name="insertIndex"/> is the insertion position counting the vanilla buttons, -1 = append to the end.
    /// When the name is empty, the insert position is outside the usable range or the name is already taken, an error
    /// is recorded and an exception thrown.
    /// </summary>
    public void AddButton(string name, Action onClick, int insertIndex = -1)
    {
        // Checked before validation, so a null callback throws without going through
        // ValidateNewButton.
        if (onClick == null) throw new ArgumentNullException(nameof(onClick));
        var key = this.ValidateNewButton(name, insertIndex);
        this.InsertButton(key, onClick, insertIndex);
    }

    /// <summary>Inserts a button that opens a custom window: selecting it switches the title to a state of its own
    /// and calls <see cref="MainMenuWindow.Open"/>. While the window is open, it is polled every frame; when it
    /// reports closed the menu returns to the top level, and the cancel input calls
    /// <see cref="MainMenuWindow.OnCancel"/>.</summary>
    public void AddWindowButton(string name, MainMenuWindow window, int insertIndex = -1)
    {
        if (window == null) throw new ArgumentNullException(nameof(window));
        var key = this.ValidateNewButton(name, insertIndex);
        // Post-decrement gives the first window button state -9000 and the next one -9001. The
        // entry is stored under the validated key before the button is inserted.
        this.windows.Add(key, new WindowEntry(window, (SceneTitleTemp.STATE)(this.nextStateSeed--)));
        // The callback captures only the key, and OpenWindow looks up the entry when the button is
        // clicked.
        this.InsertButton(key, () => this.OpenWindow(key), insertIndex);
    }

    /// <summary>A reserved name resolves to its vanilla button key; any other name is its own key.</summary>
    private static string ResolveKey(string name) =>
        reservedKeyMap.TryGetValue(name, out var key) ? key : name;

    /// <summary>Validates a new button: name non-empty, insert position within the usable range, key not taken
    /// (on failure, an error is recorded and an exception thrown). Returns the resolved key.</summary>
    private string ValidateNewButton(string name, int insertIndex)
    {
        // Null or empty names fail first, before the range and duplicate checks.
        if (string.IsNullOrEmpty(name)) throw new ArgumentException("Main menu button name cannot be empty", nameof(name));
        // The upper bound is the current count, so with the four vanilla buttons the valid
        // positions are 2 to 4, and 4 acts like appending; after one insertion the bound grows to
        // 5. Every negative value other than -1 is rejected.
        if (insertIndex != -1 && (insertIndex < FirstInsertableIndex || insertIndex > this.buttonKeys.Count))
        {
            var detail = $"Main menu button \"{name}\" has an illegal insert index {insertIndex}; " +
                         $"use -1 to append or {FirstInsertableIndex}..{this.buttonKeys.Count}.";
            ErrorLog.ReportContent(null, "[CradleLoader] " + detail + " The button was not added.");
            throw new ArgumentOutOfRangeException(nameof(insertIndex), insertIndex, detail);
        }
        var key = ResolveKey(name);
        // The duplicate check uses the resolved key. A reserved name maps to a vanilla key that is
        // already in the list, so it is rejected as taken.
        if (this.buttonKeys.Contains(key))
        {
            var detail = $"A main menu button named \"{name}\" already exists.";
            ErrorLog.ReportContent(null, "[CradleLoader] " + detail + " The button was not added.");
            throw new InvalidOperationException(detail);
        }
        return key;
    }

    /// <summary>Inserts a key into the button collection and registers its callback.</summary>
    private void InsertButton(string key, Action onClick, int insertIndex)
    {
        // Validation has already passed, and every key in callbacks is also in buttonKeys, so the
        // Add below cannot meet an existing key.
        if (insertIndex == -1)
            this.buttonKeys.Add(key);
        else
            this.buttonKeys.Insert(insertIndex, key);
        this.callbacks.Add(key, onClick);
    }

    /// <summary>The button key sequence for building the main menu.</summary>
    internal string[] BuildButtonKeys() => [.. this.buttonKeys];

    /// <summary>The callback of a button by key.</summary>
    internal bool TryGetCallback(string key, out Action callback) => this.callbacks.TryGetValue(key, out callback!);

    // =====================================================================
    // Custom window handling.
    // =====================================================================

    /// <summary>The current title scene.</summary>
    internal SceneTitleTemp? Current { get; set; }

    /// <summary>The key of the custom window button whose window is open; null when none is open.</summary>
    internal string? CurrentOpenButton { get; private set; }

    /// <summary>Switches to the window's state, applies its command bar and calls its Open.</summary>
    private void OpenWindow(string key)
    {
        // The indexer would throw for an unknown key, but OpenWindow is only reached through
        // callbacks whose key was put into windows first.
        var entry = this.windows[key];
        this.CurrentOpenButton = key;
        // Suppression left over from an earlier window is cleared before the state change and the
        // command-bar refresh, so the new window starts with its full bar.
        this.commandBarSuppressed = false;
        this.suppressedHint = null;
        this.TrySetState(entry.State);
        this.ApplyCommandBarAndHint();
        entry.Window.Open();
    }

    /// <summary>Per frame while a custom window is open: returns to the top level when the window reports closed,
    /// and forwards the cancel input to the window's cancel handler.</summary>
    internal void PollOpenWindow()
    {
        // Returns quietly when no window is open, and the lookup also skips a key that has no
        // window entry.
        if (this.CurrentOpenButton == null || !this.windows.TryGetValue(this.CurrentOpenButton, out var entry))
            return;
        var window = entry.Window;
        // Copied to a local for the error-context messages passed to Guard.
        var key = this.CurrentOpenButton;
        var holds = CLAPI.Errors.Guard(window.IsOpen, false,
            "checking whether the window of main menu button \"" + key + "\" is open");
        // A false result, whether from IsOpen or the false handed to Guard, sends the title back
        // to the top level and skips the cancel check for this frame.
        if (!holds)
        {
            this.ReturnToTop();
            return;
        }
        // Cancel is forwarded only while the window still reports open. The window's own IsOpen
        // decides when a later poll returns to the top level.
        if (IsCancelInputPressed())
            CLAPI.Errors.Guard(window.OnCancel, "the cancel handler of main menu button \"" + key + "\"");
    }

    /// <summary>Cancel pressed while no text input is focused and no dialog holds the cancel input.</summary>
    private static bool IsCancelInputPressed() =>
        !InputFocus.IsTyping && !global::CradleLoader.UI.CuiDialog.HoldsCancel && XX.IN.isCancelPD();

    /// <summary>Switches the title to its quit state; without a title scene, quits directly.</summary>
    internal void QuitGame()
    {
        this.CurrentOpenButton = null;
        // The direct quit call runs both when no title scene is set and when changeState threw.
        // The open key is cleared either way.
        if (this.Current == null || !this.TrySetState(SceneTitleTemp.STATE.QUIT)) XX.IN.quitGame();
    }

    /// <summary>Switches the title to its game start state. Returns whether the state change was performed; returns
    /// false without clearing the window state when it failed and the title is not already starting the game.</summary>
    internal bool StartGame()
    {
        var started = this.TrySetState(SceneTitleTemp.STATE.GAME);
        // If the change fails but the scene is already in GAME, the window state is still cleared
        // and false is returned. If it fails anywhere else, false is returned and
        // CurrentOpenButton and the suppression state are left as they were.
        if (!started && this.Current is not { state: SceneTitleTemp.STATE.GAME })
            return false;
        this.CurrentOpenButton = null;
        this.commandBarSuppressed = false;
        this.suppressedHint = null;
        return started;
    }

    /// <summary>Closes the custom window state and returns to the main menu top level.</summary>
    internal void ReturnToTop()
    {
        this.CurrentOpenButton = null;
        this.commandBarSuppressed = false;
        this.suppressedHint = null;
        // The cleanup comes before the change, so the window counts as closed even when there is
        // no scene or changeState throws.
        this.TrySetState(SceneTitleTemp.STATE.TOP_LEVEL);
    }

    /// <summary>Returns whether the state change was performed: false without a title scene or when it throws.</summary>
    private bool TrySetState(SceneTitleTemp.STATE state)
    {
        // Exceptions from changeState are logged by message only and reported as false, and each
        // caller picks its own fallback.
        if (this.Current == null) return false;
        try
        {
            this.Current.changeState(state);
            return true;
        }
        catch (Exception e)
        {
            Plugin.Logger.LogWarning($"[CradleLoader] SceneTitleTemp.changeState call failed; ignored: {e.Message}");
            return false;
        }
    }

    // =====================================================================
    // Custom window command bar.
    // =====================================================================

    /// <summary>Suppresses the window's command bar while a subpage owns focus.</summary>
    private bool commandBarSuppressed;
    /// <summary>
    /// Hint shown in place of the bar's sides while suppressed; it may be null.
    /// </summary>
    private string? suppressedHint;

    /// <summary>Clears the command bar sides of the open window, showing only <paramref name="hint"/>.</summary>
    internal void SuppressCommandBar(string? hint)
    {
        // Ignored when no custom window is open.
        if (this.CurrentOpenButton == null) return;
        this.commandBarSuppressed = true;
        this.suppressedHint = hint;
        this.ApplyCommandBarAndHint();
    }

    /// <summary>Restores the open window's command bar after <see cref="SuppressCommandBar"/>.</summary>
    internal void RestoreCommandBar()
    {
        // Does nothing unless suppression is on, and reapplies the bar only while a window is
        // still open.
        if (!this.commandBarSuppressed) return;
        this.commandBarSuppressed = false;
        this.suppressedHint = null;
        if (this.CurrentOpenButton != null) this.ApplyCommandBarAndHint();
    }

    /// <summary>Drives TitleCommandBar per the open window: a submit side when the window has a submit handler,
    /// a cancel side unless hidden, and the window's hint or a default one.</summary>
    private void ApplyCommandBarAndHint()
    {
        // Acts only while the open key maps to a window entry.
        if (this.CurrentOpenButton == null || !this.windows.TryGetValue(this.CurrentOpenButton, out var entry))
            return;
        if (this.commandBarSuppressed)
        {
            // Default sides leave both ends of the bar empty, so only the suppressed hint shows.
            TitleCommandBar.Apply(this.Current!, default, default, this.suppressedHint);
            return;
        }
        var window = entry.Window;
        // A submit side exists only when OnSubmit is set, and its label falls back to the same key
        // as DefaultSubmitLabel.
        var submit = window.OnSubmit != null ? CLAPI.Localization.Text(window.SubmitLabel ?? "&&Submit") : null;
        // HideCancelButton removes only the cancel side of the bar; PollOpenWindow still forwards
        // the cancel input to OnCancel.
        var cancel = window.HideCancelButton ? null : CLAPI.Localization.Text(window.CancelLabel ?? "&&Cancel");
        var submitSide = submit != null ? new TitleCommandBar.Side(submit, window.OnSubmit, true) : default;
        var cancelSide = cancel != null ? new TitleCommandBar.Side(cancel, window.OnCancel, true) : default;
        // A custom hint goes through localization. Without one, the hint is built from the labels,
        // which are already localized.
        var hint = window.Hint != null ? CLAPI.Localization.Text(window.Hint) : DefaultHint(submit, cancel);
        TitleCommandBar.Apply(this.Current!, submitSide, cancelSide, hint);
    }

    /// <summary>Default hint from the submit/cancel labels; a null label leaves its part out.</summary>
    private static string DefaultHint(string? submitText, string? cancelText)
    {
        // With the labels OK and Back, the result is the submit key tag, OK, three spaces, then
        // the cancel key tag and Back. With neither label, it is an empty string.
        var submit = submitText != null ? $"<key submit/> {submitText}   " : "";
        var cancel = cancelText != null ? $"<key cancel/> {cancelText}" : "";
        return submit + cancel;
    }
}

/// <summary>
/// Custom window definition for <see cref="MainMenuAPI.AddWindowButton"/>: the window content is fully provided by the mod.
/// </summary>
public sealed class MainMenuWindow
{
    /// <summary>
    /// Both values match the fallback keys used when the command bar is applied.
    /// </summary>
    internal const string DefaultSubmitLabel = "&&Submit";
    internal const string DefaultCancelLabel = "&&Cancel";

    public MainMenuWindow(Action open, Func<bool> isOpen, Action onCancel)
    {
        // Each required delegate is checked here, so Open, IsOpen and OnCancel are never null
        // after construction.
        this.Open = open ?? throw new ArgumentNullException(nameof(open));
        this.IsOpen = isOpen ?? throw new ArgumentNullException(nameof(isOpen));
        this.OnCancel = onCancel ?? throw new ArgumentNullException(nameof(onCancel));
    }

    /// <summary>Shows the window; invoked on the title thread after the state change.</summary>
    public Action Open { get; }
    /// <summary>Whether the window is still open; checked every frame, returning to the main menu top level when false.</summary>
    public Func<bool> IsOpen { get; }
    /// <summary>Cancel pressed while the window is open; also the cancel side of the command bar.</summary>
    public Action OnCancel { get; }
    /// <summary>Submit side of the command bar; no submit side when null.</summary>
    public Action? OnSubmit { get; set; }
    /// <summary>
    /// Label of the submit side; the default submit label is used when null.
    /// </summary>
    public string? SubmitLabel { get; set; }
    /// <summary>Label of the cancel side; the default cancel label when null.</summary>
    public string? CancelLabel { get; set; }
    /// <summary>Command bar hint; when null a hint is built from the submit/cancel labels.</summary>
    public string? Hint { get; set; }
    /// <summary>
    /// Can be set only inside the loader. When true, the command bar has no cancel side and the
    /// default hint leaves out the cancel part.
    /// </summary>
    internal bool HideCancelButton { get; set; }
}
