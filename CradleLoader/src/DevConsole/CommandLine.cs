/*
 * Parses console input in two passes. SplitStatements cuts a line at each ';' outside quotes and
 * keeps quotes and backslashes in the text; Tokenize then turns each statement into words,
 * dropping the quotes and resolving escapes. Both track quoting the same way, so a ';' between
 * quotes survives the first pass and ends up inside one word.
 */
using System.Collections.Generic;
using System.Text;

namespace CradleLoader.DevConsole;

/// <summary>
/// Turns an input line into statements (separated by <c>;</c>) and each statement into the words of a
/// command. A quote opens or closes a quoted part, which keeps spaces and <c>;</c>.
/// </summary>
internal static class CommandLine
{
    /// <summary>Splits on <c>;</c> outside quotes; empty statements stay (ExecuteOne skips them).</summary>
    internal static IEnumerable<string> SplitStatements(string line)
    {
        var current = new StringBuilder();
        var quoted = false;

        for (var i = 0; i < line.Length; i++)
        {
            var ch = line[i];

            // Inside quotes, a backslash takes the next character in as text.
            if (ch == '\\' && quoted && i + 1 < line.Length)
            {
                // Both characters are copied unchanged so Tokenize still sees the escape, and
                // skipping the second keeps an escaped quote from toggling quoted, e.g. "a\";b"
                // stays one statement.
                current.Append(ch).Append(line[++i]);

                continue;
            }

            // The quote stays in the statement text; only Tokenize strips it.
            if (ch == '"')
                quoted = !quoted;

            if (ch == ';' && !quoted)
            {
                yield return current.ToString();
                current.Clear();
            }
            else
                current.Append(ch);
        }

        // The last piece is always returned, so a line without ';' gives one statement and a
        // trailing ';' gives a final empty one.
        yield return current.ToString();
    }

    /// <summary>The words of one statement: whitespace separates them, a <c>"</c> .. <c>"</c> part keeps spaces (and <c>;</c>) inside one.</summary>
    internal static List<string> Tokenize(string statement)
    {
        var tokens = new List<string>();
        var current = new StringBuilder();
        var quoted = false;
        // Kept apart from current.Length so that an empty quoted part, "", still yields an empty
        // word.
        var inToken = false;

        for (var i = 0; i < statement.Length; i++)
        {
            var ch = statement[i];

            if (quoted)
            {
                // A backslash before a quote or another backslash escapes it; any other one stays a backslash.
                if (ch == '\\' && i + 1 < statement.Length && (statement[i + 1] == '"' || statement[i + 1] == '\\'))
                {
                    current.Append(statement[++i]);
                }
                else if (ch == '"')
                    quoted = false;
                else
                    current.Append(ch);
            }
            else if (ch == '"')
            {
                // A quote can start inside a word and does not end it: ab"c d"e becomes the single
                // word 'abc de'.
                quoted = true;
                inToken = true;
            }
            else if (char.IsWhiteSpace(ch))
            {
                if (inToken)
                {
                    tokens.Add(current.ToString());
                    current.Clear();
                    inToken = false;
                }
            }
            else
            {
                current.Append(ch);
                inToken = true;
            }
        }

        // Raised after the whole statement is read, so nothing is returned for a statement with an
        // open quote.
        if (quoted)
            throw new ConsoleUsageException("Missing closing quote.");

        if (inToken)
            tokens.Add(current.ToString());

        return tokens;
    }
}
