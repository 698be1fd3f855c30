/*
 * What a caller asks of a new drawing surface: the space it draws in, its screen plane, who ends
 * its life, and a name for its GameObjects. The enums beside it hold the values the loader uses.
 */
namespace CradleLoader.Drawing {
    /// <summary>Settings read once by <see cref="DrawingAPI.CreateSurface"/>.</summary>
    public sealed class DrawingSurfaceOptions {
        public DrawSpace Space { get; set; }

        public DrawPlane Plane { get; set; } = DrawPlane.Hud;

        public DrawLifetime Lifetime { get; set; }

        /// <summary>Names the surface's GameObjects; an empty name is kept as given.</summary>
        public string DebugName { get; set; } = "";
    }

    /// <summary>The coordinate space a surface draws in.</summary>
    public enum DrawSpace {
        /// <summary>The GUI layer, in screen pixels.</summary>
        Screen,
    }

    /// <summary>Who ends a surface's life.</summary>
    public enum DrawLifetime {
        /// <summary>
        /// The caller, through <see cref="DrawingSurface.Dispose"/>; a surface that follows a
        /// transform also ends when that transform is destroyed.
        /// </summary>
        Manual,
    }
}
