/*
 * Opens confirm and notice dialogs on their own GameObject under the UI root and keeps a count of
 * open ones, so menu Cancel handling can defer to them. Show builds a UiBoxDesignerFamily with a
 * message and one or two buttons, focuses it, and attaches a Cancel-key relay. Each button, and
 * the relay, closes the handle before running the caller's callback inside an error guard.
 * CuiDialogHandle adds to the count when it is created. On Close it takes itself off the count,
 * deactivates or destroys the host, and gives focus and selection back. CuiImage fits image UVs
 * into a box, and CUIManager registers, lazily builds and finds custom screens by mod-qualified
 * name.
 */
using System;
using System.Reflection;
using UnityEngine;
using CradleLoader;
using CradleLoader.Infra;
using nel;
using XX;

namespace CradleLoader.UI;

/// <summary>
/// A simple themed dialog for Cui flows (confirm an action, show a notice).
/// </summary>
public static class CuiDialog
{
    private const float DialogW = 480f;
    private const float DialogH = 300f;
    private const float TextH = 170f;
    private const float ButtonW = 180f;
    private const float ButtonH = 30f;
    private const float TextSize = 15f;
    private const int AppearDir = 2;
    private const float AppearLen = 40f;
    private static readonly Color32 TextColor = new Color32(56, 56, 56, 255);

    // Count of currently-open dialogs, read by the menu cancel gates.
    private static int openCount;
    // Unity frame on which a key-down Cancel was consumed to close a dialog.
    private static int cancelConsumedFrame = -1;

    /// <summary>True while a dialog is open or a Cancel was consumed this frame, so menu handlers defer.</summary>
    internal static bool HoldsCancel
    {
        // A Cancel consumed this frame still counts after the dialog has closed, so a menu handler
        // that runs later in the same frame does not also act on that key.
        get { return openCount > 0 || cancelConsumedFrame == Time.frameCount; }
    }

    /// <summary>True while a CUI dialog is open.</summary>
    internal static bool AnyOpen { get { return openCount > 0; } }

    /// <summary>
    /// CuiDialogHandle calls this once when it is created and calls Closed once on its first Close,
    /// which keeps the count balanced; the category controller then re-reads whether the menu may
    /// cancel.
    /// </summary>
    internal static void Opened()
    {
        openCount++;
        global::CradleLoader.EscMenu.GameMenuCategoryController.SyncCancelable();
    }

    internal static void Closed()
    {
        // The count never goes below zero, even on an unmatched call.
        if (openCount > 0) openCount--;
        global::CradleLoader.EscMenu.GameMenuCategoryController.SyncCancelable();
    }

    /// <summary>
    /// Swallows a key-down Cancel so no menu handler also closes.
    /// </summary>
    internal static void ConsumeCancel()
    {
        cancelConsumedFrame = Time.frameCount;
        // Also clears the game's pending Cancel push-down, so other readers see no Cancel this
        // frame.
        IN.clearCancelPushDown(true);
    }

    public static CuiDialogHandle Confirm(string message, Action onConfirm,
        Action onCancel = null, string confirmText = null, string cancelText = null)
    {
        return Show(message, onConfirm, onCancel, confirmText, cancelText, true, "Confirm");
    }

    public static CuiDialogHandle Notice(string message, Action onClose = null,
        string buttonText = null)
    {
        return Show(message, onClose, null, buttonText, null, false, "Notice");
    }

