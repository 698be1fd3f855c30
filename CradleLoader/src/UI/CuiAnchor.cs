/*
 * The nine points of a free-position canvas that CuiCanvas.At measures a block's offset from.
 */
namespace CradleLoader.UI;

/// <summary>
/// The corner, edge middle or centre of the canvas a placement's X and Y offsets are measured
/// from; offsets point inwards from right and bottom edges.
/// </summary>
public enum CuiAnchor
{
    TopLeft,
    Top,
    TopRight,
    Left,
    Center,
    Right,
    BottomLeft,
    Bottom,
    BottomRight,
}
