/*
 * Keeps the console's text in a bounded list behind one lock, with a running count of dropped
 * lines so each line keeps a fixed absolute index for ReadFrom. Two BepInEx listeners feed it.
 * StartBuffering installs StartupListener, which queues up to 300 warnings and errors. The first
 * SetLogLevel call with a level other than Off replays that queue through TryClassify and replaces
 * it with LogListener. From then on LogListener adds messages live, and SetLogLevel(Off) only
 * unhooks it; the startup buffer is never installed again.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using CradleLoader.Settings;

namespace CradleLoader.DevConsole;

internal readonly struct ConsoleLine
{
    internal ConsoleLine(string text, ConsoleLineKind kind)
    {
        Text = text;
        Kind = kind;
    }

    internal string Text { get; }
    internal ConsoleLineKind Kind { get; }
}

/// <summary>
/// Thread-safe store + BepInEx listener: the most recent lines plus their colour, with a counter that
/// bumps on every change so the panel knows when to rewrap.
/// </summary>
internal static class ConsoleLog
{
    /// <summary>
    /// Past this many lines the oldest are dropped, in Add.
    /// </summary>
    private const int Capacity = 2000;

    /// <summary>A line longer than this is cut.</summary>
    private const int MaxLineLength = 2000;

    private static readonly object gate = new();
    private static readonly List<ConsoleLine> lines = new();

    // How many lines have been dropped from the front so far.
    private static long removed;

    /// <summary>Bumped on every change to the visible lines.</summary>
    internal static int Version { get; private set; }

    /// <summary>The index the next added line will get.</summary>
    internal static long NextIndex { get { lock (gate) return removed + lines.Count; } }

    /// <summary>The kept lines from index <paramref name="from"/> on; <paramref name="first"/> is the index of the oldest kept line.</summary>
    internal static ConsoleLine[] ReadFrom(long from, out long first, out int version)
    {
        lock (gate)
        {
            first = removed;
            version = Version;

            // Indices are absolute: with removed = 500 and 1,500 lines kept, from = 1,200 gives
            // after = 700 and returns the 800 lines from index 1,200 on; a from below removed
            // starts at the oldest kept line, and one at or past the end gives an empty array.
            var after = Math.Max(from, removed) - removed;

            return after >= lines.Count ? Array.Empty<ConsoleLine>() : lines.GetRange((int)after, lines.Count - (int)after).ToArray();
        }
    }

    /// <summary>A copy of the kept lines.</summary>
    internal static ConsoleLine[] Snapshot()
    {
        lock (gate)
            return lines.ToArray();
    }

    internal static void Add(string text, ConsoleLineKind kind)
    {
        lock (gate)
        {
            // Null becomes the text 'null'; CRLF is turned into LF first so no '\r' is left at
            // line ends, and each line of a multi-line message becomes its own entry of the same
            // kind.
            foreach (var part in (text ?? "null").Replace("\r\n", "\n").Split('\n'))
            {
                // E.g. a 2,500-character part keeps its first 2,000 characters and ends with ' …
                // (500 more characters)'.
                var line = part.Length > MaxLineLength ? part.Substring(0, MaxLineLength) + " … (" + (part.Length - MaxLineLength) + " more characters)" : part;

                lines.Add(new ConsoleLine(line, kind));
            }

            // Trimming happens after the whole message is added, so a message with more lines than
            // Capacity keeps only its last 2,000; removed grows by the same amount so absolute
            // indices stay valid.
            if (lines.Count > Capacity)
            {
                var excess = lines.Count - Capacity;
                lines.RemoveRange(0, excess);
                removed += excess;
            }

            // Bumped once per call, however many lines the message split into.
            Version++;
        }
    }

    /// <summary><c>clear</c>.</summary>
    internal static void Clear()
    {
        lock (gate)
        {
            // Clearing counts as removing every line, so NextIndex never moves backwards and a
            // reader holding an old index simply gets nothing.
            removed += lines.Count;
            lines.Clear();
            Version++;
        }
    }

    internal static ConsoleLogLevel Level { get; private set; }

    /// <summary>
    /// Subscribes / unsubscribes the listener that collects BepInEx log messages and sets the level it
    /// filters by. Also retires the startup buffer: from here on <see cref="LogListener"/> is the one
    /// that shows messages.
    /// </summary>
    internal static void SetLogLevel(ConsoleLogLevel level)
    {
        Level = level;

        if (level == ConsoleLogLevel.Off)
        {
            // Off only unhooks the live listener and leaves the startup buffer as it is.
            if (listener != null)
            {
                Logger.Listeners.Remove(listener);
                listener = null;
            }

            return;
        }

        if (listener == null)
        {
            // Shows what the buffer caught while the console's level was still Off.
            ShowStartupEntries(level);

            listener = new LogListener();
            Logger.Listeners.Add(listener);
        }

        // An existing listener just gets the new level, which applies from its next message
        // without subscribing again.
        listener.Level = level;
    }

    private static LogListener listener;

    private const int StartupCapacity = 300;
    private const LogLevel StartupLevels = LogLevel.Error | LogLevel.Fatal | LogLevel.Warning;

    private static readonly object startupGate = new();
    private static readonly Queue<StartupEntry> startupEntries = new();
    private static StartupListener startupListener;

    /// <summary>Buffers errors, fatals and warnings until the console is first enabled.</summary>
    internal static void StartBuffering()
    {
        StartupListener buffer;

        lock (startupGate)
        {
            // A second call does nothing, so only one buffer is ever subscribed.
            if (startupListener != null)
                return;

            buffer = new StartupListener();
            startupListener = buffer;
        }

        Logger.Listeners.Add(buffer);
    }

    /// <summary>Retires the buffer and copies what it caught into the console, with the usual per-source tags.</summary>
    private static void ShowStartupEntries(ConsoleLogLevel level)
    {
        StartupListener retired;
        List<StartupEntry> entries;

        lock (startupGate)
        {
            // Taking and nulling the buffer under the lock makes the replay happen once: a later
            // call finds null and returns, and the retired listener's LogEvent no longer queues.
            retired = startupListener;

            if (retired == null)
                return;

            startupListener = null;
            entries = new List<StartupEntry>(startupEntries);
            startupEntries.Clear();
        }

        Logger.Listeners.Remove(retired);

        var shown = false;

        foreach (var entry in entries)
        {
            // Replayed entries pass the same filter as live messages, so at a level below Warnings
            // the warnings caught at startup are dropped.
            if (!TryClassify(entry.Level, level, out var kind))
                continue;

            // The header is written only when at least one entry passes the filter.
            if (!shown)
            {
                Add("--- Warnings and errors logged before the console was enabled ---", ConsoleLineKind.Dim);
                shown = true;
            }

            Add("[" + entry.Source + "] " + entry.Text, kind);
        }
    }

    private readonly struct StartupEntry
    {
        internal StartupEntry(LogLevel level, string source, string text)
        {
            Level = level;
            Source = source;
            Text = text;
        }

        internal LogLevel Level { get; }
        internal string Source { get; }
        internal string Text { get; }
    }

    private sealed class StartupListener : ILogListener
    {
        public LogLevel LogLevelFilter => StartupLevels;

        public void LogEvent(object sender, LogEventArgs args)
        {
            // Only errors, fatals and warnings are queued, whatever level the event carries.
            if (args == null || (args.Level & StartupLevels) == 0)
                return;

            var source = args.Source?.SourceName ?? "?";
            var text = Convert.ToString(args.Data);

            lock (startupGate)
            {
                // A retired listener stops queuing, even for an event that reaches it after
                // ShowStartupEntries has removed it.
                if (startupListener != this)
                    return;

                startupEntries.Enqueue(new StartupEntry(args.Level, source, text));

                // The oldest entries go first: with 300 queued, the 301st pushes out the earliest.
                while (startupEntries.Count > StartupCapacity)
                    startupEntries.Dequeue();
            }
        }

        public void Dispose() { }
    }

    /// <summary>
    /// How <paramref name="logLevel"/> is drawn (fatal and error as Error, warning as Warning, the rest Dim)
    /// and whether <paramref name="current"/> lets it through.
    /// </summary>
    private static bool TryClassify(LogLevel logLevel, ConsoleLogLevel current, out ConsoleLineKind kind)
    {
        // Flags are tested with &, so a combined level counts as its most severe flag: Error |
        // Warning is drawn as an error.
        if ((logLevel & (LogLevel.Fatal | LogLevel.Error)) != 0)
        {
            kind = ConsoleLineKind.Error;

            return true;
        }

        if ((logLevel & LogLevel.Warning) != 0)
        {
            kind = ConsoleLineKind.Warning;

            // Relies on the order of ConsoleLogLevel: warnings need Warnings or higher, and
            // anything else (message, info, debug) needs Full.
            return current >= ConsoleLogLevel.Warnings;
        }

        kind = ConsoleLineKind.Dim;

        return current >= ConsoleLogLevel.Full;
    }

    private sealed class LogListener : ILogListener
    {
        /// <summary>
        /// SetLogLevel overwrites this right after the listener is created.
        /// </summary>
        internal ConsoleLogLevel Level = ConsoleLogLevel.Warnings;

        /// <summary>
        /// Asks for every level and leaves the filtering to TryClassify, so a level change needs no
        /// new subscription.
        /// </summary>
        public LogLevel LogLevelFilter => LogLevel.Fatal | LogLevel.Error | LogLevel.Warning | LogLevel.Message | LogLevel.Info | LogLevel.Debug;

        public void LogEvent(object sender, LogEventArgs args)
        {
            if (args == null)
                return;

            // Errors always show; the level decides about the rest.
            if (!TryClassify(args.Level, Level, out var kind))
                return;

            var source = args.Source?.SourceName ?? "?";

            // Goes through Add, so live messages take the same lock and get the same splitting,
            // cutting and trimming as command output.
            Add("[" + source + "] " + Convert.ToString(args.Data), kind);
        }

        public void Dispose() { }
    }
}
