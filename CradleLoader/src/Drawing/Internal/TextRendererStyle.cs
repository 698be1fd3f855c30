/*
 * Applies a TextStyle to the game's TextRenderer before a text entry redraws it.
 */
using XX;

namespace CradleLoader.Drawing.Internal {
    /// <summary>TextStyle to TextRenderer.</summary>
    internal static class TextRendererStyle {
        internal static void Apply(TextRenderer renderer, TextStyle style) {
            renderer.size = style.Size;
            renderer.TextColor = C32.d2c(style.ColorArgb);
        }
    }
}
