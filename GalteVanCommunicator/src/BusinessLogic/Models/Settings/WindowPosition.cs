/*
 * Mutable X/Y window coordinates that convert implicitly to and from MAUI Point without loss,
 * since both hold doubles.
 */
using Microsoft.Maui.Graphics;

namespace GalteVan.Communicator.BusinessLogic.Models.Settings;

public struct WindowPosition
{
    public WindowPosition(double x, double y)
    {
        X = x;
        Y = y;
    }

    public double X { get; set; }

    public double Y { get; set; }

    public static implicit operator Point(WindowPosition position) => new(position.X, position.Y);

    public static implicit operator WindowPosition(Point position) => new(position.X, position.Y);

    public override string ToString()
    {
        // Doubled braces emit literal braces, e.g. {X=10, Y=20}.
        return $"{{X={X}, Y={Y}}}";
    }
}
