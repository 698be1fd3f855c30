/*
 * Runs CUIManager.Init at most once; the flag is set before Init, so later calls skip it even if
 * Init threw.
 */
namespace CradleLoader.UI;

/// <summary>
/// Starts the CUI system once.
/// </summary>
internal static class UiModule
{
    private static bool initialized;

    internal static void Initialize()
    {
        if (initialized)
            return;
        initialized = true;
        CUIManager.Init();
    }
}
