/*
 * Keeps each key on at most one line of a newline-separated comment, with SetLine rewriting and
 * GetLine reading through the shared IsKey match, after CRLF becomes LF.
 */
using System;
using System.Linq;

namespace CradleLoader.Map.Authoring
{
    /// <summary>Read/write singular "key value" comment lines. The lines are edited in place
    /// and the rest of the comment is preserved.</summary>
    public static class CmapcMeta
    {
        public static string SetLine(string comment, string key, string value)
        {
            var lines = (comment ?? "").Replace("\r\n", "\n").Split('\n').ToList();
            // Scanning backward means that each new match removes the later one found before it,
            // so the earliest match survives; removing higher indices never shifts i.
            int existing = -1;
            // The first match is kept; later duplicates are removed.
            for (int i = lines.Count - 1; i >= 0; i--)
                if (IsKey(lines[i], key)) { if (existing >= 0) lines.RemoveAt(existing); existing = i; }
            string line = key + " " + value;
            if (existing >= 0) lines[existing] = line;
            else { if (lines.Count == 1 && lines[0].Length == 0) lines.Clear(); lines.Add(line); }
            return string.Join("\n", lines);
        }

        public static string GetLine(string comment, string key)
        {
            foreach (var raw in (comment ?? "").Replace("\r\n", "\n").Split('\n'))
                if (IsKey(raw, key))
                    return raw.Trim().Length > key.Length ? raw.Trim().Substring(key.Length).Trim() : "";
            return null;
        }

        private static bool IsKey(string line, string key)
        {
            string t = (line ?? "").Trim();
            // Requiring whitespace after the key stops "seed" from matching "seedling 3".
            return t == key || (t.StartsWith(key, StringComparison.Ordinal) && t.Length > key.Length
                && char.IsWhiteSpace(t[key.Length]));
        }
    }
}
