/*
 * Holds every live surface and drives them from Plugin.LateUpdate. Each frame it first gives the
 * surfaces that follow no transform their depth bands: a plane's ScreenPlaneDepth is shared among
 * its surfaces in creation order, the oldest at the plane's back. Then each surface follows,
 * repaints and relayouts. Surfaces pinned in front of a followed transform keep their own depth.
 */
using System.Collections.Generic;
using CradleLoader.Infra;

namespace CradleLoader.Drawing.Internal {
    /// <summary>The live drawing surfaces.</summary>
    internal static class DrawingSurfaceRegistry {
        private static readonly List<DrawingSurface> surfaces = new List<DrawingSurface>();
        private static readonly List<DrawingSurface> frame = new List<DrawingSurface>();

        internal static void Add(DrawingSurface surface) {
            surfaces.Add(surface);
        }

        internal static void Remove(DrawingSurface surface) {
            surfaces.Remove(surface);
        }

        internal static void LateUpdate() {
            AssignDepthBands(DrawPlane.Background);
            AssignDepthBands(DrawPlane.Hud);
            AssignDepthBands(DrawPlane.Overlay);

            // A copy, because a surface whose followed transform is gone removes itself.
            frame.Clear();
            frame.AddRange(surfaces);
            foreach (DrawingSurface surface in frame) {
                surface.LateUpdate();
            }
        }

        private static void AssignDepthBands(DrawPlane plane) {
            int count = 0;
            foreach (DrawingSurface surface in surfaces) {
                if (surface.Plane == plane && !surface.Pinned) {
                    count++;
                }
            }
            if (count == 0) {
                return;
            }
            // Example: three Hud surfaces share 0.05 from -0.3 as backs -0.3, -0.3167 and
            // -0.3333, each with a band of 0.0167 toward the front.
            float back = UiDepth.ScreenPlaneBackZ(plane);
            float share = UiDepth.ScreenPlaneDepth / count;
            int index = 0;
            foreach (DrawingSurface surface in surfaces) {
                if (surface.Plane == plane && !surface.Pinned) {
                    ((ScreenDrawingBackend) surface.Backend).AssignDepthBand(back - share * index++, share);
                }
            }
        }
    }
}
