/*
 * Keeps one shared record of caught exceptions and error log lines for the whole process,
 * deduplicated by a string key and capped in size. Report and ReportContent each build a key and
 * pass it to Record, which finds or adds an Entry under a lock and returns its running count. From
 * that count the caller decides what to write to the log: full detail on the first sighting, a
 * short line once tracking is full, and a repeat line at each power of ten. A per-thread flag
 * stops an error raised while recording from being recorded in turn.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

using CradleLoader.Loader;

namespace CradleLoader.Errors
{
    /// <summary>
    /// The framework's own record of exceptions that reached a handler of its own.
    ///
    /// The log file is the last place to look and the console is gone by the time
    /// anyone does. Recording them is what lets a status panel show what the player
    /// can act on instead of making them dig through logs.
    /// </summary>
    internal static class ErrorLog
    {
        /// <summary>
        /// One distinct error as shown on the status panel; every field but Count is fixed when it
        /// is first recorded.
        /// </summary>
        internal sealed class Entry
        {
            internal Entry(string type, string context, string message, string site, string owner)
            {
                Type = type;
                Context = context;
                Message = message;
                Site = site;
                Owner = owner;
            }

            internal string Type { get; }
            /// <summary>null for content log lines, which are messages rather than exceptions.</summary>
            internal string Context { get; }
            internal string Message { get; }
            /// <summary>Where it is thrown, for telling two causes of one exception type apart.</summary>
            internal string Site { get; }
            internal string Owner { get; }
            /// <summary>
            /// Starts at 1 through the initializer in Record and is only changed there under the
            /// lock; Entry objects are shared with the Entries snapshot, so a copy taken earlier
            /// can still show it rising.
            /// </summary>
            internal int Count { get; set; }
        }

        /// <summary>
        /// Guards entries, byKey, unlisted and every Entry.Count.
        /// </summary>
        private static readonly object gate = new object();
        /// <summary>
        /// Holds the first 64 distinct errors in the order they were first seen; byKey holds every
        /// tracked one, listed or not.
        /// </summary>
        private static readonly List<Entry> entries = new List<Entry>();
        private static readonly Dictionary<string, Entry> byKey = new Dictionary<string, Entry>(StringComparer.Ordinal);
        /// <summary>
        /// Counts distinct keys added after the list reached 64; keys refused once 4096 are tracked
        /// are not counted here.
        /// </summary>
        private static int unlisted;
        /// <summary>An exception thrown while recording or presenting another is dropped, not retried.</summary>
        [ThreadStatic] private static bool inside;

        /// <summary>
        /// The Type given to every entry from ReportContent.
        /// </summary>
        internal const string ContentType = "Content";
        /// <summary>Distinct errors kept for display; further ones are counted, not listed.</summary>
        private const int MaxEntries = 64;
        /// <summary>Distinct groupings kept at all, for deduplicating any stream of messages.</summary>
        private const int MaxTracked = 4096;
        /// <summary>
        /// <para>Recorded errors, in the order they were first seen, grouped by what was thrown and why.</para>
        /// <para>Bounded both ways: 64 entries, 4096 keys, so a loop throwing every frame
        /// neither grows the log nor drowns out what threw first.</para>
        /// </summary>
        internal static Entry[] Entries
        {
            // Returns a copy so callers can iterate without holding the lock.
            get { lock (gate) return entries.ToArray(); }
        }
        /// <summary>Errors counted but not listed because the list is full.</summary>
        internal static int Unlisted
        {
            get { lock (gate) return unlisted; }
        }

        /// <summary>
        /// The count Record returns when the key is new but the tracking table is full; no entry
        /// exists for it, so every such occurrence is written as a short line.
        /// </summary>
        private const int Untracked = -1;

        /// <summary>
        /// Logs an exception that is handled locally, once, and records it.
        /// </summary>
        /// <param name="alreadyLogged">true when the caller writes its own log
        /// message; this only records then, so it is not written twice.</param>
        internal static void Report(Exception exception, string context, bool alreadyLogged = false,
                                    string owner = null)
        {
            // The flag is per thread, so one thread recording does not block reports from another.
            if (exception == null || inside) return;

            inside = true;
            try
            {
                // The key joins type, context and throw site; for example
                // "NullReferenceException|loading|Some.Type.Method". A null context or site adds
                // nothing between its bars.
                string type = exception.GetType().Name;
                string site = ThrowSite(exception);
                Entry entry = Record(type + "|" + context + "|" + site, type, context, exception.Message,
                                     site, owner, exception, out int count);

                // Returning inside try still runs finally, so the flag is cleared.
                if (alreadyLogged) return;

                // count == 1: the first time it is worth the whole stack trace.
                string subject = "[CradleLoader] " + OwnerTag(entry?.Owner ?? owner) + Describe(context);
                // Converting the exception to a string includes its stack trace and inner
                // exceptions.
                if (count == 1) Plugin.Logger.LogError(subject + "\n" + exception);
                else if (count == Untracked) Plugin.Logger.LogError(subject + ": " + type + ": " + exception.Message);
                else if (IsMilestone(count))
                    Plugin.Logger.LogError(subject + ": repeated " + count + " times (" + type + ": " + exception.Message + ")");
                // Between milestones nothing is written at all: every occurrence is still
                // counted. One line is kept per distinct error, written again at
                // 10, 100, 1000 occurrences and so on.
            }
            catch (Exception)
            {
                // Observing an error must never be the thing that breaks a frame.
            }
            finally
            {
                // Must run on every path, or this thread would never record again.
                inside = false;
            }
        }

        /// <summary>
        /// A log line that said "error" (a mod's content pass, a publish) recorded under
        /// the owner that produced it. Grouping on the text is what keeps a line repeated
        /// every frame to one entry instead of filling the list and the log.
        /// </summary>
        internal static void ReportContent(string owner, string message)
        {
            // An empty message is not recorded.
            if (string.IsNullOrEmpty(message) || inside) return;

            inside = true;
            try
            {
                // With no exception to walk, the owner stays whatever the caller passed.
                Record("Content|" + owner + "|" + message, ContentType, null, message, null, owner,
                       null, out int count);

                // First occurrence only, plus counts at 10, 100, 1000 occurrences and so on.
                if (count == 1 || count == Untracked) Plugin.Logger.LogError(message);
                else if (IsMilestone(count))
                    Plugin.Logger.LogError(message + " (repeated " + count + " times)");
            }
            catch (Exception)
            {
            }
            finally
            {
                inside = false;
            }
        }

        /// <summary>
        /// Adds an error to the list, or counts it against the one already there.
        /// </summary>
        /// <remarks>
        /// Only holds the lock while touching the list, and resolves the owner outside
        /// it: attributing a thrown exception walks its stack to a StackTrace, which is
        /// not something to do while every other thread is waiting to report one too.
        /// </remarks>
        private static Entry Record(string key, string type, string context, string message,
                                    string site, string owner, Exception exception, out int count)
        {
            lock (gate)
            {
                // A repeat only bumps the count, so the context, message and owner from the first
                // sighting are the ones kept.
                if (byKey.TryGetValue(key, out var found)) { count = ++found.Count; return found; }
                // Past 4096 keys nothing new is stored, which bounds memory even for messages that
                // differ every time.
                if (byKey.Count >= MaxTracked) { count = Untracked; return null; }
            }

            // A caller-supplied owner wins; the stack walk runs only when none is given.
            owner = owner ?? OwnerOf(exception);

            lock (gate)
            {
                // Somebody else may have reported the same one while the owner was being resolved.
                if (byKey.TryGetValue(key, out var found)) { count = ++found.Count; return found; }

                var entry = new Entry(type, context, message, site, owner) { Count = 1 };
                byKey.Add(key, entry);
                // A full list still tracks the key, so later repeats are counted and logged at
                // their milestones even though the panel never shows them.
                if (entries.Count < MaxEntries) entries.Add(entry);
                else unlisted++;
                count = 1;
                return entry;
            }
        }

        private static string Describe(string context)
        {
            // For example, the context "loading mods" gives "Error while loading mods".
            return context == null ? "Error" : "Error while " + context;
        }

        private static string OwnerTag(string owner)
        {
            // For example, "MyMod" gives "[MyMod] ", which goes in front of the description.
            return owner == null ? "" : "[" + owner + "] ";
        }

        /// <summary>10, 100, 1000 and every further power of ten.</summary>
        private static bool IsMilestone(int count)
        {
            // Traced for 100: 10 is below it and not equal, then 100 matches. For 50: 10 does not
            // match, 100 is past 50, so the result is false.
            for (int milestone = 10; milestone > 0 && milestone <= count; milestone *= 10)
                if (count == milestone) return true;
            return false;
        }

        /// <summary>
        /// Where the exception was thrown, at the depth that defined its type.
        /// Without it two causes of one exception type sit in the status panel
        /// as a single line, and telling one from the other means opening the log.
        /// </summary>
        private static string ThrowSite(Exception exception)
        {
            // Frame 0 of the innermost exception is the method that threw it; false skips reading
            // file and line details.
            var deepest = new StackTrace(exception.GetBaseException(), false).GetFrame(0)?.GetMethod();
            // Null when the trace has no frames, for example "Some.Namespace.Type.Method"
            // otherwise.
            return deepest == null ? null : deepest.DeclaringType?.FullName + "." + deepest.Name;
        }

        /// <summary>
        /// The mod an exception belongs to: the first frame on its stack whose code is
        /// a mod's rather than the framework's.
        /// </summary>
        private static string OwnerOf(Exception exception)
        {
            if (exception == null) return null;
            try
            {
                // Frames from this assembly are skipped, so a mod's call through a framework
                // helper is still credited to the mod.
                var framework = typeof(ErrorLog).Assembly;
                // The innermost exception first, then the outer one.
                var root = exception.GetBaseException();
                // Visits at most two exceptions: the innermost, then the outermost. When they are
                // the same object the loop ends after one pass.
                for (var current = root; current != null;
                     current = ReferenceEquals(current, exception) ? null : exception)
                {
                    var trace = new StackTrace(current, false).GetFrames();
                    // continue still runs the loop's update, so a missing trace moves on to the
                    // outer exception.
                    if (trace == null) continue;

                    foreach (var frame in trace)
                    {
                        var declaring = frame.GetMethod()?.DeclaringType?.Assembly;
                        if (declaring == null || declaring == framework) continue;

                        // The first non-framework assembly for which ModulesAPI.ModNameOf gives a
                        // name decides the owner.
                        var mod = ModulesAPI.ModNameOf(declaring);
                        if (mod != null) return mod;
                    }
                }
            }
            catch (Exception)
            {
                // Attribution failing must never stop the error being reported.
            }
            return null;
        }
    }
}
