/*
 * The three screen planes a drawing surface sits on; UiDepth maps each to its back Z, so
 * Background lies behind the windows, Hud between them and Overlay in front of all.
 */
namespace CradleLoader.Drawing {
    /// <summary>The screen plane a surface is drawn on.</summary>
    public enum DrawPlane {
        Background,
        Hud,
        Overlay,
    }
}
