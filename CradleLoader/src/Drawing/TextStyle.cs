/*
 * How a drawn text looks: its size and colour. Styles compare by value, so a text entry redraws
 * only when the style really changed, and are cloned when recorded.
 */
namespace CradleLoader.Drawing {
    /// <summary>The look of a text drawn with <see cref="DrawContext.Text"/>.</summary>
    public sealed class TextStyle {
        /// <summary>Font size in pixels.</summary>
        public float Size { get; set; } = 14f;

        /// <summary>0xAARRGGBB.</summary>
        public uint ColorArgb { get; set; } = 0xFFFFFFFF;

        public TextStyle Clone() {
            return (TextStyle) MemberwiseClone();
        }

        public override bool Equals(object obj) {
            return obj is TextStyle other && other.Size == Size && other.ColorArgb == ColorArgb;
        }

        public override int GetHashCode() {
            return Size.GetHashCode() * 31 + ColorArgb.GetHashCode();
        }
    }
}
