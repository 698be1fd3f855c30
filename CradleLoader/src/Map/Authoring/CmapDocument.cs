/*
 * Reads and writes the .cmap XML of one map and checks it before it is compiled. The root <cmap>
 * carries the map's key, size, background colour and expected CSP count; its children are a
 * <comment>, <csp key> entries, an <editor> block of <additional> lines, <mesh> rectangles,
 * <layer>s of elements and a <script> with the map's EV script. Each layer holds <chip>,
 * <picture>, <lp> (label point), <gradation>, <submap> and <joint> elements, the joint with its
 * <point>s. Parse rejects unknown elements and bad numbers with CmapFormatException naming the
 * source and line; missing attributes keep the model's defaults, and ToXml leaves defaults out, so
 * a document written and read again is the same. Validate throws on the first thing the compiler
 * or the game could not use.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace CradleLoader.Map.Authoring
{
    /// <summary>A .cmap map: its settings, its layers of elements and its script.</summary>
    public sealed class CmapDocument
    {
        /// <summary>
        /// Parse rejects any other version, and a root without a version attribute counts as this
        /// one. ToXml always writes it.
        /// </summary>
        public const int CurrentVersion = 1;
        /// <summary>
        /// Also the source name Parse puts in its error messages when the caller passes none.
        /// </summary>
        public const string Extension = ".cmap";
        /// <summary>
        /// Parse compares only the root's local name with this, so a root in an XML namespace is
        /// accepted too.
        /// </summary>
        public const string RootName = "cmap";

        /// <summary>
        /// Validate rejects a blank key. ToXml always writes the key attribute, writing null as "".
        /// </summary>
        public string Key { get; set; } = "";
        /// <summary>Size of the map in chips.</summary>
        public int Width { get; set; }
        /// <summary>
        /// Width and height are always written, even at 0, unlike the other root settings. Validate
        /// needs both to be at least 1.
        /// </summary>
        public int Height { get; set; }
        /// <summary>"#RRGGBB" or "#RRGGBBAA".</summary>
        public string Background { get; set; } = "#000000";
        public string Comment { get; set; } = "";
        /// <summary>
        /// Written only when not 0. Validate keeps it within 0 to 255, the range of a byte.
        /// </summary>
        public int CspExpectedCount { get; set; }
        /// <summary>
        /// One entry per &lt;csp&gt; element, in document order. A &lt;csp&gt; without a key
        /// attribute adds "".
        /// </summary>
        public List<string> CspKeys { get; } = new List<string>();
        /// <summary>
        /// ToXml writes an &lt;editor&gt; block only when this list has lines, so an empty
        /// &lt;editor/&gt; that is read and written again disappears.
        /// </summary>
        public List<string> EditorAdditional { get; } = new List<string>();
        /// <summary>
        /// Validate range-checks only each rectangle's Index; the other four numbers are written
        /// and read as they are.
        /// </summary>
        public List<CmapMeshRect> MeshRects { get; } = new List<CmapMeshRect>();
        /// <summary>
        /// Kept in document order, which ToXml keeps when it writes them back.
        /// </summary>
        public List<CmapLayer> Layers { get; } = new List<CmapLayer>();
        /// <summary>The map's EV script; null when the document has none.</summary>
        public string Script { get; set; }

        /// <summary>Decode .cmap XML; throws <see cref="CmapFormatException"/> when it is malformed.</summary>
        public static CmapDocument Parse(string xml, string sourceName = Extension)
        {
            // Null, empty or whitespace-only input fails here, before the XML parser, with only
            // the source name in the message.
            if (string.IsNullOrWhiteSpace(xml)) throw new CmapFormatException(sourceName + " is empty.");
            XDocument document;
            // SetLineInfo keeps line numbers on each element so Reader.Error can write them as
            // "name(12): ...". An XmlException is wrapped, with the parser's message and the
            // original exception kept as the inner one.
            try { document = XDocument.Parse(xml, LoadOptions.SetLineInfo); }
            catch (XmlException ex) { throw new CmapFormatException(sourceName + ": " + ex.Message, ex); }

            XElement root = document.Root;
            if (root == null || root.Name.LocalName != RootName)
                throw new CmapFormatException(sourceName + ": the root element must be <" + RootName + ">.");

            // One Reader per call carries the source name into every error it builds.
            var reader = new Reader(sourceName);
            // A version that is not a whole number throws from Reader.Int before the version
            // itself is compared.
            int version = reader.Int(root, "version", CurrentVersion);
            if (version != CurrentVersion)
                throw new CmapFormatException(sourceName + ": unsupported .cmap version " + version + "; expected " + CurrentVersion + ".");

            // The fallbacks match the property initialisers, so a missing root attribute leaves
            // the same value as a new CmapDocument.
            var map = new CmapDocument
            {
                Key = reader.Text(root, "key", ""),
                Width = reader.Int(root, "width", 0),
                Height = reader.Int(root, "height", 0),
                Background = reader.Text(root, "background", "#000000"),
                CspExpectedCount = reader.Int(root, "cspExpected", 0)
            };
            // Children are taken in order. A repeated <comment> or <script> overwrites the earlier
            // one, while <csp>, <mesh> and <layer> accumulate.
            foreach (XElement child in root.Elements())
            {
                switch (child.Name.LocalName)
                {
                    // Value joins all text inside the element, including text of any nested
                    // elements.
                    case "comment": map.Comment = child.Value; break;
                    case "csp": map.CspKeys.Add(reader.Text(child, "key", "")); break;
                    case "editor":
                        // Elements() skips text nodes, so only a child element other than
                        // <additional> stops the parse.
                        foreach (XElement line in child.Elements())
                        {
                            if (line.Name.LocalName != "additional") throw reader.Error(line, "unknown element <" + line.Name.LocalName + "> in <editor>");
                            map.EditorAdditional.Add(line.Value);
                        }
                        break;
                    case "mesh":
                        // Each missing mesh attribute reads as 0.
                        map.MeshRects.Add(new CmapMeshRect
                        {
                            Index = reader.Int(child, "index", 0),
                            X = reader.Int(child, "x", 0),
                            Y = reader.Int(child, "y", 0),
                            Width = reader.Int(child, "width", 0),
                            Height = reader.Int(child, "height", 0)
                        });
                        break;
                    case "layer": map.Layers.Add(reader.Layer(child)); break;
                    // An empty <script/> reads as "", not null. ToXml then writes an empty
                    // <script> back, so the presence of a script survives a round trip.
                    case "script": map.Script = child.Value; break;
                    // Any other child element aborts the whole parse. The error names the element
                    // and, when known, its line.
                    default: throw reader.Error(child, "unknown element <" + child.Name.LocalName + ">");
                }
            }
            // Parse does not call Validate. A document that parses may still fail Validate, for
            // example one with a 0x0 size.
            return map;
        }

        /// <summary>Encode to .cmap XML; attributes at their default are left out.</summary>
        public string ToXml()
        {
            // The key, size and version are always written. Every later root setting goes through
            // Put and is left out at its default.
            var root = new XElement(RootName, new XAttribute("version", CurrentVersion), new XAttribute("key", Key ?? ""),
                new XAttribute("width", Width), new XAttribute("height", Height));
            // Put compares strings ordinally, so "#000000" is left out but "000000" or "#000000FF"
            // is written as it is.
            Put(root, "background", Background, "#000000");
            Put(root, "cspExpected", CspExpectedCount, 0);
            if (!string.IsNullOrEmpty(Comment)) root.Add(new XElement("comment", Comment));
            // A null CSP key is written as an empty key, which Parse reads back as "".
            foreach (string key in CspKeys) root.Add(new XElement("csp", new XAttribute("key", key ?? "")));
            if (EditorAdditional.Count > 0)
                root.Add(new XElement("editor", EditorAdditional.Select(line => new XElement("additional", line ?? ""))));
            foreach (CmapMeshRect mesh in MeshRects)
                root.Add(new XElement("mesh", new XAttribute("index", mesh.Index), new XAttribute("x", mesh.X), new XAttribute("y", mesh.Y),
                    new XAttribute("width", mesh.Width), new XAttribute("height", mesh.Height)));
            foreach (CmapLayer layer in Layers) root.Add(WriteLayer(layer));
            // Only a null Script is left out. An empty string gives an empty <script> element.
            if (Script != null) root.Add(new XElement("script", Script));
            // Both the declaration and the root element are turned into text. The element's text
            // is indented, and the result ends with a newline.
            return new XDeclaration("1.0", "utf-8", null) + "\n" + root + "\n";
        }

        /// <summary>
        /// Throws <see cref="CmapFormatException"/> on the first problem: a blank key, a size below
        /// one chip, a colour that is not hex, a count the map body cannot hold, a chip or picture
        /// without an image, a label point without a key, or a sub-map without a target.
        /// </summary>
        public void Validate()
        {
            // Built before the key check so every later message can name the map. For a blank key
            // the first check throws its own message instead.
            string name = "Map '" + Key + "'";
            if (string.IsNullOrWhiteSpace(Key)) throw new CmapFormatException("The map key is empty.");
            if (Width < 1 || Height < 1) throw new CmapFormatException(name + ": the size " + Width + "x" + Height + " must be at least 1x1.");
            // The normalised colour is thrown away. The call is made only so that a bad colour
            // throws, and the stored value keeps its original spelling.
            NormalizeColor(Background);
            // The upper bound is the range of a byte, 0 to 255. The same bound is used for the
            // mesh index, slicer counts, repeats and joint thickness below.
            if (CspExpectedCount < 0 || CspExpectedCount > byte.MaxValue) throw new CmapFormatException(name + ": cspExpected must be 0 to 255.");
            foreach (CmapMeshRect mesh in MeshRects)
                if (mesh.Index < 0 || mesh.Index > byte.MaxValue) throw new CmapFormatException(name + ": mesh index " + mesh.Index + " must be 0 to 255.");
            foreach (CmapLayer layer in Layers)
            {
                // The layer's name goes into every element error of this layer, as in "Map 'a',
                // layer 'bg': ...".
                string where = name + ", layer '" + layer.Name + "'";
                if (string.IsNullOrWhiteSpace(layer.Name)) throw new CmapFormatException(name + ": a layer has no name.");
                NormalizeColor(layer.Color);
                foreach (CmapElement element in layer.Elements)
                {
                    switch (element.Kind)
                    {
                        case CmapElementKind.Chip:
                        case CmapElementKind.Picture:
                            // The message uses the enum name, as in "a Chip at 3,4 has no image";
                            // picture problems say "a Picture".
                            if (string.IsNullOrWhiteSpace(element.Image)) throw new CmapFormatException(where + ": a " + element.Kind + " at " + element.X + "," + element.Y + " has no image.");
                            break;
                        case CmapElementKind.LabelPoint:
                            if (string.IsNullOrWhiteSpace(element.Key)) throw new CmapFormatException(where + ": a label point at " + element.X + "," + element.Y + " has no key.");
                            break;
                        case CmapElementKind.Gradation:
                            // Both gradation colours must be valid hex colours, even when they
                            // keep their "#FFFFFF" default.
                            NormalizeColor(element.StartColor);
                            NormalizeColor(element.EndColor);
                            if (element.SlicerColumns < 0 || element.SlicerColumns > byte.MaxValue || element.SlicerRows < 0 || element.SlicerRows > byte.MaxValue)
                                throw new CmapFormatException(where + ": gradation '" + element.Key + "' slicer counts must be 0 to 255.");
                            break;
                        case CmapElementKind.SubMap:
                            if (string.IsNullOrWhiteSpace(element.TargetMap)) throw new CmapFormatException(where + ": a sub-map has no target map.");
                            if (element.RepeatX < 0 || element.RepeatX > byte.MaxValue || element.RepeatY < 0 || element.RepeatY > byte.MaxValue)
                                throw new CmapFormatException(where + ": sub-map '" + element.TargetMap + "' repeats must be 0 to 255.");
                            break;
                        // Only the joint's colour and thickness are checked; its points pass
                        // whatever their values.
                        case CmapElementKind.Joint:
                            NormalizeColor(element.Color);
                            if (element.Thickness < 0 || element.Thickness > byte.MaxValue) throw new CmapFormatException(where + ": a joint's thickness must be 0 to 255.");
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// "#RRGGBB" or "#RRGGBBAA" in upper case from the same with or without '#'; throws
        /// <see cref="CmapFormatException"/> on anything else. "ff8000" gives "#FF8000".
        /// </summary>
        public static string NormalizeColor(string value)
        {
            // Null is treated as "" and so fails with "'' is not a colour". Spaces around the
            // value are trimmed first.
            string hex = (value ?? "").Trim();
            // Only one leading '#' is removed, so "##FF8000" fails.
            if (hex.StartsWith("#", StringComparison.Ordinal)) hex = hex.Substring(1);
            uint parsed;
            // The length test rejects short forms such as "F80". AllowHexSpecifier takes no sign,
            // "0x" prefix or inner spaces, and eight hex digits always fit in a uint.
            if ((hex.Length != 6 && hex.Length != 8) || !uint.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out parsed))
                throw new CmapFormatException("'" + value + "' is not a colour; use #RRGGBB or #RRGGBBAA.");
            // The result is the trimmed text in upper case; the parsed number is used only as the
            // test. "#ff8000cc" gives "#FF8000CC".
            return "#" + hex.ToUpperInvariant();
        }

        private static XElement WriteLayer(CmapLayer layer)
        {
            // The name is always written, with null written as "".
            var element = new XElement("layer", new XAttribute("name", layer.Name ?? ""));
            // A key layer is written as key="true"; Parse accepts any casing of "true".
            if (layer.IsKeyLayer) element.Add(new XAttribute("key", "true"));
            Put(element, "color", layer.Color, "#FFFFFF");
            Put(element, "comment", layer.Comment, "");
            foreach (CmapElement item in layer.Elements) element.Add(WriteElement(item));
            return element;
        }

        private static XElement WriteElement(CmapElement e)
        {
            // The kind picks the tag name. Each case below writes only the attributes that
            // Reader.Element reads back for that kind.
            var x = new XElement(Reader.ElementName(e.Kind));
            switch (e.Kind)
            {
                case CmapElementKind.Chip:
                case CmapElementKind.Picture:
                    // These fallbacks are the same ones Reader.Element uses, so a value left out
                    // reads back as the same value.
                    Put(x, "image", e.Image, ""); Put(x, "x", e.X, 0f); Put(x, "y", e.Y, 0f);
                    // Flip is written only when true, because Bool reads a missing attribute as
                    // false.
                    Put(x, "rotation", e.Rotation, 0); if (e.Flip) x.Add(new XAttribute("flip", "true"));
                    Put(x, "opacity", e.Opacity, 1f); Put(x, "pattern", e.PatternId, 0); Put(x, "id", e.Id, 0);
                    break;
                case CmapElementKind.LabelPoint:
                    Put(x, "key", e.Key, ""); Put(x, "x", e.X, 0f); Put(x, "y", e.Y, 0f);
                    Put(x, "width", e.Width, 0f); Put(x, "height", e.Height, 0f);
                    Put(x, "focusX", e.FocusX, 0f); Put(x, "focusY", e.FocusY, 0f);
                    Put(x, "command", e.Command, ""); Put(x, "comment", e.Comment, "");
                    break;
                case CmapElementKind.Gradation:
                    Put(x, "key", e.Key, ""); Put(x, "x", e.X, 0f); Put(x, "y", e.Y, 0f);
                    Put(x, "width", e.Width, 0f); Put(x, "height", e.Height, 0f);
                    Put(x, "order", e.Order, 0); Put(x, "direction", e.Direction, 0);
                    Put(x, "start", e.StartColor, "#FFFFFF"); Put(x, "end", e.EndColor, "#FFFFFF");
                    Put(x, "columns", e.SlicerColumns, 0); Put(x, "rows", e.SlicerRows, 0);
                    // Each list is written as comma-joined numbers, e.g. [0.5, 2] as "0.5,2". An
                    // empty list gives "", which equals the fallback, so it is left out and Floats
                    // reads it back as empty.
                    Put(x, "internalX", Reader.List(e.InternalX), ""); Put(x, "internalY", Reader.List(e.InternalY), "");
                    Put(x, "levels", Reader.List(e.Levels), "");
                    break;
                case CmapElementKind.SubMap:
                    Put(x, "map", e.TargetMap, ""); Put(x, "x", e.X, 0f); Put(x, "y", e.Y, 0f);
                    Put(x, "baseX", e.BaseX, 0f); Put(x, "baseY", e.BaseY, 0f);
                    Put(x, "scaleX", e.ScaleX, 1f); Put(x, "scaleY", e.ScaleY, 1f);
                    Put(x, "scrollX", e.ScrollX, 0f); Put(x, "scrollY", e.ScrollY, 0f);
                    Put(x, "order", e.Order, 0); Put(x, "repeatX", e.RepeatX, 0); Put(x, "repeatY", e.RepeatY, 0);
                    Put(x, "intervalX", e.IntervalX, 0f); Put(x, "intervalY", e.IntervalY, 0f);
                    // The property CameraLength is written under the shorter name "camera", which
                    // Reader.Element also uses.
                    Put(x, "camera", e.CameraLength, 0f);
                    break;
                case CmapElementKind.Joint:
                    // Thickness defaults to 1 here and in Reader, not 0.
                    Put(x, "x", e.X, 0f); Put(x, "y", e.Y, 0f); Put(x, "color", e.Color, "#FFFFFF"); Put(x, "thickness", e.Thickness, 1);
                    // Point attributes are always written, zeros included, since Reader reads a
                    // missing one as 0 anyway.
                    foreach (CmapJointPoint point in e.Points)
                        x.Add(new XElement("point", new XAttribute("x", Reader.Number(point.X)), new XAttribute("y", Reader.Number(point.Y)),
                            new XAttribute("chip", point.ChipId)));
                    break;
            }
            return x;
        }

        private static void Put(XElement element, string name, string value, string fallback)
        {
            // A null value is left out like a default. The comparison is ordinal, so "#ffffff" is
            // written although it is the same colour as the default.
            if (value != null && value != fallback) element.Add(new XAttribute(name, value));
        }

        private static void Put(XElement element, string name, int value, int fallback)
        {
            // Invariant culture keeps the number readable by Reader.Int on any machine.
            if (value != fallback) element.Add(new XAttribute(name, value.ToString(CultureInfo.InvariantCulture)));
        }

        private static void Put(XElement element, string name, float value, float fallback)
        {
            // Floats are compared exactly, so a scale of 1.0000001 is written.
            if (value != fallback) element.Add(new XAttribute(name, Reader.Number(value)));
        }

        /// <summary>Attribute reading with the source name and line in every error.</summary>
        private sealed class Reader
        {
            private readonly string source;

            internal Reader(string source) { this.source = source; }

            /// <summary>
            /// Joint and any value outside the enum both map to "joint".
            /// </summary>
            internal static string ElementName(CmapElementKind kind)
            {
                switch (kind)
                {
                    case CmapElementKind.Chip: return "chip";
                    case CmapElementKind.Picture: return "picture";
                    case CmapElementKind.LabelPoint: return "lp";
                    case CmapElementKind.Gradation: return "gradation";
                    case CmapElementKind.SubMap: return "submap";
                    default: return "joint";
                }
            }

            /// <summary>
            /// The "R" format writes enough digits for float.Parse to give back the same value.
            /// Invariant culture always uses '.' as the decimal point, e.g. 0.1f gives "0.1".
            /// </summary>
            internal static string Number(float value) => value.ToString("R", CultureInfo.InvariantCulture);

            /// <summary>
            /// An empty list gives "".
            /// </summary>
            internal static string List(List<float> values) => string.Join(",", values.Select(Number));

            internal CmapLayer Layer(XElement element)
            {
                // These fallbacks are the same as the CmapLayer defaults and the ones WriteLayer
                // leaves out.
                var layer = new CmapLayer
                {
                    Name = Text(element, "name", ""),
                    IsKeyLayer = Bool(element, "key"),
                    Color = Text(element, "color", "#FFFFFF"),
                    Comment = Text(element, "comment", "")
                };
                // Each child must be one of the six element tags, and the order is kept as drawing
                // order.
                foreach (XElement child in element.Elements()) layer.Elements.Add(Element(child));
                return layer;
            }

            private CmapElement Element(XElement x)
            {
                CmapElementKind kind;
                switch (x.Name.LocalName)
                {
                    case "chip": kind = CmapElementKind.Chip; break;
                    case "picture": kind = CmapElementKind.Picture; break;
                    case "lp": kind = CmapElementKind.LabelPoint; break;
                    case "gradation": kind = CmapElementKind.Gradation; break;
                    case "submap": kind = CmapElementKind.SubMap; break;
                    case "joint": kind = CmapElementKind.Joint; break;
                    default: throw Error(x, "unknown element <" + x.Name.LocalName + "> in <layer>");
                }
                // X and Y are read for every kind, and Joint too writes them. Other members stay
                // at their defaults when their kind does not use them.
                var e = new CmapElement { Kind = kind, X = Float(x, "x", 0f), Y = Float(x, "y", 0f) };
                switch (kind)
                {
                    case CmapElementKind.Chip:
                    case CmapElementKind.Picture:
                        e.Image = Text(x, "image", ""); e.Rotation = Int(x, "rotation", 0); e.Flip = Bool(x, "flip");
                        e.Opacity = Float(x, "opacity", 1f); e.PatternId = Int(x, "pattern", 0); e.Id = Int(x, "id", 0);
                        break;
                    case CmapElementKind.LabelPoint:
                        e.Key = Text(x, "key", ""); e.Width = Float(x, "width", 0f); e.Height = Float(x, "height", 0f);
                        e.FocusX = Float(x, "focusX", 0f); e.FocusY = Float(x, "focusY", 0f);
                        e.Command = Text(x, "command", ""); e.Comment = Text(x, "comment", "");
                        break;
                    case CmapElementKind.Gradation:
                        e.Key = Text(x, "key", ""); e.Width = Float(x, "width", 0f); e.Height = Float(x, "height", 0f);
                        e.Order = Int(x, "order", 0); e.Direction = Int(x, "direction", 0);
                        e.StartColor = Text(x, "start", "#FFFFFF"); e.EndColor = Text(x, "end", "#FFFFFF");
                        e.SlicerColumns = Int(x, "columns", 0); e.SlicerRows = Int(x, "rows", 0);
                        e.InternalX.AddRange(Floats(x, "internalX")); e.InternalY.AddRange(Floats(x, "internalY"));
                        e.Levels.AddRange(Floats(x, "levels"));
                        break;
                    case CmapElementKind.SubMap:
                        e.TargetMap = Text(x, "map", ""); e.BaseX = Float(x, "baseX", 0f); e.BaseY = Float(x, "baseY", 0f);
                        e.ScaleX = Float(x, "scaleX", 1f); e.ScaleY = Float(x, "scaleY", 1f);
                        e.ScrollX = Float(x, "scrollX", 0f); e.ScrollY = Float(x, "scrollY", 0f);
                        e.Order = Int(x, "order", 0); e.RepeatX = Int(x, "repeatX", 0); e.RepeatY = Int(x, "repeatY", 0);
                        e.IntervalX = Float(x, "intervalX", 0f); e.IntervalY = Float(x, "intervalY", 0f);
                        e.CameraLength = Float(x, "camera", 0f);
                        break;
                    case CmapElementKind.Joint:
                        // Thickness falls back to 1, matching the CmapElement default.
                        e.Color = Text(x, "color", "#FFFFFF"); e.Thickness = Int(x, "thickness", 1);
                        foreach (XElement point in x.Elements())
                        {
                            // Only <point> children are allowed in a joint; anything else aborts
                            // the parse with its line.
                            if (point.Name.LocalName != "point") throw Error(point, "unknown element <" + point.Name.LocalName + "> in <joint>");
                            e.Points.Add(new CmapJointPoint { X = Float(point, "x", 0f), Y = Float(point, "y", 0f), ChipId = Int(point, "chip", 0) });
                        }
                        break;
                }
                return e;
            }

            internal string Text(XElement element, string name, string fallback)
            {
                // An attribute that is present but empty gives "", not the fallback; only a
                // missing one gives the fallback.
                return (string)element.Attribute(name) ?? fallback;
            }

            internal bool Bool(XElement element, string name)
            {
                // Only "true", in any casing, gives true. "1", "yes" or any other text quietly
                // gives false instead of an error.
                return string.Equals((string)element.Attribute(name), "true", StringComparison.OrdinalIgnoreCase);
            }

            internal int Int(XElement element, string name, int fallback)
            {
                string text = (string)element.Attribute(name);
                if (text == null) return fallback;
                int value;
                // The text is trimmed first, and a leading sign is allowed. "12 " gives 12, while
                // "1.5" or a value outside the int range throws with the element's line.
                if (!int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
                    throw Error(element, name + "='" + text + "' is not a whole number");
                return value;
            }

            private float Float(XElement element, string name, float fallback)
            {
                string text = (string)element.Attribute(name);
                // Only a missing attribute falls back. Present text must parse as a number or the
                // read throws.
                return text == null ? fallback : ParseFloat(element, name, text);
            }

            private IEnumerable<float> Floats(XElement element, string name)
            {
                string text = (string)element.Attribute(name);
                // ToList parses every part right away, so a bad part throws while the element is
                // being read. An empty part, as in "1,,2", is not a number and throws.
                if (string.IsNullOrWhiteSpace(text)) return Enumerable.Empty<float>();
                return text.Split(',').Select(part => ParseFloat(element, name, part)).ToList();
            }

            private float ParseFloat(XElement element, string name, string text)
            {
                float value;
                // NumberStyles.Float allows a sign, a decimal point, an exponent and surrounding
                // spaces, but no thousands separators.
                if (!float.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                    throw Error(element, name + "='" + text + "' is not a number");
                return value;
            }

            internal CmapFormatException Error(XElement element, string message)
            {
                // XElement supplies line info only when it was parsed with SetLineInfo, as Parse
                // does; otherwise the "(line)" part is left out.
                var info = (IXmlLineInfo)element;
                return new CmapFormatException(source + (info.HasLineInfo() ? "(" + info.LineNumber + ")" : "") + ": " + message + ".");
            }
        }
    }

    /// <summary>One layer of a map and its elements in drawing order.</summary>
    public sealed class CmapLayer
    {
        /// <summary>
        /// Validate rejects a blank name, and WriteLayer writes null as "".
        /// </summary>
        public string Name { get; set; } = "";
        /// <summary>Whether this is the layer the game reads keys and collision from.</summary>
        public bool IsKeyLayer { get; set; }
        /// <summary>
        /// Left out by WriteLayer at this default, and checked as a hex colour by Validate.
        /// </summary>
        public string Color { get; set; } = "#FFFFFF";
        public string Comment { get; set; } = "";
        public List<CmapElement> Elements { get; } = new List<CmapElement>();
    }

    /// <summary>A rectangle of the map mesh, in chips.</summary>
    public sealed class CmapMeshRect
    {
        /// <summary>
        /// Validate keeps this within 0 to 255. It is always written, even at 0.
        /// </summary>
        public int Index { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }

    /// <summary>The kind of a <see cref="CmapElement"/>, which decides the members it uses.</summary>
    public enum CmapElementKind
    {
        Chip,
        Picture,
        LabelPoint,
        Gradation,
        SubMap,
        Joint,
    }

    /// <summary>
    /// One element of a layer. Every kind uses X and Y; chips and pictures Image to Id; label
    /// points Key, Width, Height, FocusX, FocusY, Command and Comment; gradations Key, Width,
    /// Height, Order, Direction, the colours, slicer counts, internals and Levels; sub-maps
    /// TargetMap to CameraLength with Order; joints Color, Thickness and Points.
    /// </summary>
    public sealed class CmapElement
    {
        /// <summary>
        /// Decides which of the members below Parse reads and ToXml writes. Values in the other
        /// members are neither written nor checked.
        /// </summary>
        public CmapElementKind Kind { get; set; }
        public float X { get; set; }
        public float Y { get; set; }

        /// <summary>A chip image path, or "res:&lt;path&gt;" for an image in the owning mod's Res folder.</summary>
        public string Image { get; set; } = "";
        public int Rotation { get; set; }
        public bool Flip { get; set; }
        /// <summary>
        /// Defaults to 1, the same fallback Reader uses, so full opacity is never written.
        /// </summary>
        public float Opacity { get; set; } = 1f;
        public int PatternId { get; set; }
        public int Id { get; set; }

        /// <summary>
        /// Shared by label points, which need a non-blank key, and gradations, whose key may be
        /// blank.
        /// </summary>
        public string Key { get; set; } = "";
        public float Width { get; set; }
        public float Height { get; set; }
        public float FocusX { get; set; }
        public float FocusY { get; set; }
        public string Command { get; set; } = "";
        /// <summary>The label point's comment lines, such as the "goto" and "jump_at" of a door.</summary>
        public string Comment { get; set; } = "";

        /// <summary>
        /// Shared by gradations and sub-maps.
        /// </summary>
        public int Order { get; set; }
        public int Direction { get; set; }
        public string StartColor { get; set; } = "#FFFFFF";
        public string EndColor { get; set; } = "#FFFFFF";
        public int SlicerColumns { get; set; }
        public int SlicerRows { get; set; }
        public List<float> InternalX { get; } = new List<float>();
        public List<float> InternalY { get; } = new List<float>();
        public List<float> Levels { get; } = new List<float>();

        public string TargetMap { get; set; } = "";
        public float BaseX { get; set; }
        public float BaseY { get; set; }
        /// <summary>
        /// Scales default to 1, so a sub-map that leaves them out keeps its size.
        /// </summary>
        public float ScaleX { get; set; } = 1f;
        public float ScaleY { get; set; } = 1f;
        public float ScrollX { get; set; }
        public float ScrollY { get; set; }
        public int RepeatX { get; set; }
        public int RepeatY { get; set; }
        public float IntervalX { get; set; }
        public float IntervalY { get; set; }
        public float CameraLength { get; set; }

        public string Color { get; set; } = "#FFFFFF";
        /// <summary>
        /// Defaults to 1; Validate allows 0 to 255.
        /// </summary>
        public int Thickness { get; set; } = 1;
        public List<CmapJointPoint> Points { get; } = new List<CmapJointPoint>();
    }

    /// <summary>One point of a joint, with the chip it holds.</summary>
    public sealed class CmapJointPoint
    {
        public float X { get; set; }
        public float Y { get; set; }
        public int ChipId { get; set; }
    }

    /// <summary>
    /// Derives from FormatException, so callers catching FormatException also catch parse failures.
    /// </summary>
    public sealed class CmapFormatException : FormatException
    {
        public CmapFormatException(string message) : base(message) { }
        /// <summary>
        /// Parse uses this to keep the XmlException it wraps as the inner exception.
        /// </summary>
        public CmapFormatException(string message, Exception innerException) : base(message, innerException) { }
    }
}
