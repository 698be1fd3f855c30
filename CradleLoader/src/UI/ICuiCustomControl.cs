/*
 * A control that paints itself through the drawing layer. CuiCustomControl.Attach calls Draw on
 * each (re)draw of the node it creates, always with the bounds given at Attach.
 */
using CradleLoader.Drawing;

namespace CradleLoader.UI;

/// <summary>
/// A custom-drawn control placed in a CUI window by <see cref="CuiCustomControl.Attach"/>.
/// </summary>
public interface ICuiCustomControl
{
    /// <summary>Paints the control into <paramref name="context"/> within <paramref name="bounds"/>.</summary>
    void Draw(DrawContext context, CuiCustomControlBounds bounds);
}
