/*
 * Rebuilds, on each ScanAll, the set of custom maps and map-to-map connections that plugin
 * assemblies declare through attributed classes. Each class marked CLCmap yields its XML from a
 * public static Xml property, which is parsed and kept under its key unless that key is already
 * taken. Each mod's first class marked CLCmapConnections adds its links to a shared pool, and the
 * mod that wrote each link is recorded. Only after every assembly is scanned does Merge validate
 * the pool against the accepted maps, drop faulty links and publish the result. Find, FindRoute,
 * OwnerOfRoute and ConnectedMapKeys then read that published state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Core.Logging.Interpolation;
using BepInEx.Logging;
using CradleLoader.Errors;
using CradleLoader.Loader;
using CradleLoader.Map.Authoring;

namespace CradleLoader.Map.Internal;

internal static class MapRegistry
{
    internal sealed class Registered
    {
        internal string Key;
        internal Assembly Owner;
        internal string Xml;
        internal CmapDocument Document;
    }

    private const string Tag = "[CradleLoader.Map]";
    private const string XmlProperty = "Xml";

    /// <summary>
    /// Keys compare ordinally and the first registration wins, because RegisterMap rejects later
    /// duplicates; which mod is first follows assembly and type scan order.
    /// </summary>
    private static readonly Dictionary<string, Registered> maps =
        new Dictionary<string, Registered>(StringComparer.Ordinal);

    /// <summary>
    /// Gets one note for each error on a skipped link and is emptied at the start of every scan.
    /// </summary>
    private static readonly List<string> connectionNotes = new List<string>();

    /// <summary>
    /// Lookups use the same link objects that were pooled, so a link's owner survives the index
    /// shifts that Merge causes when it removes links.
    /// </summary>
    private static readonly Dictionary<CmapcLink, string> linkOwners =
        new Dictionary<CmapcLink, string>();

    private static CmapcDocument connections = new CmapcDocument();

    internal static IReadOnlyList<Registered> Maps
    {
        get
        {
            // Returns a new array sorted by key, so callers get a stable order that a later rescan
            // does not change under them.
            return maps.Values
                .OrderBy(m => m.Key, StringComparer.Ordinal).ToArray();
        }
    }

    internal static CmapcDocument Connections { get { return connections; } }
    internal static IReadOnlyList<string> SkippedLinks { get { return connectionNotes; } }

    internal static Registered Find(string key)
    {
        Registered m;
        return key != null && maps.TryGetValue(key, out m) ? m : null;
    }

    internal static CmapcRoute FindRoute(string map, string lp)
    {
        return connections.FindRoute(map, lp);
    }

    /// <summary>The mod that authored the link behind a route, or null.</summary>
    internal static string OwnerOfRoute(CmapcRoute route)
    {
        // LinkIndex is a position in the published link list; an index out of range yields null
        // instead of throwing.
        if (route == null || route.LinkIndex < 0 || route.LinkIndex >= connections.Links.Count)
        {
            return null;
        }
        string owner;
        return linkOwners.TryGetValue(connections.Links[route.LinkIndex], out owner) ? owner : null;
    }

    /// <summary>Map keys mentioned by surviving connections.</summary>
    internal static IEnumerable<string> ConnectedMapKeys()
    {
        // Each link contributes both of its ends; for example, links A to B and B to C yield A, B
        // and C once each.
        return connections.Links.SelectMany(l => new[] { l.Map, l.ToMap })
            .Distinct(StringComparer.Ordinal).ToArray();
    }

    /// <summary>Scans every plugin assembly for maps and connections.</summary>
    internal static void ScanAll()
    {
        // Clearing everything first lets a rescan rebuild the state instead of adding duplicates
        // to the previous results.
        maps.Clear();
        connectionNotes.Clear();
        linkOwners.Clear();
        connections = new CmapcDocument();
        List<CmapcLink> links = new List<CmapcLink>();

        foreach (Assembly assembly in CLAPI.Modules.PluginAssemblies)
        {
            // The mod name, or the assembly name when there is none, is the name that every error
            // for this assembly is reported under.
            string source = ModulesAPI.ModNameOf(assembly) ?? assembly.GetName().Name;
            // Is reset for each assembly, so every mod gets one connections class; later ones are
            // reported and ignored.
            bool hasConnections = false;
            foreach (Type type in CLAPI.Types.Of(assembly))
            {
                // Catching per type lets one faulty class fail on its own while the scan continues
                // with the rest.
                try
                {
                    if (type.GetCustomAttribute<CLCmapAttribute>(false) != null)
                    {
                        RegisterMap(type, assembly, source);
                    }
                    if (type.GetCustomAttribute<CLCmapConnectionsAttribute>(false) != null)
                    {
                        if (hasConnections)
                        {
                            ErrorLog.ReportContent(source,
                                Tag + " [CLCmapConnections] " + type.FullName
                                + " is ignored: " + source + " already has a connections class.");
                        }
                        else
                        {
                            hasConnections = true;
                            ReadConnections(type, source, links);
                        }
                    }
                }
                catch (Exception e)
                {
                    CLAPI.Errors.Report(e, "scanning " + type.FullName + " from " + source);
                }
            }
        }

        // Merging after all assemblies are scanned lets a link refer to a map from any mod,
        // whatever order the mods were scanned in.
        Merge(links);
        Plugin.Logger.LogInfo(
            $"{Tag} Registered {maps.Count} .cmap map(s) and {connections.Links.Count} connection(s).");
    }

    /// <summary>Reads, parses and filters one [CLCmap] class.</summary>
    private static void RegisterMap(Type type, Assembly assembly, string source)
    {
        string who = "[CLCmap] " + type.FullName + " (" + source + ")";
        string xml = ReadXml(type, who, source);
        if (xml == null)
        {
            return;
        }

        CmapDocument document;
        try
        {
            document = CmapDocument.Parse(xml, type.Name + ".cmap");
        }
        catch (Exception e)
        {
            ErrorLog.ReportContent(
                source, Tag + " " + who + " is rejected: the XML does not parse: " + e.Message);
            return;
        }

        Registered taken;
        // A second class that declares an existing key is rejected, and the message names the
        // assembly that got the key first.
        if (maps.TryGetValue(document.Key, out taken))
        {
            ErrorLog.ReportContent(source,
                Tag + " " + who + " is rejected: key '" + document.Key
                + "' is already registered by " + taken.Owner.GetName().Name + ".");
            return;
        }

        maps[document.Key] = new Registered
        {
            Key = document.Key,
            Owner = assembly,
            Xml = xml,
            Document = document
        };
    }

    /// <summary>Reads one [CLCmapConnections] class into the pool; Merge validates later.</summary>
    private static void ReadConnections(Type type, string source, List<CmapcLink> links)
    {
        string who = "[CLCmapConnections] " + type.FullName + " (" + source + ")";
        string xml = ReadXml(type, who, source);
        if (xml == null)
        {
            return;
        }

        try
        {
            CmapcDocument document = CmapcDocument.Parse(xml, type.Name + ".cmapc");
            // Parse runs before anything is added, so a document that fails to parse contributes
            // no links and no owners.
            links.AddRange(document.Links);
            foreach (CmapcLink link in document.Links)
            {
                linkOwners[link] = source;
            }
        }
        catch (Exception e)
        {
            ErrorLog.ReportContent(
                source, Tag + " " + who + " is rejected: the XML does not parse: " + e.Message);
        }
    }

    /// <summary>Reads the class's public static string Xml property.</summary>
    private static string ReadXml(Type type, string who, string source)
    {
        PropertyInfo property = type.GetProperty(
            XmlProperty, BindingFlags.Public | BindingFlags.Static);
        // The property must be exactly of type string; a property of any other type, or one that
        // is not public and static, is rejected.
        if (property == null || property.PropertyType != typeof(string))
        {
            ErrorLog.ReportContent(source,
                Tag + " " + who + " is rejected: it needs a public static string Xml property.");
            return null;
        }
        try
        {
            // An exception thrown by the getter goes to CLAPI.Errors rather than the content log,
            // and the class is skipped.
            string xml = property.GetValue(null, null) as string;
            if (xml == null)
            {
                ErrorLog.ReportContent(source,
                    Tag + " " + who + " is rejected: Xml returned null.");
            }
            return xml;
        }
        catch (Exception e)
        {
            CLAPI.Errors.Report(e, "reading Xml of " + type.FullName + " from " + source);
            return null;
        }
    }

    /// <summary>Validates the merged pool, removing the defective link by link until it passes.</summary>
    private static void Merge(List<CmapcLink> links)
    {
        CmapcDocument merged = new CmapcDocument();
        merged.Links.AddRange(links);

        // Validate resolves map keys only through the maps that RegisterMap accepted in this scan.
        Func<string, CmapDocument> find = key =>
        {
            Registered m = Find(key);
            return m == null ? null : m.Document;
        };

        // Removing links can change the results for the links that remain, so the pool is
        // validated again until one pass has no errors. Every pass that finds errors removes at
        // least one link, so the loop ends. Warnings are logged on every pass, so a warning may
        // appear more than once.
        for (;;)
        {
            List<CmapcDiagnostic> diagnostics = merged.Validate(find);
            List<CmapcDiagnostic> errors = diagnostics
                .Where(d => d.Severity == CmapcSeverity.Error).ToList();

            foreach (CmapcDiagnostic d in diagnostics.Where(d => d.Severity != CmapcSeverity.Error))
            {
                Plugin.Logger.LogWarning(Tag + " " + d);
            }
            if (errors.Count == 0)
            {
                break;
            }

            foreach (CmapcDiagnostic e in errors)
            {
                string note = merged.Links[e.LinkIndex].Describe() + ": " + e.Message;
                connectionNotes.Add(note);
                string owner;
                linkOwners.TryGetValue(merged.Links[e.LinkIndex], out owner);
                ErrorLog.ReportContent(owner, Tag + " Skipped connection " + note);
            }

            // Removing from the highest index down keeps the lower indices valid; Distinct handles
            // a link with several errors. Errors at 1, 3 and 3 remove index 3 and then index 1.
            int[] indices = errors.Select(e => e.LinkIndex).Distinct()
                .OrderByDescending(i => i).ToArray();
            foreach (int i in indices)
            {
                merged.Links.RemoveAt(i);
            }
        }

        // Only the fully validated list is published, so Connections never holds the raw pool.
        connections = merged;
    }
}