    private static CuiDialogHandle Show(string message, Action onConfirm, Action onCancel,
        string confirmText, string cancelText, bool withCancel, string caller)
    {
        // Fails at once if the game's assets are not loaded yet, instead of building a broken
        // dialog.
        if (!global::CradleLoader.API.GameSessionRuntime.IsReady)
        {
            throw new InvalidOperationException("[CradleLoader.UI] CuiDialog." + caller
                + " called before the game finished loading its assets. Wrap the call in"
                + " CLAPI.Game.Assets.WhenReady(...).");
        }

        // Focus and selection are captured before anything is built, because the new dialog takes
        // both.
        UiBox previousFocus = UiBox.CurFocus;
        aBtn previousSelection = aBtn.PreSelected;
        GameObject host = new GameObject("CUI.Dialog");
        // If Init has not run there is no Root, and the host stays at the top level of the scene.
        if (CUIManager.Root != null) host.transform.SetParent(CUIManager.Root.transform, false);
        Vector3 pos = host.transform.localPosition;
        pos.z = -UiDepth.CuiDialogLift;
        host.transform.localPosition = pos;
        // Creating the handle adds to the open count, so any failure from here on must close it;
        // the catch below does that.
        CuiDialogHandle handle = new CuiDialogHandle(host, previousFocus, previousSelection);
        try
        {
            // Both actions close the dialog before running the callback, so focus has already been
            // handed back when the callback runs. Exceptions from a callback go to
            // CLAPI.Errors.Guard rather than out of the click handler.
            Action confirmAction = () => { handle.Close(); CLAPI.Errors.Guard(() => onConfirm?.Invoke(), "running a CUI dialog's confirm action"); };
            Action cancelAction = () => { handle.Close(); CLAPI.Errors.Guard(() => onCancel?.Invoke(), "running a CUI dialog's cancel action"); };
            UiBoxDesignerFamily family = host.AddComponent<UiBoxDesignerFamily>();
            UiBoxDesigner designer = family.Create("CUI.Dialog", 0f, 0f, DialogW, DialogH, -1, ButtonH, UiBoxDesignerFamily.MASKTYPE.CONTENT);
            handle.Window = designer;
            designer.use_scroll = false;
            designer.getBox().frametype = UiBox.FRAMETYPE.GRAMOIRE;
            designer.alignx = ALIGN.CENTER;

            // A null message shows as empty text. The text area spans the full inner width at a
            // fixed height of 170, which leaves room for the button row below it.
            designer.addP(new DsnDataP(message ?? "", false)
            {
                size = TextSize,
                alignx = ALIGN.LEFT,
                aligny = ALIGNY.MIDDLE,
                TxCol = TextColor,
                swidth = designer.use_w,
                sheight = TextH,
                text_auto_wrap = true,
                lineSpacing = 1.15f,
            }, false);

            designer.Br();

            // Without custom labels, the default keys are passed through localization.
            aBtnNel confirmButton = designer.addButtonT<aBtnNel>(new DsnDataButton
            {
                name = "dialog_confirm",
                title = CLAPI.Localization.Text(confirmText ?? "&&Submit"),
                w = ButtonW,
                h = ButtonH,
                fnClick = (_) => { confirmAction(); return true; },
            });

            // Notice passes withCancel as false, so it gets only the confirm button.
            if (withCancel)
            {
                designer.addButtonT<aBtnNel>(new DsnDataButton
                {
                    name = "dialog_cancel",
                    title = CLAPI.Localization.Text(cancelText ?? "&&Cancel"),
                    w = ButtonW,
                    h = ButtonH,
                    fnClick = (_) => { cancelAction(); return true; },
                });
            }

            designer.Br();
            family.activate();
            designer.positionD(0f, 0f, AppearDir, AppearLen);
            designer.Focusable(true, true, null);
            designer.Focus();
            // The confirm button is selected so keyboard input starts inside the dialog.
            confirmButton.Select(true);

            CuiDialogCancelKey relay = host.AddComponent<CuiDialogCancelKey>();
            // In a confirm dialog the Cancel key runs the cancel action; in a notice it runs the
            // close action. Either way, Cancel dismisses the dialog.
            relay.Arm(handle, withCancel ? cancelAction : confirmAction);
        }
        catch
        {
            // Takes back the open count and tears down the host, then rethrows the original
            // exception.
            handle.Close();
            throw;
        }
        return handle;
    }
}

/// <summary>
/// An open Cui dialog; closing it hands focus and selection back to what was
/// active before the dialog opened.
/// </summary>
public sealed class CuiDialogHandle
{
    /// <summary>
    /// The number of frames the reaper waits before destroying a host that was deactivated on
    /// close.
    /// </summary>
    private const int CloseFramesMax = 90;
    private readonly GameObject host;
    private readonly UiBox previousFocus;
    private readonly aBtn previousSelection;
    /// <summary>
    /// Set to false once by Close; every later Close does nothing.
    /// </summary>
    private bool open = true;

