/*
 * Converts drawing pixels to the GUI layer's units, 64 pixels to a unit, and a node transform to
 * the matrix that places its parts.
 */
using UnityEngine;

namespace CradleLoader.Drawing.Internal {
    /// <summary>Pixel-to-unit conversions of the screen backend.</summary>
    internal static class DrawNodeGeometry {
        internal const float PixelsPerUnit = 64f;

        internal static Vector3 ToUnits(DrawPoint point) {
            return new Vector3(point.X / PixelsPerUnit, point.Y / PixelsPerUnit, 0f);
        }

        /// <summary>Translation in units, rotation about z, then scale: the order ScreenNode places gobs in.</summary>
        internal static Matrix4x4 ToMatrix(DrawTransform transform) {
            return Matrix4x4.TRS(
                ToUnits(transform.Translation),
                Quaternion.Euler(0f, 0f, transform.Rotation * Mathf.Rad2Deg),
                new Vector3(transform.ScaleX, transform.ScaleY, 1f));
        }
    }
}
