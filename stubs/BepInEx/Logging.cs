/*
 * Stand-in for BepInEx's logging (BepInEx.Logging): log sources, the global listener list and a
 * listener that writes every event to the console.
 */
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = Fatal | Error | Warning | Message | Info | Debug
    }

    public interface ILogSource : IDisposable
    {
        string SourceName { get; }
        event EventHandler<LogEventArgs> LogEvent;
    }

    public interface ILogListener : IDisposable
    {
        LogLevel LogLevelFilter { get; }
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ILogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }

        public override string ToString() { return $"[{Level,-7}:{Source?.SourceName,10}] {Data}"; }
    }

    public class ManualLogSource : ILogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
            Logger.Sources.Add(this);
        }

        public string SourceName { get; }
        public event EventHandler<LogEventArgs> LogEvent;

        public void Log(LogLevel level, object data)
        {
            var args = new LogEventArgs(data, level, this);
            LogEvent?.Invoke(this, args);
            Logger.Dispatch(this, args);
        }

        public void LogFatal(object data) { Log(LogLevel.Fatal, data); }
        public void LogError(object data) { Log(LogLevel.Error, data); }
        public void LogWarning(object data) { Log(LogLevel.Warning, data); }
        public void LogMessage(object data) { Log(LogLevel.Message, data); }
        public void LogInfo(object data) { Log(LogLevel.Info, data); }
        public void LogDebug(object data) { Log(LogLevel.Debug, data); }

        public void Dispose() { Logger.Sources.Remove(this); }
    }

    public static class Logger
    {
        private static readonly object gate = new object();

        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();
        public static ICollection<ILogSource> Sources { get; } = new List<ILogSource>();

        public static ManualLogSource CreateLogSource(string sourceName) { return new ManualLogSource(sourceName); }

        internal static void Dispatch(object sender, LogEventArgs args)
        {
            ILogListener[] listeners;
            lock (gate)
            {
                listeners = new ILogListener[Listeners.Count];
                Listeners.CopyTo(listeners, 0);
            }
            foreach (var listener in listeners)
            {
                if ((args.Level & listener.LogLevelFilter) != 0)
                {
                    listener.LogEvent(sender, args);
                }
            }
        }
    }

    /// <summary>Writes every event to standard output, so a run shows the log.</summary>
    public sealed class ConsoleLogListener : ILogListener
    {
        /// <summary>
        /// Every level, Debug included, goes to the console. In BepInEx the console listener shows
        /// only the levels set in its configuration, and by default Debug is left out.
        /// </summary>
        public LogLevel LogLevelFilter => LogLevel.All;
        public void LogEvent(object sender, LogEventArgs eventArgs) { Console.WriteLine(eventArgs.ToString()); }
        public void Dispose() { }
    }
}

namespace BepInEx.Core.Logging.Interpolation
{
    // The namespace of BepInEx's interpolated-string log handlers. The stand-in's log methods take
    // plain objects, so an interpolated string is formatted before it is logged.
    public class BepInExLogInterpolatedStringHandler { }
}
