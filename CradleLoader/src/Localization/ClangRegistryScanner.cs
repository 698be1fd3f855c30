/*
 * Registers the texts that mod packages ship as loose .clang files. A package puts them under
 * Data/Localization/ in its .cmod; the preloader installs them to content/Localization/<id>, which
 * ModPackage.DataDirectoryOf("Localization") names. Every *.clang file there, in any sub-folder,
 * is read as UTF-8 text with one "key=text" entry per line. The file name says which language its
 * texts are: "texts.clang" holds the neutral text (shown when no variant fits the current locale),
 * "texts.zh.clang", "texts.zh-tc.clang", "texts.ja.clang" and so on hold the variants for those
 * locales. Blank lines and lines starting with '#' are skipped, the key may carry the "&&" marker,
 * key and text are trimmed, and "\n" in a text stands for a line break ("\\" for a backslash).
 * Each package's texts are gathered by key and then registered with the package id as their
 * source, so the first registration of a key still wins.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using CradleLoader.Loader;
using CradleLoader.Loader.Packages;

namespace CradleLoader.Localization
{
    internal static class ClangRegistryScanner
    {
        /// <summary>The data module the texts are installed under.</summary>
        private const string Module = "Localization";

        private const string Extension = ".clang";

        internal static void ScanAll()
        {
            int total = 0;
            foreach (ModPackage package in ModPackageRegistry.Loaded)
            {
                string directory = package.DataDirectoryOf(Module);
                if (directory == null || !Directory.Exists(directory)) continue;
                // One package's unreadable file is reported and the other packages still register.
                try { total += Register(package, directory); }
                catch (Exception ex) { CLAPI.Errors.Report(ex, "reading the .clang texts of " + package.Id); }
            }
            if (total > 0) Plugin.Logger.LogInfo($"[CradleLoader] Read {total} text(s) from .clang files.");
        }

        private static int Register(ModPackage package, string directory)
        {
            var texts = new Dictionary<string, (string Neutral, Dictionary<string, string> Values)>(StringComparer.Ordinal);
            string[] files = Directory.GetFiles(directory, "*" + Extension, SearchOption.AllDirectories);
            // Sorted so that the same files always give the same text for a key written twice.
            Array.Sort(files, StringComparer.Ordinal);
            foreach (string file in files)
            {
                // "texts.zh-tc.clang" gives "zh-tc"; "texts.clang" gives null, the neutral text.
                string locale = Path.GetExtension(Path.GetFileNameWithoutExtension(file));
                locale = string.IsNullOrEmpty(locale) ? null : locale.Substring(1);
                foreach (string line in File.ReadAllLines(file, Encoding.UTF8))
                {
                    string trimmed = line.Trim();
                    int equals = trimmed.IndexOf('=');
                    if (trimmed.Length == 0 || trimmed[0] == '#' || equals <= 0) continue;
                    string key = trimmed.Substring(0, equals).Trim();
                    // Grouped by the bare key, so "&&k" in one file and "k" in another are one text.
                    if (LocalizedString.TryGetKey(key, out string bare)) key = bare;
                    string text = Unescape(trimmed.Substring(equals + 1).Trim());
                    if (!texts.TryGetValue(key, out var entry))
                        entry = (null, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
                    if (locale == null) entry.Neutral = text;
                    else entry.Values[locale] = text;
                    texts[key] = entry;
                }
            }

            foreach (var pair in texts)
            {
                var text = new LocalizedText(pair.Value.Neutral);
                foreach (var value in pair.Value.Values) text[value.Key] = value.Value;
                CLAPI.Localization.Register(pair.Key, text, "[" + package.Id + "]");
            }
            return texts.Count;
        }

        private static string Unescape(string text)
        {
            if (text.IndexOf('\\') < 0) return text;
            var result = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '\\' && i + 1 < text.Length)
                {
                    char next = text[++i];
                    result.Append(next == 'n' ? '\n' : next == 't' ? '\t' : next);
                }
                else result.Append(c);
            }
            return result.ToString();
        }
    }
}
