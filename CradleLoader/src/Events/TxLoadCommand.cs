/*
 * Handles TX_LOAD <text key> <text>: puts the text into the game's text entry of that key. The
 * text may be a localization key ("&&key"), resolved in the current language. The game rebuilds
 * its text entries when it reloads its texts (a language change), so every override is kept and
 * ReapplyAll puts it back afterwards, resolved anew; ResetForNewGame, run when a game scene
 * starts, gives the entries their own text back and forgets the overrides.
 */
namespace CradleLoader.Events;

using System;
using System.Collections.Generic;
using CradleLoader;
using XX;

internal static class TxLoadCommand
{
    private sealed class Override
    {
        internal string Text;
        /// <summary>The entry's own text, taken before the override was first put in.</summary>
        internal string Original;
    }

    private static readonly Dictionary<string, Override> overrides = new Dictionary<string, Override>(StringComparer.Ordinal);

    internal static void Handle(CsvReader r)
    {
        if (r == null) return;
        string where = EventLine.At(EventLine.Where(r));
        try { Run(r, where); }
        catch (Exception e) { CLAPI.Errors.Report(e, "TX_LOAD" + where); }
    }

    private static void Run(CsvReader r, string where)
    {
        string[] args = EventLine.SplitArgs(r);
        if (args.Length < 2 || string.IsNullOrEmpty(args[0]))
        {
            EventLog.Warn("TX_LOAD needs: TX_LOAD <text key> <text or &&localization key>" + where);
            return;
        }
        string key = args[0];
        // Cells after the key are one text, so a text the script split at its spaces stays whole.
        string text = string.Join(" ", args, 1, args.Length - 1);
        TX tx = TX.getTX(key, true, true, null);
        if (tx == null)
        {
            EventLog.Warn($"TX_LOAD: the game has no text '{key}'" + where + ".");
            return;
        }
        if (!overrides.TryGetValue(key, out Override entry))
        {
            entry = new Override { Original = tx.text };
            overrides.Add(key, entry);
        }
        entry.Text = text;
        tx.setContent(CLAPI.Localization.Text(text));
    }

    /// <summary>Whether TX_LOAD holds an override of the text key.</summary>
    internal static bool Overrides(string key) => overrides.ContainsKey(key);

    /// <summary>Puts every override back into the entries the reload rebuilt.</summary>
    internal static void ReapplyAll()
    {
        foreach (KeyValuePair<string, Override> pair in overrides)
        {
            try
            {
                TX tx = TX.getTX(pair.Key, true, true, null);
                if (tx == null) continue;
                // The rebuilt entry holds the game's text in the new language.
                pair.Value.Original = tx.text;
                tx.setContent(CLAPI.Localization.Text(pair.Value.Text));
            }
            catch (Exception e) { CLAPI.Errors.Report(e, "TX_LOAD reapplying '" + pair.Key + "'"); }
        }
    }

    /// <summary>Gives every overridden entry its own text back and forgets the overrides.</summary>
    internal static void ResetForNewGame()
    {
        foreach (KeyValuePair<string, Override> pair in overrides)
        {
            try { TX.getTX(pair.Key, true, true, null)?.setContent(pair.Value.Original); }
            catch (Exception e) { CLAPI.Errors.Report(e, "TX_LOAD resetting '" + pair.Key + "'"); }
        }
        overrides.Clear();
    }
}
