/*
 * Which BepInEx log messages the console mirrors, from none to every message.
 */
namespace CradleLoader.DevConsole;

/// <summary>
/// Which BepInEx log messages reach the console. The values are ordered, each level showing
/// what the ones below it show, and pair by index with the setting's choices.
/// </summary>
internal enum ConsoleLogLevel
{
    /// <summary>None.</summary>
    Off,
    /// <summary>Errors and fatal errors.</summary>
    Errors,
    /// <summary>Warnings too.</summary>
    Warnings,
    /// <summary>Every message.</summary>
    Full
}
