/*
 * The contract a mod window implements: a unique name, the window it asks its family to create,
 * and the controls it builds into that window. CUIRuntime calls GetUIWindow and then BuildUI on
 * the first Show and BuildUI again on each rebuild.
 */
namespace CradleLoader.UI;

/// <summary>
/// A CradleLoader UI (CUI) window, registered through <see cref="CUIManager"/> and run by a
/// <see cref="CUIRuntime"/>.
/// </summary>
public interface ICUI
{
    /// <summary>The window's registered name, unique among CUI windows.</summary>
    string Name { get; }

    /// <summary>Creates the window panel in the family the runtime made for it.</summary>
    nel.UiBoxDesigner GetUIWindow(nel.UiBoxDesignerFamily source);

    /// <summary>Adds the window's controls to the panel <see cref="GetUIWindow"/> returned.</summary>
    void BuildUI(nel.UiBoxDesigner designer);
}
