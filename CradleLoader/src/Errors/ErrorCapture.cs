/*
 * Routes errors this mod did not catch itself into ErrorLog. Install hooks the AppDomain
 * unhandled-exception event and adds a BepInEx log listener, each inside its own Try, so one
 * failing leaves the other in place. The listener takes only error and fatal events from other
 * sources. It reports logged exceptions directly and wraps fatal messages that carry no exception.
 */
namespace CradleLoader.Errors;

using System;
using BepInEx.Logging;
using nel;

/// <summary>
/// The channels by which an exception can reach this mod outside the calls it makes:
/// exceptions no caller caught, on any thread, and exceptions or fatal messages that other
/// sources write to the BepInEx log.
/// </summary>
internal static class ErrorCapture
{
    /// <summary>The source name of Unity's own log messages.</summary>
    private const string UnitySourceName = "Unity Log";

    private static CLLogListener listener;

    internal static void Install()
    {
        Try(() => AppDomain.CurrentDomain.UnhandledException += OnUnhandled);
        // The listener joins the global BepInEx listener list, so it also receives this mod's own
        // events, which LogEvent then drops by source name.
        Try(() => { listener = new CLLogListener(); BepInEx.Logging.Logger.Listeners.Add(listener); });
    }

    // Exceptions no caller caught, on any thread.
    private static void OnUnhandled(object sender, UnhandledExceptionEventArgs args)
    {
        // Objects that are not exceptions are left alone.
        if (args.ExceptionObject is Exception e)
            ErrorLog.Report(e, "running on a background thread (unhandled)");
    }

    private static void Try(Action action)
    {
        try { action(); }
        catch (Exception e)
        {
            // One missing channel is not worth stopping the others.
            Plugin.Logger.LogWarning($"[CradleLoader] Failed to install an error capture channel; errors on that path will not be seen this session: {e.Message}");
        }
    }

    /// <summary>
    /// Forwards exceptions logged by other sources, and their fatal messages, to the error
    /// log. Unity's log and this mod's own messages are not forwarded.
    /// </summary>
    private sealed class CLLogListener : ILogListener
    {
        /// <summary>
        /// Requests error and fatal events only; an event carrying both flags counts as fatal
        /// below.
        /// </summary>
        public LogLevel LogLevelFilter => LogLevel.Fatal | LogLevel.Error;

        public void LogEvent(object sender, LogEventArgs args)
        {
            string source = args?.Source?.SourceName;
            if (source == null) return;
            // This mod's own events are never re-forwarded.
            if (source == UnitySourceName || source == "CradleLoader") return;

            // Bitwise: LogLevel is [Flags], so Level may be a combination.
            bool fatal = (args.Level & LogLevel.Fatal) != 0;

            // A logged exception is reported at either level, with its source passed along; an
            // error-level message that is neither an exception nor fatal is not reported.
            if (args.Data is Exception logged) { ErrorLog.Report(logged, $"logged by {source}", true, source); return; }

            // A fatal message without an exception is wrapped so it can be reported like one.
            if (fatal) ErrorLog.Report(new PluginReportedError(Convert.ToString(args.Data)), $"logged as fatal by {source}", true, source);
        }

        public void Dispose() { }
    }

    /// <summary>
    /// A fatal log message carries no <see cref="Exception"/>, so it is wrapped in one to be
    /// reported. Its stack trace is the current one.
    /// </summary>
    private sealed class PluginReportedError : Exception
    {
        /// <summary>
        /// Receives the log payload as text, through Convert.ToString, so a null payload gives an
        /// empty message.
        /// </summary>
        internal PluginReportedError(string message) : base(message)
        {
        }
    }
}
