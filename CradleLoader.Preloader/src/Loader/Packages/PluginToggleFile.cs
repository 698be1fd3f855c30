/*
 * Stores pending plugin enable and disable requests as a PluginToggles XML file, keyed by plugin
 * path with case ignored. Read turns the file into a dictionary and Write turns a dictionary back
 * into the file. When nothing is left to request, Write deletes the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace CradleLoader.Loader.Packages;

internal static class PluginToggleFile
{
    internal static Dictionary<string, bool> Read(string path)
    {
        // Keys ignore case, so toggles for Mods/A.dll and mods/a.dll collapse into one, and the
        // later one wins.
        var requests = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(path))
            return requests;

        XElement root;
        using (var stream = File.OpenRead(path))
            root = XDocument.Load(stream).Root;
        // Unlike the mod state file, a wrong root is an error, not an absent file.
        if (root?.Name.LocalName != "PluginToggles")
            throw new InvalidDataException($"{path} is not a plugin toggle request file.");

        foreach (var toggle in root.Elements("Toggle"))
        {
            var relative = (string) toggle.Attribute("Path");
            var enabled = (bool?) toggle.Attribute("Enabled");
            // A toggle without a path or an Enabled attribute is skipped and does not fail the
            // read.
            if (!string.IsNullOrEmpty(relative) && enabled != null)
                requests[relative] = enabled.Value;
        }
        return requests;
    }

    internal static void Write(string path, IReadOnlyDictionary<string, bool> requests)
    {
        // Deleting the file has the same effect as an empty file, because Read returns an empty
        // dictionary when there is no file.
        if (requests.Count == 0)
        {
            if (File.Exists(path))
                File.Delete(path);
            return;
        }

        // Sorted by path with case ignored, so the same requests always produce the same file.
        var root = new XElement("PluginToggles",
            requests.OrderBy(r => r.Key, StringComparer.OrdinalIgnoreCase)
                .Select(r => new XElement("Toggle", new XAttribute("Path", r.Key), new XAttribute("Enabled", r.Value))));

        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // Written to another file and replaced at the end: the loader must never read this half written.
        var partial = path + ".tmp";
        var settings = new XmlWriterSettings {Indent = true, Encoding = new System.Text.UTF8Encoding(false)};
        using (var writer = XmlWriter.Create(partial, settings))
            new XDocument(root).Save(writer);
        if (File.Exists(path))
            File.Replace(partial, path, null);
        else
            File.Move(partial, path);
    }
}
