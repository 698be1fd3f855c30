/*
 * The base of the objects that put one surface on screen. The surface creates a render node per
 * drawing node through CreateNode and tells the backend when its visibility or position changed,
 * when its nodes need spreading again, and when it is disposed.
 */
namespace CradleLoader.Drawing.Internal {
    /// <summary>Puts one <see cref="DrawingSurface"/> on screen.</summary>
    internal abstract class DrawingBackend {
        protected DrawingBackend(DrawingSurface surface) {
            Surface = surface;
        }

        internal DrawingSurface Surface { get; }

        /// <summary>The backend's render node for a new drawing node.</summary>
        internal abstract RenderNode CreateNode(DrawNode owner);

        internal abstract void OnSurfaceVisibleChanged();

        internal abstract void OnSurfacePositionChanged();

        /// <summary>Places the visible nodes again after a repaint.</summary>
        internal abstract void Relayout();

        internal abstract void Dispose();
    }
}
