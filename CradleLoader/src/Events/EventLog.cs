/*
 * Prefixes event-command messages and logs them through the plugin logger at three levels,
 * dropping a message only when it matches the one logged just before at the same level.
 */
namespace CradleLoader.Events;

/// <summary>
/// Reporting for event-command failures. An immediate repeat of the same message at the
/// same level is not logged again.
/// </summary>
internal static class EventLog
{
    private const string Tag = "[CradleLoader.Events] ";

    // The last message only.
    private static string last;

    internal static void Info(string message) { if (!Repeated("I", message)) Plugin.Logger.LogInfo(Tag + message); }
    internal static void Warn(string message) { if (!Repeated("W", message)) Plugin.Logger.LogWarning(Tag + message); }
    internal static void Error(string message) { if (!Repeated("E", message)) Plugin.Logger.LogError(Tag + message); }

    private static bool Repeated(string kind, string message)
    {
        // Log the first, then say nothing about an immediate repeat.
        string key = kind + message;
        // Only consecutive duplicates are dropped: A, B, A logs all three, while A, A logs one;
        // the kind letter is part of the key, so the same text at another level still logs.
        if (key == last) return true;
        last = key;
        return false;
    }
}
