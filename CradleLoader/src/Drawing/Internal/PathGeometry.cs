/*
 * Bakes a path op into a shape buffer: each segment of the polyline becomes a quad of the stroke
 * width, centred on the segment, in the op's colour. Zero-length segments and paths of fewer than
 * two points add nothing.
 */
using UnityEngine;
using XX;

namespace CradleLoader.Drawing.Internal {
    /// <summary>Turns path ops into mesh geometry.</summary>
    internal static class PathGeometry {
        internal static void Bake(MeshDrawer shape, DrawOp op) {
            int count = op.Points.Count;
            if (count < 2) {
                return;
            }
            shape.Col = C32.d2c(op.TintArgb);
            float half = op.Thickness * 0.5f / DrawNodeGeometry.PixelsPerUnit;
            // A closed path adds the segment from the last point back to the first.
            int segments = op.Closed ? count : count - 1;
            for (int i = 0; i < segments; i++) {
                Vector3 a = DrawNodeGeometry.ToUnits(op.Points[i]);
                Vector3 b = DrawNodeGeometry.ToUnits(op.Points[(i + 1) % count]);
                float dx = b.x - a.x;
                float dy = b.y - a.y;
                float length = Mathf.Sqrt(dx * dx + dy * dy);
                if (length <= 0f) {
                    continue;
                }
                // The normal scaled to half the stroke: a horizontal segment gets (0, half).
                float nx = -dy / length * half;
                float ny = dx / length * half;
                shape.Tri(0, 1, 2).Tri(0, 2, 3);
                shape.PosUv(a.x + nx, a.y + ny, 0f, 0f);
                shape.PosUv(b.x + nx, b.y + ny, 0f, 0f);
                shape.PosUv(b.x - nx, b.y - ny, 0f, 0f);
                shape.PosUv(a.x - nx, a.y - ny, 0f, 0f);
            }
        }
    }
}
