namespace GalteVan.Communicator.Controls.Primitives;

/// <summary>
/// Corners of a rectangle as flags, e.g. which corners of a GaltevanEntry are rounded.
/// </summary>
[Flags]
public enum RectangleCorner
{
    None = 0,
    TopLeft = 1,
    TopRight = 2,
    BottomRight = 4,
    BottomLeft = 8,
    All = TopLeft | TopRight | BottomRight | BottomLeft
}
