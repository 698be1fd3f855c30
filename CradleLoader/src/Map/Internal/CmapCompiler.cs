/*
 * Turns a CmapDocument into a MapDraft. Document-level settings, CSP keys, editor keys and mesh
 * rectangles are copied first. Then each layer is added in document order, with its elements
 * dispatched on their kind. Colours go through ParseColor, which reads the normalized hex text
 * into a MapColor. Checked casts to byte throw OverflowException for an out-of-range count, index,
 * repeat or thickness, and then no draft is returned.
 */
using System;
using System.Globalization;
using CradleLoader.Map.Authoring;

namespace CradleLoader.Map.Internal
{
    internal static class CmapCompiler
    {
        /// <summary>
        /// Throws ArgumentNullException on a null document. An element whose kind matches none of
        /// the six branches below adds nothing to its layer.
        /// </summary>
        internal static MapDraft Compile(CmapDocument document)
        {
            if (document == null) throw new ArgumentNullException(nameof(document));
            // Validation runs before the draft is created, so nothing is built for a document it
            // rejects.
            document.Validate();
            var draft = new MapDraft(document.Key, document.Width, document.Height)
            {
                Background = ParseColor(document.Background),
                Comment = document.Comment ?? "",
                CspExpectedCount = checked((byte)document.CspExpectedCount)
            };
            foreach (var key in document.CspKeys) draft.CspKeys.Add(key);
            foreach (var key in document.EditorAdditional) draft.EditorAdditional.Add(key);
            // Mesh indexes must fit a byte: an index of 300 throws OverflowException instead of
            // wrapping to 44.
            foreach (var mesh in document.MeshRects)
                draft.AddMeshRect(checked((byte)mesh.Index), mesh.X, mesh.Y, mesh.Width, mesh.Height);
            foreach (var layer in document.Layers)
            {
                // Each element below goes into the layer just created, in the order the document
                // lists them.
                var draftLayer = draft.AddLayer(layer.Name, layer.IsKeyLayer);
                draftLayer.Color = ParseColor(layer.Color);
                draftLayer.Comment = layer.Comment ?? "";
                foreach (var element in layer.Elements)
                {
                    if (element.Kind == CmapElementKind.Chip)
                        draftLayer.AddChip(element.Image, element.X, element.Y, element.Rotation, element.Flip, element.Opacity, element.PatternId, element.Id);
                    else if (element.Kind == CmapElementKind.Picture)
                        draftLayer.AddPicture(element.Image, element.X, element.Y, element.Rotation, element.Flip, element.Opacity, element.PatternId, element.Id);
                    else if (element.Kind == CmapElementKind.LabelPoint)
                        draftLayer.AddLabelPoint(element.Key, element.X, element.Y, element.Width, element.Height, element.FocusX, element.FocusY, element.Command, element.Comment);
                    else if (element.Kind == CmapElementKind.Gradation)
                    {
                        // Order and Direction pass through an unchecked byte cast before becoming
                        // enums, while the slicer counts use checked casts and throw above 255.
                        var gradation = new MapGradationDraft(element.Key, element.X, element.Y, element.Width, element.Height)
                        {
                            Order = (MapGradationOrder)(byte)element.Order,
                            Direction = (MapGradationDirection)(byte)element.Direction,
                            StartColor = ParseColor(element.StartColor),
                            EndColor = ParseColor(element.EndColor),
                            SlicerColumns = checked((byte)element.SlicerColumns),
                            SlicerRows = checked((byte)element.SlicerRows)
                        };
                        // The internal X and Y values and the levels are copied one by one,
                        // keeping their order.
                        foreach (var value in element.InternalX) gradation.InternalX.Add(value);
                        foreach (var value in element.InternalY) gradation.InternalY.Add(value);
                        foreach (var value in element.Levels) gradation.Levels.Add(value);
                        draftLayer.AddGradation(gradation);
                    }
                    else if (element.Kind == CmapElementKind.SubMap)
                    {
                        draftLayer.AddSubMap(new MapSubMapDraft(element.TargetMap)
                        {
                            X = element.X, Y = element.Y, BaseX = element.BaseX, BaseY = element.BaseY,
                            ScaleX = element.ScaleX, ScaleY = element.ScaleY, ScrollX = element.ScrollX, ScrollY = element.ScrollY,
                            Order = (MapSubMapOrder)(byte)element.Order, RepeatX = checked((byte)element.RepeatX), RepeatY = checked((byte)element.RepeatY),
                            IntervalX = element.IntervalX, IntervalY = element.IntervalY, CameraLength = element.CameraLength
                        });
                    }
                    else if (element.Kind == CmapElementKind.Joint)
                    {
                        var joint = new MapJointDraft(element.X, element.Y) { Color = ParseColor(element.Color), Thickness = checked((byte)element.Thickness) };
                        // Points are appended in the order they are listed, each carrying its chip
                        // id.
                        foreach (var point in element.Points) joint.AddPoint(point.X, point.Y, point.ChipId);
                        draftLayer.AddJoint(joint);
                    }
                }
            }
            return draft;
        }

        /// <summary>
        /// Drops the first character of the normalized text, then reads hex pairs as red, green and
        /// blue. Alpha is read only when eight digits remain; otherwise it is 255. Normalized text
        /// '#FF800080' gives 255, 128, 0 and alpha 128, and '#FF8000' gives the same colour with
        /// alpha 255.
        /// </summary>
        internal static MapColor ParseColor(string value)
        {
            var hex = CmapDocument.NormalizeColor(value).Substring(1);
            return new MapColor(byte.Parse(hex.Substring(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
                byte.Parse(hex.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
                byte.Parse(hex.Substring(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
                hex.Length == 8 ? byte.Parse(hex.Substring(6, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture) : byte.MaxValue);
        }
    }
}
