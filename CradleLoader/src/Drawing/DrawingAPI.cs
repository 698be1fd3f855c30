/*
 * The entry point of the drawing layer: CreateSurface makes a surface from its options and hands
 * it to the registry, whose LateUpdate then repaints, follows and layers it every frame.
 */
using System;
using CradleLoader.Drawing.Internal;

namespace CradleLoader.Drawing {
    /// <summary>Creates drawing surfaces.</summary>
    public static class DrawingAPI {
        /// <summary>
        /// A new, empty surface drawn from the next LateUpdate on; add nodes to give it content.
        /// </summary>
        public static DrawingSurface CreateSurface(DrawingSurfaceOptions options) {
            if (options == null) {
                throw new ArgumentNullException(nameof(options));
            }
            DrawingSurface surface = new DrawingSurface(options);
            DrawingSurfaceRegistry.Add(surface);
            return surface;
        }
    }
}