    internal CuiDialogHandle(GameObject host, UiBox previousFocus, aBtn previousSelection)
    {
        this.host = host;
        this.previousFocus = previousFocus;
        this.previousSelection = previousSelection;
        CuiDialog.Opened();
    }

    internal UiBoxDesigner Window { get; set; }

    public bool IsOpen
    {
        // Also false once Unity has destroyed the host, because a destroyed GameObject compares
        // equal to null.
        get { return open && host != null; }
    }

    public void Close()
    {
        if (!open) return;
        // The count is released even when the host is already gone.
        open = false;
        CuiDialog.Closed();
        if (host == null) return;

        // The box is captured before teardown so Restore can tell whether focus is still on this
        // dialog.
        UiBox box = Window != null ? Window.getBox() : null;
        UiBoxDesignerFamily family = host.GetComponent<UiBoxDesignerFamily>();
        // An active host is deactivated with GameObject auto-deactivation turned off and is
        // destroyed later by the reaper. An inactive host is destroyed now.
        if (family != null && host.activeInHierarchy)
        {
            family.auto_deactive_gameobject = false;
            host.AddComponent<CuiDialogReaper>().Arm(CloseFramesMax);
            family.deactivate(false);
        }
        else
        {
            UnityEngine.Object.Destroy(host);
        }
        Restore(box);
    }

    private void Restore(UiBox box)
    {
        // Focus goes back only if there was a previous box, it is not this dialog's own box, and
        // no other box has taken focus since; a box that took focus in the meantime keeps it.
        if (previousFocus != null && previousFocus != box
            && (UiBox.CurFocus == null || UiBox.CurFocus == box))
        {
            if (box != null && UiBox.CurFocus == box) UiBox.BlurFrom(box);
            UiBox.FocusTo(previousFocus);
        }

        aBtn selected = aBtn.PreSelected;
        // The old button is reselected only if it is not destroyed and either nothing is selected
        // or the selection is still inside this dialog.
        bool insideDialog = selected != null && Window != null && Window.isContainElement(selected);
        if (previousSelection != null && !previousSelection.destructed
            && (selected == null || insideDialog))
        {
            previousSelection.Select(false);
        }
    }
}

/// <summary>
/// Closes a dialog on its own Cancel key.
/// </summary>
internal sealed class CuiDialogCancelKey : MonoBehaviour
{
    private CuiDialogHandle handle;
    private Action action;

    internal void Arm(CuiDialogHandle owner, Action onCancelKey)
    {
        handle = owner;
        action = onCancelKey;
    }

    private void Update()
    {
        // Stops acting once the relay is disarmed, the dialog is closed or its host is destroyed.
        if (action == null || handle == null || !handle.IsOpen) return;
        // Ignores Cancel while text input has focus.
        if (global::CradleLoader.Infra.InputFocus.IsTyping) return;
        if (!IN.isCancelPD()) return;

        // The action is cleared before it runs, so the key fires at most once even if the callback
        // leaves the dialog open. The Cancel is consumed first so menus skip it this frame.
        Action run = action;
        action = null;
        CuiDialog.ConsumeCancel();
        SND.Ui.play("cancel", false);
        run();
    }
}

/// <summary>Destroys a closed dialog host after a fixed number of frames.</summary>
internal sealed class CuiDialogReaper : MonoBehaviour
{
    /// <summary>
    /// -1 means not armed: Update does nothing until Arm is called.
    /// </summary>
    private int framesLeft = -1;

    internal void Arm(int maxFrames) { framesLeft = maxFrames; }

    private void Update()
    {
        if (framesLeft < 0) return;
        // Example: after Arm(90) the host is destroyed on the 91st Update, when the counter goes
        // from 0 to -1.
        if (--framesLeft < 0) Destroy(gameObject);
    }
}

