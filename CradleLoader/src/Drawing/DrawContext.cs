/*
 * Collects what one paint of a node draws, as a list of ops in call order: paths (stroked
 * polylines), images and texts. The node hands the list to its render node, which keeps the
 * paths in one shape and the images and texts in slots by their order.
 */
using System;
using System.Collections.Generic;

namespace CradleLoader.Drawing {
    /// <summary>
    /// Receives the drawing of one paint. Coordinates are pixels from the node origin, with y
    /// growing upward.
    /// </summary>
    public sealed class DrawContext {
        internal DrawContext() {
        }

        internal List<DrawOp> Ops { get; } = new List<DrawOp>();

        /// <summary>Strokes the line through <paramref name="points"/>, back to the first when closed.</summary>
        public void Path(IReadOnlyList<DrawPoint> points, float thickness, uint colorArgb, bool closed = false) {
            if (points == null) {
                throw new ArgumentNullException(nameof(points));
            }
            Ops.Add(new DrawOp(DrawOpKind.Path) {
                Points = new List<DrawPoint>(points),
                Thickness = thickness,
                TintArgb = colorArgb,
                Closed = closed,
            });
        }

        /// <summary>
        /// Draws <paramref name="image"/> into <paramref name="destination"/>; a source rect in the
        /// texture's pixels picks a part of it, null the whole.
        /// </summary>
        public void Image(DrawImage image, DrawRect destination, DrawRect? source = null, uint tintArgb = 0xFFFFFFFF) {
            if (image == null) {
                throw new ArgumentNullException(nameof(image));
            }
            Ops.Add(new DrawOp(DrawOpKind.Image) {
                Image = image,
                Destination = destination,
                SourceRect = source,
                TintArgb = tintArgb,
            });
        }

        /// <summary>Draws <paramref name="text"/> at <paramref name="position"/>; a null style uses the defaults.</summary>
        public void Text(string text, DrawPoint position, TextStyle style = null) {
            Ops.Add(new DrawOp(DrawOpKind.Text) {
                Text = text ?? "",
                Position = position,
                TextStyle = style?.Clone() ?? new TextStyle(),
            });
        }
    }
}
