/*
 * Reads and writes the .cmapc XML that links label points across maps, checks those links against
 * the loaded maps, and writes door destinations into map label points. Parse and ToXml convert
 * between the XML and a CmapcDocument holding Links and editor Positions. Routes expands each link
 * into one or two directed CmapcRoute objects that carry the link's index, and FindRoute, Validate
 * and ApplyDoors all walk those routes rather than the raw links. Validate runs three passes over
 * the links and routes, sharing one set of broken link indices. CmapcEndpoints classifies label
 * point keys by their name prefix.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace CradleLoader.Map.Authoring
{
    /// <summary>
    /// The project-link layer (<c>.cmapc</c>): connects LabelPoints that live on
    /// DIFFERENT maps so the player can travel between them.
    ///
    /// A link is a RELATIONSHIP, not an action: "this exit point leads to that entry
    /// point". <see cref="ApplyDoors"/> writes the destination of each door exit
    /// point into that point's data.
    ///
    /// One direction per link; <see cref="CmapcLink.OneWay"/> opts out of the reverse.
    /// </summary>
    public sealed class CmapcDocument
    {
        /// <summary>
        /// Parse rejects any other version, while ToXml writes Version exactly as it is set.
        /// </summary>
        public const int CurrentVersion = 1;
        public const string Extension = ".cmapc";
        public int Version { get; set; } = CurrentVersion;
        /// <summary>
        /// A link's position in this list is its index in routes and diagnostics, and messages show
        /// it 1-based.
        /// </summary>
        public List<CmapcLink> Links { get; } = new List<CmapcLink>();

        /// <summary>Where each map's nodes sit on the link map — layout, not game
        /// data; the game ignores it.</summary>
        public List<CmapcNodePosition> Positions { get; } = new List<CmapcNodePosition>();

        /// <summary>Decode <c>.cmapc</c> XML.</summary>
        public static CmapcDocument Parse(string xml, string sourceName = Extension)
        {
            // Whitespace-only input is rejected here, before XML parsing, so the message names
            // sourceName.
            if (string.IsNullOrWhiteSpace(xml))
                throw new CmapFormatException(sourceName + " is empty.");
            XDocument document;
            // XmlException is rewrapped so callers only have to catch CmapFormatException; the
            // original is kept as the inner exception.
            try { document = XDocument.Parse(xml); }
            catch (XmlException ex) { throw new CmapFormatException(sourceName + ": " + ex.Message, ex); }

            XElement root = document.Root;
            // The root is matched by local name only, so a namespaced <cmapc> root is accepted.
            if (root == null || root.Name.LocalName != "cmapc")
                throw new CmapFormatException(sourceName + ": the root element must be <cmapc>.");

            var cmapc = new CmapcDocument();
            // The version attribute is optional; when it is absent the default CurrentVersion
            // stays and passes the check below.
            string version = (string)root.Attribute("version");
            if (version != null)
            {
                int parsed;
                if (!int.TryParse(version, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed))
                    throw new CmapFormatException(sourceName + ": invalid version '" + version + "'.");
                cmapc.Version = parsed;
            }
            // For example, version="2" parses to 2 and is rejected here.
            if (cmapc.Version != CurrentVersion)
                throw new CmapFormatException(sourceName + ": unsupported .cmapc version " + cmapc.Version +
                    "; expected " + CurrentVersion + ".");

            // With no default case, unknown child elements are skipped, and several <editor>
            // elements all append to Positions.
            foreach (XElement child in root.Elements())
            {
                switch (child.Name.LocalName)
                {
                    case "link":
                        // Missing attributes become empty strings through Attr; Validate reports
                        // them later. Only "true" in any letter case sets OneWay, so "1" or "yes"
                        // read as false.
                        cmapc.Links.Add(new CmapcLink
                        {
                            Map = Attr(child, "map"),
                            Lp = Attr(child, "lp"),
                            ToMap = Attr(child, "toMap"),
                            ToLp = Attr(child, "toLp"),
                            OneWay = string.Equals(Attr(child, "oneWay"), "true", StringComparison.OrdinalIgnoreCase)
                        });
                        break;
                    case "editor":
                        // A node whose x or y is missing or not a number gets 0 through Number.
                        foreach (XElement node in child.Elements().Where(x => x.Name.LocalName == "node"))
                            cmapc.Positions.Add(new CmapcNodePosition
                            {
                                Map = Attr(node, "map"),
                                X = Number(node, "x"),
                                Y = Number(node, "y")
                            });
                        break;
                }
            }
            return cmapc;
        }

        /// <summary>Encode to <c>.cmapc</c> XML.</summary>
        public string ToXml()
        {
            var root = new XElement("cmapc", new XAttribute("version", Version));
            foreach (CmapcLink link in Links)
            {
                // Null keys are written as empty attributes, which Parse reads back as empty
                // strings.
                var element = new XElement("link",
                    new XAttribute("map", link.Map ?? ""),
                    new XAttribute("lp", link.Lp ?? ""),
                    new XAttribute("toMap", link.ToMap ?? ""),
                    new XAttribute("toLp", link.ToLp ?? ""));
                // oneWay is written only when it is set, which matches Parse treating a missing
                // attribute as false.
                if (link.OneWay) element.Add(new XAttribute("oneWay", "true"));
                root.Add(element);
            }
            // The editor element is written only when there are positions.
            if (Positions.Count > 0)
                root.Add(new XElement("editor", Positions.Select(p => new XElement("node",
                    new XAttribute("map", p.Map ?? ""),
                    new XAttribute("x", p.X.ToString("0.##", CultureInfo.InvariantCulture)),
                    new XAttribute("y", p.Y.ToString("0.##", CultureInfo.InvariantCulture))))));
            var document = new XDocument(new XDeclaration("1.0", "utf-8", null), root);
            // The declaration is placed ahead of the root by hand, and the text ends with a
            // newline.
            return document.Declaration + "\n" + root + "\n";
        }

        /// <summary>
        /// Every directed exit in the project: both ways of each non-one-way link.
        /// An exit here is <c>Map/Lp -> ToMap/ToLp</c>.
        /// </summary>
        public IEnumerable<CmapcRoute> Routes()
        {
            // The iterator is lazy, so every call walks Links again. For each link it yields the
            // forward route first, then the reverse route.
            for (int i = 0; i < Links.Count; i++)
            {
                CmapcLink link = Links[i];
                // For example, A/ExitR_1 <-> B/ExitL_1 yields A/ExitR_1 -> B/ExitL_1 and then
                // B/ExitL_1 -> A/ExitR_1, both with LinkIndex i.
                yield return new CmapcRoute(link.Map, link.Lp, link.ToMap, link.ToLp, i);
                if (!link.OneWay)
                    yield return new CmapcRoute(link.ToMap, link.ToLp, link.Map, link.Lp, i);
            }
        }

        /// <summary>
        /// The route that leaves through a given exit point, or null.
        /// </summary>
        public CmapcRoute FindRoute(string map, string lp)
        {
            // Keys are compared with ordinal ==, and the first match wins, so when a source is
            // duplicated the earlier link's route is returned.
            return Routes().FirstOrDefault(r => r.Map == map && r.Lp == lp);
        }

        /// <summary>
        /// Check every link against the maps in the project. <paramref name="lookup"/>
        /// resolves a map key to its loaded <see cref="CmapDocument"/> (null when the
        /// map is not in the project), so the gate can verify that the label point a
        /// link names actually exists rather than trusting the key.
        /// </summary>
        public List<CmapcDiagnostic> Validate(Func<string, CmapDocument> lookup)
        {
            var diagnostics = new List<CmapcDiagnostic>();
            // Indices added here in the first two passes make the duplicate pass skip those links.
            var broken = new HashSet<int>(); // links that failed a check

            for (int i = 0; i < Links.Count; i++)
            {
                CmapcLink link = Links[i];
                string label = link.Describe();
                // A link with any blank key gets one error, and continue skips the same-map and
                // lookup checks for it.
                if (string.IsNullOrWhiteSpace(link.Map) || string.IsNullOrWhiteSpace(link.Lp) ||
                    string.IsNullOrWhiteSpace(link.ToMap) || string.IsNullOrWhiteSpace(link.ToLp))
                {
                    diagnostics.Add(CmapcDiagnostic.Error(i, "Link " + (i + 1) + " is missing a map or label point key."));
                    broken.Add(i);
                    continue;
                }
                if (link.Map == link.ToMap)
                {
                    diagnostics.Add(CmapcDiagnostic.Error(i, label + ": both ends are on map '" + link.Map + "'. Links connect two different maps."));
                    broken.Add(i);
                    continue;
                }
                // Without a lookup, only the structural checks run here; the route passes below
                // still run.
                if (lookup == null) continue;

                // Both ends are evaluated before combining, so a link with two bad ends reports
                // both.
                bool fromBroken = CheckEnd(lookup, link.Map, link.Lp, i, label, diagnostics);
                bool toBroken = CheckEnd(lookup, link.ToMap, link.ToLp, i, label, diagnostics);
                if (fromBroken || toBroken) broken.Add(i);
            }

            // Every route must leave through an exit point; an edge exit must land
            // on the opposite edge of the other map.
            foreach (CmapcRoute route in Routes())
            {
                CmapcLink link = Links[route.LinkIndex];
                // Links that failed the blank or same-map checks are skipped here, because they
                // have already been reported. Links that failed the lookup checks still get the
                // exit-kind checks.
                if (string.IsNullOrWhiteSpace(route.Map) || string.IsNullOrWhiteSpace(route.Lp) || string.IsNullOrWhiteSpace(route.ToMap) || string.IsNullOrWhiteSpace(route.ToLp)) continue;
                if (link.Map == link.ToMap) continue;

                string name = link.Describe();
                // Only the leaving end of each route is classified. A two-way link therefore
                // requires both of its ends to be exits, because each end starts a route.
                CmapcEndpointKind kind = CmapcEndpoints.Classify(route.Lp);
                if (kind == CmapcEndpointKind.Other)
                {
                    diagnostics.Add(CmapcDiagnostic.Error(route.LinkIndex,
                        name + ": '" + route.Lp + "' is not an exit (ExitL/T/R/B_ or ExitD_), so the player cannot leave through it." +
                        (link.OneWay ? "" : " Make the link one-way, starting from the exit.")));
                    broken.Add(route.LinkIndex);
                }
                else if (kind == CmapcEndpointKind.Edge)
                {
                    char side, landing;
                    string edgeName;
                    // This call always succeeds because Classify returned Edge; the name it
                    // outputs is unused and is overwritten next.
                    CmapcEndpoints.TryParseEdge(route.Lp, out side, out edgeName);
                    // For example, ExitR_x must land on an ExitL_* key, so landing on ExitT_y or
                    // on a door key fails.
                    if (!CmapcEndpoints.TryParseEdge(route.ToLp, out landing, out edgeName) || landing != CmapcEndpoints.Opposite(side))
                    {
                        diagnostics.Add(CmapcDiagnostic.Error(route.LinkIndex,
                            name + ": the edge exit '" + route.Lp + "' must land on an Exit" + CmapcEndpoints.Opposite(side) +
                            "_ edge exit of the other map, not on '" + route.ToLp + "'."));
                        broken.Add(route.LinkIndex);
                    }
                }
            }

            // Duplicate sources. Routes for links that already failed a check
            // are skipped, so one bad link reports once.
            var seen = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (CmapcRoute route in Routes())
            {
                if (broken.Contains(route.LinkIndex)) continue;
                CmapcLink link = Links[route.LinkIndex];
                if (string.IsNullOrWhiteSpace(route.Map) || string.IsNullOrWhiteSpace(route.Lp)) continue;
                if (link.Map == link.ToMap) continue;

                // The map and label point are joined with a newline and compared ordinally, so A/B
                // + C and A + B/C stay distinct.
                string key = route.Map + "\n" + route.Lp;
                int previous;
                if (seen.TryGetValue(key, out previous))
                {
                    // The message names the link that first claimed the source. A third claimant
                    // is also reported against that first link, because the stored index is never
                    // replaced.
                    if (previous != route.LinkIndex)
                        diagnostics.Add(CmapcDiagnostic.Error(route.LinkIndex,
                            link.Describe() + ": '" + route.Map + "/" + route.Lp + "' already leads somewhere (link " + (previous + 1) + ")."));
                    continue;
                }
                seen.Add(key, route.LinkIndex);
            }
            return diagnostics;
        }

        /// <summary>
        /// Write every door route of <paramref name="map"/> into its label points:
        /// each door exit point that starts a route gets a <c>goto</c> line naming the
        /// destination map and a <c>jump_at</c> line naming the destination label point.
        ///
        /// Returns the number of exit points rewritten.
        /// </summary>
        public int ApplyDoors(CmapDocument map)
        {
            if (map == null) throw new ArgumentNullException(nameof(map));
            int applied = 0;
            foreach (CmapcRoute route in Routes())
            {
                // Only routes that leave this map are written; map.Key is compared with ordinal
                // ==.
                if (route.Map != map.Key) continue;
                // Edge routes are skipped because only door exits receive a destination.
                if (CmapcEndpoints.Classify(route.Lp) != CmapcEndpointKind.Door) continue;

                // Every label point with the key, in every layer, is rewritten and counted, so
                // applied counts elements, not routes. Validate is not consulted first.
                foreach (CmapElement element in map.Layers.SelectMany(l => l.Elements)
                    .Where(e => e.Kind == CmapElementKind.LabelPoint && e.Key == route.Lp))
                {
                    // goto is set first, and jump_at is then set on the result, so both lines end
                    // up in the comment.
                    element.Comment = CmapcMeta.SetLine(CmapcMeta.SetLine(element.Comment, "goto", route.ToMap),
                        "jump_at", route.ToLp);
                    applied++;
                }
            }
            return applied;
        }

        private static bool CheckEnd(Func<string, CmapDocument> lookup, string mapKey, string lp, int index,
            string name, List<CmapcDiagnostic> diagnostics)
        {
            // A null result means the map is not in the project. It is reported as an error, and
            // the label point check is skipped.
            CmapDocument map = lookup(mapKey);
            if (map == null)
            {
                diagnostics.Add(CmapcDiagnostic.Error(index, name + ": map '" + mapKey + "' is not in the project."));
                return true;
            }
            // The label point may be on any layer of the map.
            bool found = map.Layers.Any(l => l.Elements.Any(e => e.Kind == CmapElementKind.LabelPoint && e.Key == lp));
            if (!found)
            {
                diagnostics.Add(CmapcDiagnostic.Error(index, name + ": map '" + mapKey + "' has no label point '" + lp + "'."));
                return true;
            }
            return false;
        }

        private static string Attr(XElement element, string name)
        {
            // A missing attribute yields an empty string, and surrounding whitespace is trimmed.
            return ((string)element.Attribute(name) ?? "").Trim();
        }

        private static double Number(XElement element, string name)
        {
            double value;
            // A missing or non-numeric attribute yields 0 instead of throwing.
            return double.TryParse((string)element.Attribute(name), NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                ? value : 0;
        }
    }

    /// <summary>One cross-map connection.</summary>
    public sealed class CmapcLink
    {
        public string Map { get; set; } = "";
        public string Lp { get; set; } = "";
        public string ToMap { get; set; } = "";
        public string ToLp { get; set; } = "";

        /// <summary>
        /// One direction only: the link leads from <c>Map/Lp</c> to <c>ToMap/ToLp</c>
        /// and no route is made back.
        /// </summary>
        public bool OneWay { get; set; }

        public string Describe()
        {
            // For example, a two-way link gives "A/ExitR_1 <-> B/ExitL_1".
            return Map + "/" + Lp + (OneWay ? " -> " : " <-> ") + ToMap + "/" + ToLp;
        }
    }

    /// <summary>
    /// One directed exit on the link map: leaving <c>Map</c> at <c>Lp</c> arrives at
    /// <c>ToMap</c>/<c>ToLp</c>. Produced by <see cref="CmapcDocument.Routes"/>,
    /// one per direction of a non-one-way link.
    /// </summary>
    public sealed class CmapcRoute
    {
        public CmapcRoute(string map, string lp, string toMap, string toLp, int linkIndex)
        {
            Map = map; Lp = lp; ToMap = toMap; ToLp = toLp; LinkIndex = linkIndex;
        }
        public string Map { get; }
        public string Lp { get; }
        public string ToMap { get; }
        public string ToLp { get; }
        /// <summary>
        /// LinkIndex is an index into CmapcDocument.Links for the link this route came from.
        /// </summary>
        public int LinkIndex { get; }
    }

    /// <summary>
    /// Editor layout for one map node. It is read from &lt;editor&gt; and never read by the route
    /// or validation code.
    /// </summary>
    public sealed class CmapcNodePosition
    {
        public string Map { get; set; } = "";
        public double X { get; set; }
        public double Y { get; set; }
    }

    /// <summary>
    /// The LabelPoint naming conventions the link gate checks: an edge exit is
    /// called <c>ExitL_*</c>, <c>ExitT_*</c>, <c>ExitR_*</c> or <c>ExitB_*</c>, a
    /// door exit <c>ExitD_*</c>.
    /// </summary>
    public static class CmapcEndpoints
    {
        /// <summary>
        /// Both patterns are case-sensitive and anchored only at the start, and they require at
        /// least one non-space character after the underscore. "ExitR_" alone is therefore Other,
        /// and "ExitD_x" never matches the edge class.
        /// </summary>
        private static readonly Regex EdgePattern = new Regex(@"^Exit([LTRB])_(\S+)", RegexOptions.CultureInvariant);
        private static readonly Regex DoorPattern = new Regex(@"^ExitD_(\S+)", RegexOptions.CultureInvariant);

        public static CmapcEndpointKind Classify(string lpKey)
        {
            // A null or empty key is Other.
            if (string.IsNullOrEmpty(lpKey)) return CmapcEndpointKind.Other;
            if (EdgePattern.IsMatch(lpKey)) return CmapcEndpointKind.Edge;
            if (DoorPattern.IsMatch(lpKey)) return CmapcEndpointKind.Door;
            return CmapcEndpointKind.Other;
        }

        public static bool TryParseEdge(string lpKey, out char side, out string name)
        {
            // A null key is matched as an empty string, so it fails and leaves side as '\0' and
            // name as "".
            Match match = EdgePattern.Match(lpKey ?? "");
            side = match.Success ? match.Groups[1].Value[0] : '\0';
            name = match.Success ? match.Groups[2].Value : "";
            return match.Success;
        }

        /// <summary>The opposite edge: walking off the RIGHT edge puts you in the
        /// next map at its LEFT edge.</summary>
        public static char Opposite(char side)
        {
            switch (side)
            {
                case 'L': return 'R';
                case 'R': return 'L';
                case 'T': return 'B';
                case 'B': return 'T';
                // Unknown sides map to '\0'. In Validate, side always comes from a successful edge
                // match.
                default: return '\0';
            }
        }
    }

    /// <summary>
    /// A message about one link, identified by its index in Links; Validate creates only errors.
    /// </summary>
    public sealed class CmapcDiagnostic
    {
        private CmapcDiagnostic(CmapcSeverity severity, int linkIndex, string message)
        {
            Severity = severity;
            LinkIndex = linkIndex;
            Message = message;
        }
        public CmapcSeverity Severity { get; }
        public int LinkIndex { get; }
        public string Message { get; }
        public static CmapcDiagnostic Error(int linkIndex, string message) =>
            new CmapcDiagnostic(CmapcSeverity.Error, linkIndex, message);
        public static CmapcDiagnostic Warning(int linkIndex, string message) =>
            new CmapcDiagnostic(CmapcSeverity.Warning, linkIndex, message);
        /// <summary>
        /// For example, an error prints as "Error: " followed by the message.
        /// </summary>
        public override string ToString() => Severity + ": " + Message;
    }
}
