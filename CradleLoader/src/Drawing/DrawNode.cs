/*
 * One painted element of a surface. It keeps the paint callback and, once invalidated, runs it
 * into a fresh DrawContext on the surface's next LateUpdate, rebuilding its render node from the
 * ops collected. A new node starts invalid, visible, opaque and untransformed; SetVisible,
 * SetOpacity and SetTransform store the new state and hand it to the render node at once, without
 * a repaint, as SetImageSource does for an image's source rectangle.
 */
using System;
using CradleLoader.Drawing.Internal;

namespace CradleLoader.Drawing {
    /// <summary>A node added to a <see cref="DrawingSurface"/>.</summary>
    public sealed class DrawNode {
        private readonly Action<DrawContext> paint;
        private bool invalid = true;

        internal DrawNode(Action<DrawContext> paint, int sequence) {
            this.paint = paint;
            Sequence = sequence;
        }

        /// <summary>The node's number within its surface, from 1 in the order added.</summary>
        public int Sequence { get; }

        public bool IsDisposed { get; private set; }

        public bool CurrentVisible { get; private set; } = true;

        public float CurrentOpacity { get; private set; } = 1f;

        public DrawTransform CurrentTransform { get; private set; } = DrawTransform.Identity;

        internal RenderNode Render { get; set; }

        /// <summary>Shows or hides the node.</summary>
        public void SetVisible(bool visible) {
            CurrentVisible = visible;
            Render.OnVisibleChanged();
        }

        /// <summary>Fades the node: 0 is transparent, 1 opaque.</summary>
        public void SetOpacity(float opacity) {
            CurrentOpacity = opacity;
            Render.OnOpacityChanged();
        }

        /// <summary>Moves, rotates and scales the node around its origin.</summary>
        public void SetTransform(DrawTransform transform) {
            CurrentTransform = transform;
            Render.OnTransformChanged();
        }

        /// <summary>
        /// Draws the <paramref name="index"/>th image of the last paint from another part of its
        /// texture, in the texture's pixels, until the next paint. False when there is no such image.
        /// </summary>
        public bool SetImageSource(int index, DrawRect sourcePixelRect) {
            return Render.SetImageSource(index, sourcePixelRect);
        }

        /// <summary>Paints the node again on the next LateUpdate.</summary>
        public void Invalidate() {
            invalid = true;
        }

        internal bool RepaintIfInvalid() {
            if (!invalid || IsDisposed) {
                return false;
            }
            // Cleared first, so a paint that throws is not retried every frame.
            invalid = false;
            DrawContext context = new DrawContext();
            paint(context);
            Render.Rebuild(context.Ops);
            return true;
        }

        internal void Release() {
            IsDisposed = true;
            Render.Release();
        }
    }
}
