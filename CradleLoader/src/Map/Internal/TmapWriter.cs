/*
 * Writes a MapDraft as the map body bytes that M2DBase.readMapBody hands to
 * Map2d.prepareBodyByteArray. The layout is plain little-endian binary as BinaryWriter writes it:
 * strings are UTF-8 with a 7-bit encoded length, bools one byte, colours four bytes R G B A, and
 * every list an int32 count followed by its items.
 *
 *   "TMAP" (4 ASCII bytes), int32 version = 1
 *   string key, int32 width, int32 height, colour background, string comment
 *   byte cspExpected, list of string cspKeys, list of string editorAdditional
 *   list of mesh: byte index, int32 x, y, width, height
 *   list of layer: string name, bool isKey, colour, string comment, then
 *     list of chip: bool isPicture, string image, float x, y, int32 rotation, bool flip,
 *                   float opacity, int32 patternId, int32 id
 *     list of label point: string key, float x, y, width, height, focusX, focusY,
 *                   string command, string comment
 *     list of gradation: string key, float x, y, width, height, byte order, byte direction,
 *                   colour start, colour end, byte columns, byte rows,
 *                   list of float internalX, list of float internalY, list of float levels
 *     list of sub-map: string targetMap, float x, y, baseX, baseY, scaleX, scaleY, scrollX,
 *                   scrollY, byte order, byte repeatX, byte repeatY, float intervalX, intervalY,
 *                   cameraLength
 *     list of joint: float x, y, colour, byte thickness, list of point: float x, y, int32 chipId
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using m2d;

namespace CradleLoader.Map.Internal
{
    /// <summary>MapDraft to map body bytes.</summary>
    internal static class TmapWriter
    {
        internal const int Version = 1;
        private static readonly byte[] Magic = { (byte)'T', (byte)'M', (byte)'A', (byte)'P' };

        /// <summary>
        /// The body of <paramref name="draft"/> for the world <paramref name="m2d"/>; images are
        /// written by name, so the body does not depend on the world's image ids.
        /// </summary>
        internal static byte[] Build(MapDraft draft, M2DBase m2d)
        {
            using (var stream = new MemoryStream())
            {
                using (var w = new BinaryWriter(stream, new UTF8Encoding(false), true))
                {
                    w.Write(Magic);
                    w.Write(Version);
                    w.Write(draft.Key ?? "");
                    w.Write(draft.Width);
                    w.Write(draft.Height);
                    Write(w, draft.Background);
                    w.Write(draft.Comment ?? "");
                    w.Write(draft.CspExpectedCount);
                    WriteStrings(w, draft.CspKeys);
                    WriteStrings(w, draft.EditorAdditional);
                    w.Write(draft.MeshRects.Count);
                    foreach (MapMeshRectDraft mesh in draft.MeshRects)
                    {
                        w.Write(mesh.Index);
                        w.Write(mesh.X);
                        w.Write(mesh.Y);
                        w.Write(mesh.Width);
                        w.Write(mesh.Height);
                    }
                    w.Write(draft.Layers.Count);
                    foreach (MapLayerDraft layer in draft.Layers) WriteLayer(w, layer);
                }
                return stream.ToArray();
            }
        }

        private static void WriteLayer(BinaryWriter w, MapLayerDraft layer)
        {
            w.Write(layer.Name ?? "");
            w.Write(layer.IsKeyLayer);
            Write(w, layer.Color);
            w.Write(layer.Comment ?? "");

            w.Write(layer.Chips.Count);
            foreach (MapChipDraft chip in layer.Chips)
            {
                w.Write(chip.IsPicture);
                w.Write(chip.Image ?? "");
                w.Write(chip.X);
                w.Write(chip.Y);
                w.Write(chip.Rotation);
                w.Write(chip.Flip);
                w.Write(chip.Opacity);
                w.Write(chip.PatternId);
                w.Write(chip.Id);
            }

            w.Write(layer.LabelPoints.Count);
            foreach (MapLabelPointDraft lp in layer.LabelPoints)
            {
                w.Write(lp.Key ?? "");
                w.Write(lp.X);
                w.Write(lp.Y);
                w.Write(lp.Width);
                w.Write(lp.Height);
                w.Write(lp.FocusX);
                w.Write(lp.FocusY);
                w.Write(lp.Command ?? "");
                w.Write(lp.Comment ?? "");
            }

            w.Write(layer.Gradations.Count);
            foreach (MapGradationDraft g in layer.Gradations)
            {
                w.Write(g.Key ?? "");
                w.Write(g.X);
                w.Write(g.Y);
                w.Write(g.Width);
                w.Write(g.Height);
                w.Write((byte)g.Order);
                w.Write((byte)g.Direction);
                Write(w, g.StartColor);
                Write(w, g.EndColor);
                w.Write(g.SlicerColumns);
                w.Write(g.SlicerRows);
                WriteFloats(w, g.InternalX);
                WriteFloats(w, g.InternalY);
                WriteFloats(w, g.Levels);
            }

            w.Write(layer.SubMaps.Count);
            foreach (MapSubMapDraft s in layer.SubMaps)
            {
                w.Write(s.TargetMap ?? "");
                w.Write(s.X);
                w.Write(s.Y);
                w.Write(s.BaseX);
                w.Write(s.BaseY);
                w.Write(s.ScaleX);
                w.Write(s.ScaleY);
                w.Write(s.ScrollX);
                w.Write(s.ScrollY);
                w.Write((byte)s.Order);
                w.Write(s.RepeatX);
                w.Write(s.RepeatY);
                w.Write(s.IntervalX);
                w.Write(s.IntervalY);
                w.Write(s.CameraLength);
            }

            w.Write(layer.Joints.Count);
            foreach (MapJointDraft j in layer.Joints)
            {
                w.Write(j.X);
                w.Write(j.Y);
                Write(w, j.Color);
                w.Write(j.Thickness);
                w.Write(j.Points.Count);
                foreach (MapJointPointDraft p in j.Points)
                {
                    w.Write(p.X);
                    w.Write(p.Y);
                    w.Write(p.ChipId);
                }
            }
        }

        private static void Write(BinaryWriter w, MapColor color)
        {
            w.Write(color.R);
            w.Write(color.G);
            w.Write(color.B);
            w.Write(color.A);
        }

        private static void WriteStrings(BinaryWriter w, List<string> values)
        {
            w.Write(values.Count);
            foreach (string value in values) w.Write(value ?? "");
        }

        private static void WriteFloats(BinaryWriter w, List<float> values)
        {
            w.Write(values.Count);
            foreach (float value in values) w.Write(value);
        }
    }
}
