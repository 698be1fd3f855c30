/*
 * Stores pending plugin on and off requests as a PluginToggles XML document of Toggle elements,
 * each with a relative Path and an Enabled flag. Read turns the file into a case-insensitive
 * dictionary. Write saves a dictionary in sorted order through a temporary file, or deletes the
 * file when there is nothing to save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Linq;

namespace CradleLoader.Loader.Packages
{
    /// <summary>
    /// Requests to enable or disable plugin files, keyed case-insensitively by the plugin file's path relative to the plugins folder. Writing an empty set of requests deletes the file.
    /// </summary>
    internal static class PluginToggleFile
    {
        internal static Dictionary<string, bool> Read(string path)
        {
            // The case-insensitive comparer makes "Foo.dll" and "foo.dll" one key; when both
            // appear, the later Toggle wins.
            Dictionary<string, bool> requests = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(path))
            {
                return requests;
            }
            XElement root;
            using (FileStream stream = File.OpenRead(path))
            {
                root = XDocument.Load(stream).Root;
            }
            if (root?.Name.LocalName != "PluginToggles")
            {
                // Unlike a missing file, which yields an empty result, a file with a foreign root
                // is an error.
                throw new InvalidDataException(path + " is not a plugin toggle request file.");
            }
            foreach (XElement toggle in root.Elements("Toggle"))
            {
                string relativePath = (string)toggle.Attribute("Path");
                // An Enabled value that is present but not a boolean throws FormatException.
                bool? enabled = (bool?)toggle.Attribute("Enabled");
                // Incomplete entries are skipped rather than guessed at.
                if (!string.IsNullOrEmpty(relativePath) && enabled.HasValue)
                {
                    requests[relativePath] = enabled.Value;
                }
            }
            return requests;
        }

        internal static void Write(string path, IReadOnlyDictionary<string, bool> requests)
        {
            if (requests.Count == 0)
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                return;
            }
            // Sorting by path, case-insensitively, gives the same file content for the same
            // requests whatever the dictionary's own order.
            XElement root = new XElement("PluginToggles", System.Linq.Enumerable.Select(System.Linq.Enumerable.OrderBy(requests, r => r.Key, StringComparer.OrdinalIgnoreCase), r =>
                new XElement("Toggle", new XAttribute("Path", r.Key), new XAttribute("Enabled", r.Value))));

            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temp = path + ".tmp";
            XmlWriterSettings settings = new XmlWriterSettings { Indent = true, Encoding = new System.Text.UTF8Encoding(false) };
            using (XmlWriter writer = XmlWriter.Create(temp, settings))
            {
                new XDocument(root).Save(writer);
            }
            // Replaces an existing file in one step, or moves the temporary file into place on a
            // first save.
            if (File.Exists(path))
            {
                File.Replace(temp, path, null);
            }
            else
            {
                File.Move(temp, path);
            }
        }
    }
}
