/*
 * Matches free-text queries against strings for CradleLoader's screens. Tokenize lower-cases a
 * query and splits it into tokens, and Matches requires every token to be found in one lower-cased
 * text. MatchesAny accepts when any one of several texts passes Matches, and MatchesOne tests a
 * single token. Tokens should come from Tokenize, because texts are lower-cased but tokens are
 * compared exactly as given.
 */
using System;
using System.Collections.Generic;

namespace CradleLoader.Infra
{
    /// <summary>
    /// The shared search convention of CradleLoader's screens: whitespace-separated
    /// tokens that must all appear (AND), each matched as a case-insensitive
    /// in-order subsequence (loose substring) instead of a strict one.
    /// </summary>
    internal static class SearchQuery
    {
        /// <summary>
        /// Splits <paramref name="query"/> into the lower-cased search tokens.
        /// Empty when the query has no search part.
        /// </summary>
        internal static string[] Tokenize(string query)
        {
            if (string.IsNullOrEmpty(query)) return Array.Empty<string>();

            // Splitting on space, tab and the ideographic space with empty entries dropped turns "
            // Flg one " into ["flg", "one"]; a query made only of separators gives an empty array,
            // which matches everything.
            return query.ToLowerInvariant()
                        .Split(new[] { ' ', '\t', '\u3000' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// True when <paramref name="haystack"/> contains every token. A token matches
        /// when it is a case-insensitive in-order subsequence of the text, so an
        /// abbreviation such as "flg" still finds "Flagment. One". No tokens matches
        /// everything; a non-empty token cannot match an empty text.
        /// </summary>
        internal static bool Matches(string haystack, IReadOnlyList<string> tokens)
        {
            if (tokens == null || tokens.Count == 0) return true;
            if (string.IsNullOrEmpty(haystack)) return false;
            // The text is lower-cased once here and reused for every token.
            string lower = haystack.ToLowerInvariant();
            for (int i = 0; i < tokens.Count; i++)
            {
                if (!MatchesOne(lower, tokens[i])) return false;
            }
            return true;
        }

        /// <summary>
        /// Like <see cref="Matches"/>, but over several candidate strings at once:
        /// true when any one of the haystacks (e.g. a name or a description) matches
        /// every token. No tokens matches anything.
        /// </summary>
        internal static bool MatchesAny(IReadOnlyList<string> tokens, params string[] haystacks)
        {
            if (tokens == null || tokens.Count == 0) return true;
            for (int i = 0; i < haystacks.Length; i++)
            {
                if (Matches(haystacks[i], tokens)) return true;
            }
            return false;
        }

        private static bool MatchesOne(string haystack, string token)
        {
            if (string.IsNullOrEmpty(token)) return true;
            // A plain substring hit returns early; otherwise the scan below greedily takes the
            // earliest matching character for each token character in turn.
            if (haystack.IndexOf(token, StringComparison.Ordinal) >= 0) return true;
            int matched = 0;   // in-order subsequence: "flg" is in "flagment."
            for (int i = 0, n = 0; i < haystack.Length && n < token.Length; i++)
            {
                if (haystack[i] == token[n]) { n++; matched++; }
            }
            // For "flg" in "flagment. one": f at 0, l at 1, g at 4, so matched reaches 3 and the
            // token matches; "gf" stops at 1 because no f follows the g.
            return matched == token.Length;
        }
    }
}
