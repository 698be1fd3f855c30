namespace CradleLoader.UI;

/// <summary>
/// The CradleLoader UI (CUI) tier: the registration and lifecycle surface mod windows are driven through.
/// </summary>
/// <remarks>
/// The selectors share one registry: a registration made through <see cref="UIAPI.MainMenu"/> is the same
/// registration <see cref="UIAPI.Cui"/> resolves by name.
/// </remarks>
public static class UIAPI
{
    /// <summary>
    /// The CUI window registry.
    /// </summary>
    public static CuiRegistry Cui { get; } = new CuiRegistry();

    /// <summary>
    /// The title menu's button list: additive buttons over the stock menu.
    /// </summary>
    public static MainMenuCuiFacade MainMenu { get; } = new MainMenuCuiFacade();

    /// <summary>
    /// The game's own pause/system menu.
    /// </summary>
    /// <example><code>
    /// UIAPI.GameMenu.AddCategory("My Mod", new MyModCui());
    /// </code></example>
    public static GameMenuCuiFacade GameMenu { get; } = new GameMenuCuiFacade();
}