/// <summary>
/// Small helpers for UI images kept on the Unity side. They prepare Unity data
/// for vanilla imagenote drawing paths and do not change vanilla image classes.
/// </summary>
public static class CuiImage
{
    /// <summary>
    /// UV arguments are fractions of the texture and are turned into a pixel rectangle; a width or
    /// height of zero or less means the full extent. With a positive box size, scale is multiplied
    /// so the region fits in the box with its aspect ratio kept. Example: on a 256×128 texture, uv
    /// 0,0,0.5,1 gives a 128×128 rect, and in a 64×32 box the factor is min(0.5, 0.25) = 0.25.
    /// </summary>
    public static void Assign(DsnDataImg data, MImage image, float uvX, float uvY,
        float uvW, float uvH, float boxWidth, float boxHeight, float scale)
    {
        if (data == null) throw new ArgumentNullException("data");
        data.MI = image;
        data.scale = scale;
        // With no image, or an image with no size, only MI and scale are set and UvRect is left
        // unchanged.
        if (image == null) return;

        int tw = image.width, th = image.height;
        if (tw <= 0 || th <= 0) return;
        if (uvW <= 0f) uvW = 1f;
        if (uvH <= 0f) uvH = 1f;
        float uw = uvW * tw, uh = uvH * th;
        data.UvRect = new Rect(uvX * tw, uvY * th, uw, uh);
        if (boxWidth > 0f && boxHeight > 0f)
        {
            data.scale = scale * Mathf.Min(boxWidth / uw, boxHeight / uh);
        }
    }
}

/// <summary>
/// Holds two maps keyed by CUI name: one for runtimes already built, one for deferred types built
/// on first TryGet. Names are checked against both maps before adding, so each key sits in only one
/// of them.
/// </summary>
internal static class CUIManager
{
    private static readonly System.Collections.Generic.Dictionary<string, CUIRuntime> namedInstances
        = new System.Collections.Generic.Dictionary<string, CUIRuntime>();
    private static readonly System.Collections.Generic.Dictionary<string, Type> pending
        = new System.Collections.Generic.Dictionary<string, Type>();
    /// <summary>
    /// Makes Init run only once.
    /// </summary>
    private static bool initialized;

    internal static GameObject Root { get; private set; }

    internal static void Init()
    {
        if (initialized) return;
        initialized = true;

        // The root survives scene loads, and dialog hosts are parented under it.
        Root = new GameObject("CradleLoader.UI.Root");
        IN.setZ(Root.transform, UiDepth.Window);
        UnityEngine.Object.DontDestroyOnLoad(Root);

        // A locale change refreshes text in every CUI runtime, and a message is logged only when
        // at least one was refreshed.
        CradleLoader.API.GameCallbackChannels.LocaleChanged.AddEarly(
            delegate(object sender, global::CradleLoader.API.LocaleChangedEventArgs e)
            {
                int refreshed = CUIRuntime.RefreshAllForLocaleChange();
                if (refreshed > 0)
                {
                    Plugin.Logger.LogMessage($"[CradleLoader.UI] Language changed to {e.Current}; refreshed text for {refreshed} CUIs.");
                }
            });

        int registered = 0;
        foreach (var entry in CLAPI.Types.InAppDomainWith<CUIAutoRegistrationAttribute>())
        {
            Type type = entry.Item1;
            CUIAutoRegistrationAttribute attr = entry.Item2;
            if (type.IsAbstract || type.IsInterface) continue;
            if (!typeof(ICUI).IsAssignableFrom(type)) continue;
            try
            {
                // Types with a file name are deferred under their qualified name and built on
                // first lookup. Others are built now and registered under the name the instance
                // reports.
                if (attr.FileName != null)
                {
                    string key = QualifiedName(type.Assembly, attr.FileName);
                    if (namedInstances.ContainsKey(key) || pending.ContainsKey(key))
                    {
                        throw new ArgumentException("Duplicate CUI name: " + key);
                    }
                    pending[key] = type;
                }
                else
                {
                    Register(Create(type));
                }
                // Deferred and built entries are counted alike; a type that throws is skipped and
                // not counted.
                registered++;
            }
            catch (Exception e)
            {
                // Isolate a bad CUI so every other screen still registers.
                CLAPI.Errors.Report(e, $"auto-registering CUI {type.FullName}; it is skipped");
            }
        }
        Plugin.Logger.LogMessage($"[CradleLoader.UI] Registered {registered} CUIs.");
    }

    internal static CUIRuntime Register(ICUI cui)
    {
        if (cui == null) throw new ArgumentNullException("cui");
        // Both maps are checked, so a direct registration cannot take a name that is already
        // deferred.
        if (namedInstances.ContainsKey(cui.Name) || pending.ContainsKey(cui.Name))
        {
            throw new ArgumentException("Duplicate CUI name: " + cui.Name, "cui");
        }
        CUIRuntime runtime = new CUIRuntime(cui);
        namedInstances[cui.Name] = runtime;
        return runtime;
    }

