/*
 * One drawing instruction recorded by DrawContext. Only the fields of its kind are set: paths use
 * Points, Thickness, Closed and TintArgb as their colour; images use Image, Destination,
 * SourceRect and TintArgb; texts use Text, Position and TextStyle.
 */
using System.Collections.Generic;

namespace CradleLoader.Drawing {
    /// <summary>The kinds of <see cref="DrawOp"/>.</summary>
    public enum DrawOpKind {
        Path,
        Image,
        Text,
    }

    /// <summary>A recorded path, image or text.</summary>
    public sealed class DrawOp {
        internal DrawOp(DrawOpKind kind) {
            Kind = kind;
        }

        public DrawOpKind Kind { get; }

        public IReadOnlyList<DrawPoint> Points { get; internal set; }

        /// <summary>Stroke width in pixels.</summary>
        public float Thickness { get; internal set; }

        public bool Closed { get; internal set; }

        /// <summary>0xAARRGGBB: a path's colour, an image's tint.</summary>
        public uint TintArgb { get; internal set; }

        public DrawImage Image { get; internal set; }

        public DrawRect Destination { get; internal set; }

        public DrawRect? SourceRect { get; internal set; }

        public string Text { get; internal set; }

        public DrawPoint Position { get; internal set; }

        public TextStyle TextStyle { get; internal set; }
    }

    /// <summary>A texture to draw with <see cref="DrawContext.Image"/>.</summary>
    public sealed class DrawImage {
        public DrawImage(UnityEngine.Texture2D texture) {
            // Materials are shared by texture, so an image always has one.
            Texture = texture ?? throw new System.ArgumentNullException(nameof(texture));
        }

        public UnityEngine.Texture2D Texture { get; }
    }
}
