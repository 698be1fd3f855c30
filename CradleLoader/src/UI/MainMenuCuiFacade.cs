/*
 * Adds title-menu buttons that show and hide a CUI runtime. Every overload ends in
 * AddWindowButton, which wraps show, shown-test and hide callbacks in a MainMenuWindow together
 * with the submit and cancel settings and hands it to CLAPI.MainMenu.AddWindowButton. The
 * overloads differ only in how they find the runtime: lazily by roster name, directly, or from a
 * handler.
 */
using System;
using CradleLoader.Title;
using nel;

namespace CradleLoader.UI;

/// <summary>
/// <c>UIAPI.MainMenu</c>: append one CUI window to the title main menu as a window button.
/// </summary>
public sealed class MainMenuCuiFacade
{
    internal MainMenuCuiFacade()
    {
    }

    /// <summary>
    /// Appends a window button whose window builds lazily through its roster name.
    /// </summary>
    /// <remarks>
    /// The name is checked up front - unregistered is a caller wiring error, never a dormant button.
    /// </remarks>
    /// <example><code>
    /// UIAPI.MainMenu.AddButton("My Mod", "my.mod.guid:settings");
    /// </code></example>
    public void AddButton(
        string name,
        string cuiName,
        int insertIndex = -1,
        string submitLabel = null,
        Action onSubmit = null,
        string cancelLabel = "&&Cancel",
        Action onCancel = null,
        string hint = null)
    {
        if (!CUIManager.IsRegistered(cuiName))
            throw new ArgumentException(CUIManager.NotRegistered(cuiName), nameof(cuiName));
        // cui stays null until the first show fills it, so until then the button reports not shown
        // and hide does nothing.
        CUIRuntime cui = null;
        AddWindowButton(name, () => Cui().Show(), () => cui?.State == CUIState.Shown,
            () => cui?.Hide(), insertIndex, submitLabel, onSubmit, cancelLabel, onCancel, hint);
        CUIRuntime Cui()
        {
            // A cached runtime that has since been destroyed is replaced by a fresh lookup of the
            // same name on the next show.
            if (cui != null && cui.State != CUIState.Destroyed)
                return cui;
            return cui = CUIManager.Get(cuiName);
        }
    }

    /// <summary>
    /// Appends a window button over a caller-owned <see cref="CUIRuntime"/>.
    /// </summary>
    public void AddButton(
        string name,
        CUIRuntime cui,
        int insertIndex = -1,
        string submitLabel = null,
        Action onSubmit = null,
        string cancelLabel = "&&Cancel",
        Action onCancel = null,
        string hint = null)
    {
        if (cui == null) throw new ArgumentNullException(nameof(cui));
        AddWindowButton(name, cui.Show, () => cui.State == CUIState.Shown,
            cui.Hide, insertIndex, submitLabel, onSubmit, cancelLabel, onCancel, hint);
    }

    private static void AddWindowButton(
        string name,
        Action show,
        Func<bool> isShown,
        Action hide,
        int insertIndex,
        string submitLabel,
        Action onSubmit,
        string cancelLabel,
        Action onCancel,
        string hint)
    {
        // An onCancel callback replaces the hide action rather than adding to it.
        MainMenuWindow window = new MainMenuWindow(show, isShown, onCancel ?? hide)
        {
            OnSubmit = submitLabel == null ? null : onSubmit ?? (() => { }),
            SubmitLabel = submitLabel,
            CancelLabel = cancelLabel,
            Hint = hint,
            HideCancelButton = cancelLabel == null,
        };
        CLAPI.MainMenu.AddWindowButton(name, window, insertIndex);
    }

    /// <summary>
    /// Appends a window button for a handler, returning the runtime the button drives.
    /// </summary>
    /// <remarks>
    /// Reuses the handler's live runtime where one exists; otherwise registers the handler, or wraps it in an
    /// unregistered runtime where its name is already registered.
    /// </remarks>
    public CUIRuntime AddButton(
        string name,
        ICUI cui,
        int insertIndex = -1)
    {
        if (cui == null) throw new ArgumentNullException(nameof(cui));
        CUIRuntime existing = CUIRuntime.Of(cui);
        // A live runtime already built for this handler is reused first. Failing that, a name
        // already taken in the registry gets an unregistered runtime of its own; otherwise the
        // handler is registered.
        CUIRuntime runtime = existing != null && existing.State != CUIState.Destroyed
            ? existing
            : UIAPI.Cui.IsRegistered(cui.Name)
                ? new CUIRuntime(cui)
                : UIAPI.Cui.Register(cui);
        AddButton(name, runtime, insertIndex);
        return runtime;
    }
}
