/*
 * A stateless front that passes every roster call to CUIManager by window name. Only missing
 * windows are handled differently from call to call: Show and Close resolve through Get, while
 * Hide, Focus and GetState go through Created and do nothing, or report Unbuilt, when no runtime
 * was made.
 */
using System.Reflection;

namespace CradleLoader.UI;

/// <summary>
/// Roster access for CradleLoader UI (CUI) windows, exposed as <c>UIAPI.Cui</c>: a front over
/// <c>CUIManager</c>. Windows are addressed by their qualified names.
/// </summary>
public sealed class CuiRegistry
{
    /// <summary>
    /// Internal, so code outside this assembly reaches the registry through UIAPI.Cui.
    /// </summary>
    internal CuiRegistry()
    {
    }

    /// <summary>
    /// The name an assembly's file is registered under.
    /// </summary>
    public string NameFor(Assembly assembly, string fileName) => CUIManager.QualifiedName(assembly, fileName);

    /// <inheritdoc cref="CUIManager.Register(ICUI)"/>
    public CUIRuntime Register(ICUI cui) => CUIManager.Register(cui);

    /// <inheritdoc cref="CUIManager.Get"/>
    public CUIRuntime Get(string name) => CUIManager.Get(name);

    /// <inheritdoc cref="CUIManager.TryGet"/>
    public bool TryGet(string name, out CUIRuntime runtime) => CUIManager.TryGet(name, out runtime);

    /// <inheritdoc cref="CUIManager.IsRegistered"/>
    public bool IsRegistered(string name) => CUIManager.IsRegistered(name);

    /// <summary>
    /// Shows the named window, building it on first show.
    /// </summary>
    public void Show(string name) => CUIManager.Get(name).Show();

    /// <summary>
    /// Hides the named window, keeping its built controls. Nothing where it was never created.
    /// </summary>
    public void Hide(string name) => CUIManager.Created(name)?.Hide();

    /// <summary>
    /// Closes the named window: a pending registration is forgotten, otherwise its runtime is destroyed.
    /// </summary>
    public void Close(string name)
    {
        // A name that is still pending is only forgotten, with nothing to destroy; only otherwise
        // is the runtime fetched and destroyed.
        if (!CUIManager.ForgetPending(name))
            CUIManager.Get(name).Destroy();
    }

    /// <summary>
    /// Hands key focus to the named window, where it is shown.
    /// </summary>
    public void Focus(string name) => CUIManager.Created(name)?.Focus();

    /// <summary>
    /// The named window's lifecycle state, <see cref="CUIState.Unbuilt"/> where no runtime was created.
    /// </summary>
    public CUIState GetState(string name) =>
        (CUIManager.Created(name)?.State) ?? CUIState.Unbuilt;
}
