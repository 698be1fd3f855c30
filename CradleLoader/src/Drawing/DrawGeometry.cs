/*
 * The value types of drawing coordinates: a point, a rectangle and a node transform, all in
 * pixels with y growing upward.
 */
namespace CradleLoader.Drawing {
    /// <summary>A point in pixels.</summary>
    public readonly struct DrawPoint {
        public DrawPoint(float x, float y) {
            X = x;
            Y = y;
        }

        public float X { get; }

        public float Y { get; }
    }

    /// <summary>A rectangle by its edges, in pixels; Top is above Bottom.</summary>
    public readonly struct DrawRect {
        public DrawRect(float left, float top, float right, float bottom) {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public float Left { get; }

        public float Top { get; }

        public float Right { get; }

        public float Bottom { get; }
    }

    /// <summary>A node's placement: translated in pixels, rotated in radians, then scaled.</summary>
    public readonly struct DrawTransform {
        public static readonly DrawTransform Identity = new DrawTransform(default, 0f, 1f, 1f);

        public DrawTransform(DrawPoint translation, float rotation, float scaleX, float scaleY) {
            Translation = translation;
            Rotation = rotation;
            ScaleX = scaleX;
            ScaleY = scaleY;
        }

        public DrawPoint Translation { get; }

        public float Rotation { get; }

        public float ScaleX { get; }

        public float ScaleY { get; }
    }
}