    internal static CUIRuntime Get(string name)
    {
        CUIRuntime runtime;
        if (!TryGet(name, out runtime)) throw new ArgumentException(NotRegistered(name), "name");
        return runtime;
    }

    // The runtime only if its CUI is already built; null if deferred;
    // throws on an unknown name (unlike TryGet, which builds a deferred CUI).
    internal static CUIRuntime Created(string name)
    {
        CUIRuntime runtime;
        if (name != null && namedInstances.TryGetValue(name, out runtime)) return runtime;
        // A deferred name is known but not built, so it returns null instead of throwing.
        if (name != null && pending.ContainsKey(name)) return null;
        throw new ArgumentException(NotRegistered(name), "name");
    }

    // Drops a deferred CUI name without building it.
    internal static bool ForgetPending(string name)
    {
        return name != null && pending.Remove(name);
    }

    internal static bool IsRegistered(string name)
    {
        return name != null && (namedInstances.ContainsKey(name) || pending.ContainsKey(name));
    }

    internal static bool TryGet(string name, out CUIRuntime runtime)
    {
        runtime = null;
        if (name == null) return false;
        if (namedInstances.TryGetValue(name, out runtime)) return true;
        Type type;
        if (!pending.TryGetValue(name, out type)) return false;
        // If construction throws, the name stays in pending and the exception propagates, so a
        // later lookup tries again.
        ICUI cui = Create(type);
        runtime = new CUIRuntime(cui);
        pending.Remove(name);
        namedInstances[name] = runtime;
        return true;
    }

    private static ICUI Create(Type type)
    {
        // Activator.CreateInstance wraps a constructor exception in
        // TargetInvocationException; surface the real cause.
        try { return (ICUI)Activator.CreateInstance(type); }
        catch (TargetInvocationException e) when (e.InnerException != null)
        {
            throw new InvalidOperationException("Creating CUI " + type.FullName
                + " failed: " + e.InnerException.Message, e.InnerException);
        }
    }

    // Optional hint: the same CUI registered under another mod's prefix.
    internal static string NotRegistered(string name)
    {
        var others = new System.Collections.Generic.List<string>();
        // Suggestions are looked for only when the name has no slash. Example: "settings" would
        // list keys such as "someMod/settings" from either map.
        if (name != null && name.IndexOf('/') < 0)
        {
            foreach (var key in namedInstances.Keys)
            {
                if (key.EndsWith("/" + name, StringComparison.Ordinal)) others.Add(key);
            }
            foreach (var key in pending.Keys)
            {
                if (key.EndsWith("/" + name, StringComparison.Ordinal)) others.Add(key);
            }
        }
        if (others.Count == 0)
        {
            return "\"" + name + "\" is not a registered CUI name (CUI names are"
                + " \"<mod id>/<file name>\").";
        }
        return "\"" + name + "\" is not a registered CUI name; CUI names are"
            + " \"<mod id>/<file name>\", e.g. " + string.Join(", ", others) + ".";
    }

    // "<mod id>/<file name>"; the unqualified name only when the assembly
    // has no mod id (tests, internal callers).
    internal static string QualifiedName(System.Reflection.Assembly assembly, string fileName)
    {
        // Falls back to the assembly's simple name when there is no package id, and to the bare
        // file name only when that is empty too.
        string modId = Loader.Packages.ModPackageRegistry.Of(assembly)?.Id;
        if (string.IsNullOrEmpty(modId)) modId = assembly?.GetName().Name;
        return string.IsNullOrEmpty(modId) ? fileName : modId + "/" + fileName;
    }

    internal static void Unregister(CUIRuntime runtime)
    {
        string found = null;
        // Matches by reference, so only an entry holding this exact runtime is removed; deferred
        // entries are not touched.
        foreach (var kvp in namedInstances)
        {
            if (ReferenceEquals(kvp.Value, runtime)) { found = kvp.Key; break; }
        }
        if (found != null) namedInstances.Remove(found);
    }
}
