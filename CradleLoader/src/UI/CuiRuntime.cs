/*
 * Owns one mod window's lifecycle. It stays Unbuilt until the first Show builds a host GameObject,
 * a UiBoxDesignerFamily and the handler's window; Show and Hide then switch the family on and off,
 * while Rebuild and Destroy tear it down. Every state change calls RefreshUiInput, so the shared
 * FlgUiUse entry is held exactly while the window is shown and flagged. Show and Focus restack
 * shown hosts by z. Static tables map handlers to runtimes and keep weak references, so a language
 * change can rebuild every built window.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using XX;

namespace CradleLoader.UI;

/// <summary>
/// One registered CradleLoader UI (CUI) window and everything built for it: the <see cref="Handler"/>'s own
/// controls and the host that owns them.
/// </summary>
/// <remarks>
/// Registration builds nothing; the first <see cref="Show"/> does. <see cref="Rebuild"/> reconstructs the
/// controls of a shown window in place.
/// </remarks>
public class CUIRuntime
{
    /// <summary>
    /// host, family and window are all set by Build and all cleared together by Teardown.
    /// </summary>
    private GameObject host;
    private nel.UiBoxDesignerFamily family;
    private nel.UiBoxDesigner window;
    private bool holdsUiInput;

    /// <summary>
    /// The handler this runtime was built for.
    /// </summary>
    public ICUI Handler { get; }

    /// <summary>
    /// Where in the window lifecycle this runtime currently is.
    /// </summary>
    public CUIState State { get; private set; }

    /// <summary>
    /// The window panel this runtime built, <c>null</c> until first shown.
    /// </summary>
    internal nel.UiBoxDesigner Window => window;

    /// <summary>
    /// Whether this window raises the game's UI input flag while it is shown.
    /// </summary>
    public bool HoldsUiInput
    {
        get => holdsUiInput;
        set
        {
            holdsUiInput = value;
            // The change applies at once: setting it while shown takes or releases the flag
            // immediately.
            RefreshUiInput();
        }
    }

    // The z offset between stacked window hosts, and how many of the frontmost keep distinct offsets.
    private const float StackStep = .06f;
    private const int StackSlots = 4;

    // Shown windows, frontmost last.
    private static readonly List<CUIRuntime> stacking = new List<CUIRuntime>();

    // Keyed on handler reference identity.
    private static readonly ConditionalWeakTable<ICUI, CUIRuntime> handlerIndex = new ConditionalWeakTable<ICUI, CUIRuntime>();

    // Every runtime still alive, so a language change can rebuild the built ones.
    private static readonly List<WeakReference<CUIRuntime>> liveInstances = new List<WeakReference<CUIRuntime>>();

    public CUIRuntime(ICUI handler)
    {
        Handler = handler ?? throw new ArgumentNullException(nameof(handler));
        // ConditionalWeakTable.Add throws when the handler is already present, so one handler
        // backs at most one runtime until Destroy removes it; the table does not keep the handler
        // alive.
        handlerIndex.Add(handler, this);
        // The reference is weak, so this list does not keep a dropped runtime alive; dead entries
        // are pruned by the locale refresh and by Destroy.
        liveInstances.Add(new WeakReference<CUIRuntime>(this));
    }

    /// <summary>
    /// The runtime built for a handler registered through this CUI system.
    /// </summary>
    /// <returns>
    /// The runtime owning the handler argument, or <see langword="null"/> where none does or the argument is
    /// <see langword="null"/>.
    /// </returns>
    public static CUIRuntime Of(ICUI handler)
    {
        return handler != null
            && handlerIndex.TryGetValue(handler, out CUIRuntime runtime)
                ? runtime
                : null;
    }

    /// <summary>
    /// Makes the window visible, building it on first use.
    /// </summary>
    /// <remarks>
    /// A first build requires the game's assets to be loaded; showing one before then is rejected rather than
    /// waiting.
    /// </remarks>
    public void Show()
    {
        ThrowIfDestroyed(nameof(Show));
        // Showing a window that is already shown does not restack it; Focus does.
        if (State == CUIState.Shown)
            return;
        // Only Unbuilt builds, so a Hidden window comes back with its existing controls.
        if (State == CUIState.Unbuilt)
        {
            if (!CradleLoader.API.GameSessionRuntime.IsReady)
                throw new InvalidOperationException(
                    $"[CradleLoader.UI] CUI \"{Handler.Name}\" shown before the game finished loading its assets. " +
                    "Wrap the call in CLAPI.Game.Assets.WhenReady(...).");
            Build();
        }
        family.activate();
        // State is set before RefreshUiInput and BringToFront because both read it: the flag needs
        // Shown, and BringToFront drops windows that are not shown.
        State = CUIState.Shown;
        RefreshUiInput();
        BringToFront();
    }

    /// <summary>
    /// Hides the window, keeping its built controls for a later <see cref="Show"/>. A no-op when not shown.
    /// </summary>
    public void Hide()
    {
        ThrowIfDestroyed(nameof(Hide));
        if (State != CUIState.Shown)
            return;
        family.deactivate(false);
        State = CUIState.Hidden;
        RefreshUiInput();
    }

    /// <summary>
    /// Reconstructs the window's controls from its handler.
    /// </summary>
    /// <remarks>
    /// Shown means rebuilt in place under the window; a failure tears everything down to unbuilt. Hidden means
    /// torn down to unbuilt, to be built again on the next show. Otherwise nothing happens.
    /// </remarks>
    public void Rebuild()
    {
        ThrowIfDestroyed(nameof(Rebuild));
        switch (State)
        {
            case CUIState.Shown:
                try
                {
                    CuiBinder.RebuildInPlace(Handler, window);
                }
                catch
                {
                    // A failed in-place rebuild leaves no window. RefreshUiInput runs after the
                    // state change so that a held flag is released, and the exception still
                    // reaches the caller.
                    Teardown();
                    State = CUIState.Unbuilt;
                    RefreshUiInput();
                    throw;
                }
                break;
            case CUIState.Hidden:
                // A hidden window holds no flag, so no RefreshUiInput is needed; the next Show
                // builds fresh controls.
                Teardown();
                State = CUIState.Unbuilt;
                break;
        }
    }

    /// <summary>
    /// Closes this runtime permanently and unregisters it.
    /// </summary>
    public void Destroy()
    {
        ThrowIfDestroyed(nameof(Destroy));
        // Going through the setter releases the flag before the teardown.
        HoldsUiInput = false;
        if (State != CUIState.Unbuilt)
            Teardown();
        State = CUIState.Destroyed;
        RefreshUiInput();
        CUIManager.Unregister(this);
        // With the handler removed from handlerIndex, Of returns null and a new runtime can be
        // made for the same handler. The RemoveAll also drops dead weak references.
        handlerIndex.Remove(Handler);
        liveInstances.RemoveAll(reference =>
            !reference.TryGetTarget(out CUIRuntime live) || live == this);
    }

    /// <summary>
    /// Gives the window's own box key focus. A no-op unless the window is shown.
    /// </summary>
    public void Focus()
    {
        if (State != CUIState.Shown)
            return;
        window.Focusable(true, true, null);
        window.Focus();
        BringToFront();
    }

    private void BringToFront()
    {
        // Remove then Add moves this runtime to the end (frontmost); the RemoveAll then prunes
        // windows hidden, torn down or destroyed since.
        stacking.Remove(this);
        stacking.Add(this);
        stacking.RemoveAll(runtime =>
            runtime.State != CUIState.Shown || runtime.host == null);
        int count = stacking.Count;
        for (int i = 0; i < count; i++)
        {
            // Only the frontmost StackSlots windows get distinct offsets; older ones share the rearmost slot.
            int slot = Math.Max(0, i - Math.Max(0, count - StackSlots));
            Transform transform = stacking[i].host.transform;
            Vector3 position = transform.localPosition;
            position.z = -slot * StackStep;
            transform.localPosition = position;
        }
    }

    /// <summary>
    /// Whether the window's box reports that it holds key focus.
    /// </summary>
    public bool IsFocused =>
        window != null && window.isFocused();

    private void ThrowIfDestroyed(string operation)
    {
        if (State == CUIState.Destroyed)
            throw new InvalidOperationException(
                $"CUI \"{Handler.Name}\" has been destroyed; cannot {operation}.");
    }

    private void Build()
    {
        host = new GameObject("CUI." + Handler.Name);
        // The host goes under CUIManager.Root when one exists, keeping its local values; otherwise
        // it stays at the scene root.
        if (CUIManager.Root != null)
            host.transform.SetParent(CUIManager.Root.transform, false);
        try
        {
            family = host.AddComponent<nel.UiBoxDesignerFamily>();
            // GetUIWindow receives the new family and returns the window that BuildUI fills. State
            // is still Unbuilt here, because Show sets it only after Build returns.
            window = Handler.GetUIWindow(family);
            Handler.BuildUI(window);
        }
        catch
        {
            // Leave nothing half-built: a retry must start from a null host.
            Teardown();
            throw;
        }
    }

    private void Teardown()
    {
        // Every field is nulled afterwards, and destruct and Destroy run only on non-null fields,
        // so a second Teardown finds nothing to destroy.
        CuiBinder.Release(window);
        if (family != null)
            family.destruct();
        if (host != null)
            UnityEngine.Object.Destroy(host);
        host = null;
        family = null;
        window = null;
    }

    /// <summary>
    /// Rebuilds every built window after a language change, reporting failures rather than stopping.
    /// </summary>
    /// <returns>The number of windows rebuilt.</returns>
    internal static int RefreshAllForLocaleChange()
    {
        int refreshed = 0;
        // Walking backwards lets RemoveAt drop dead references without skipping the next entry.
        for (int i = liveInstances.Count - 1; i >= 0; i--)
        {
            if (!liveInstances[i].TryGetTarget(out CUIRuntime runtime))
            {
                liveInstances.RemoveAt(i);
                continue;
            }
            try
            {
                // A failure in one window is reported through CLAPI.Errors and the loop goes on; a
                // shown window that failed has already been torn down to Unbuilt by Rebuild.
                if (runtime.RefreshForLocaleChange())
                    refreshed++;
            }
            catch (Exception exception)
            {
                CLAPI.Errors.Report(exception, "rebuilding CUI \"" + runtime.Handler.Name + "\" after the language change");
            }
        }
        return refreshed;
    }

    private bool RefreshForLocaleChange()
    {
        // Unbuilt and Destroyed runtimes are skipped. Hidden ones count as refreshed, although
        // Rebuild only tears them down to be built on the next Show.
        if (State != CUIState.Shown && State != CUIState.Hidden)
            return false;
        Rebuild();
        return true;
    }

    // The key this runtime holds at the shared FlgUiUse flag, unique per CUI name and runtime identity.
    private string uiInputKey;

    // Reconciles the declared flag with the displayed state: held only while the window is shown. Everything
    // that changes either the declaration or the state funnels through here.
    private void RefreshUiInput()
    {
        bool wanted = holdsUiInput && State == CUIState.Shown;
        // uiInputKey is non-null exactly while the entry is held, so comparing it with wanted
        // makes repeat calls harmless. While FlgUiUse is null nothing changes until a later call.
        if (wanted == (uiInputKey != null) || IN.FlgUiUse == null)
            return;
        if (wanted)
        {
            // The identity hash keeps two runtimes with the same Handler.Name from sharing, or
            // removing, each other's entry.
            uiInputKey = "CradleLoader.CUI." + Handler.Name + "." + RuntimeHelpers.GetHashCode(this);
            IN.FlgUiUse.Add(uiInputKey);
        }
        else
        {
            // Removing with the stored key rather than a recomputed one pairs each Rem with its
            // Add.
            IN.FlgUiUse.Rem(uiInputKey);
            uiInputKey = null;
        }
    }
}
