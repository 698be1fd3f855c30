/*
 * An immutable pair of width and height that says how much space a custom control takes.
 */
namespace CradleLoader.UI;

/// <summary>
/// The width and height a custom control occupies.
/// </summary>
public readonly struct CuiCustomControlBounds
{
    public CuiCustomControlBounds(float width, float height)
    {
        Width = width;
        Height = height;
    }

    public float Width { get; }

    public float Height { get; }
}
