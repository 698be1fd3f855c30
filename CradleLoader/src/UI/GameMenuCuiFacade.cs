/*
 * Adds pause-menu categories backed by CUI handlers through CLAPI.Game.Menu.AddCategory and
 * returns its result, with a handler's BuildUI as the category's builder.
 */
using System;
using CradleLoader.Settings;
using nel;

namespace CradleLoader.UI;

/// <summary>
/// <c>UIAPI.GameMenu</c>: append one CUI as a category in the game's own pause/system menu.
/// </summary>
/// <remarks>
/// Like <see cref="MainMenuCuiFacade"/> this augments - the base game menu keeps its own rows.
/// </remarks>
public sealed class GameMenuCuiFacade
{
    internal GameMenuCuiFacade()
    {
    }

    /// <summary>
    /// Appends a category whose content is built by <paramref name="cui"/>.
    /// </summary>
    public int AddCategory(
        string displayName,
        ICUI cui,
        Func<bool> canEnter = null,
        int insertIndex = -1)
    {
        if (cui == null) throw new ArgumentNullException(nameof(cui));
        // The method group binds this handler instance now, so the category always builds with it,
        // whether or not it is registered.
        return CLAPI.Game.Menu.AddCategory(displayName, cui.BuildUI, canEnter, insertIndex);
    }

    /// <summary>
    /// Appends a registered CUI as a category by its name, resolving its handler each time the category
    /// is built.
    /// </summary>
    /// <remarks>
    /// An unregistered name is a caller wiring error and rejected up front.
    /// </remarks>
    public int AddCategory(
        string displayName,
        string cuiName,
        Func<bool> canEnter = null,
        int insertIndex = -1)
    {
        // The name is checked once here, but the lambda below looks it up each time the category
        // is built, so it follows whichever handler the name resolves to at that moment.
        if (!CUIManager.IsRegistered(cuiName))
            throw new ArgumentException(
                CUIManager.NotRegistered(cuiName), nameof(cuiName));
        return CLAPI.Game.Menu.AddCategory(
            displayName,
            designer => CUIManager.Get(cuiName).Handler.BuildUI(designer),
            canEnter,
            insertIndex);
    }
}
