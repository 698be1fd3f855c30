/*
 * Turns an event reader into plain data for command handlers. SplitArgs copies the argument cells
 * of the current row into a fresh array. Where and At build a location suffix for messages, so a
 * handler can append At(Where(r)) to any warning or error report.
 */
namespace CradleLoader.Events;

using System;
using evt;
using XX;

/// <summary>
/// Helpers for reading event rows. The first cell of a row is the command; the cells
/// after it are its arguments.
/// </summary>
internal static class EventLine
{
    /// <summary>
    /// The arguments of the line the reader is positioned on: every cell after the command.
    /// Missing cells read as empty strings.
    /// </summary>
    internal static string[] SplitArgs(StringHolder line)
    {
        int count = line.clength;
        // A row holding only the command, or nothing, gives an empty array rather than null, so
        // callers need no null test.
        if (count <= 1) return Array.Empty<string>();
        string[] args = new string[count - 1];
        // Cell i lands at i - 1: for a row of command plus two cells, clength is 3 and args holds
        // cells 1 and 2.
        for (int i = 1; i < count; i++) args[i - 1] = line.getIndex(i) ?? "";
        return args;
    }

    /// <summary>
    /// Describes the place the reader is at, e.g. <c>event 'story_03', line 47</c> — enough
    /// to find the offending row. Best-effort: returns null if the reader offers nothing
    /// identifying.
    /// </summary>
    internal static string Where(StringHolder reader)
    {
        try
        {
            string evtName = (reader as evt.EvReader)?.name;
            int? line = (reader as CsvReader)?.cur_line + 1;
            string evtDesc = evtName != null ? $"event '{evtName}'" : null;
            string at = line != null ? $"line {line}" : null;
            if (evtDesc == null) return at;
            return at == null ? evtDesc : $"{evtDesc}, {at}";
        }
        catch
        {
            // Any failure while reading the reader's state yields no location rather than breaking
            // the report it was meant for.
            return null;
        }
    }

    /// <summary>' at ' + where, or '' when nothing identifying is available.</summary>
    internal static string At(string where) => where == null ? "" : " at " + where;
}
