/*
 * Holds a window or screen size in pixels together with the density it was measured at, so it can
 * be rescaled for another density. GetWidth and GetHeight scale by target density over stored
 * density. X and Y are only carried along. Strings convert through the implicit operator, and JSON
 * goes through WindowSizeConverter.
 */
using System;
using System.Diagnostics;
using System.Text.Json.Serialization;
using GalteVan.Communicator.BusinessLogic.Converters.Json;

namespace GalteVan.Communicator.BusinessLogic.Models.Settings;

/// <summary>
/// Размер окна или экрана.
/// </summary>
[JsonConverter(typeof(WindowSizeConverter))]
public struct WindowSize
{
    private readonly int m_width;
    private readonly int m_height;
    private readonly double m_density;

    public WindowSize(int width, int height, double density, int x, int y)
    {
        m_width = width;
        m_height = height;
        // A non-positive density falls back to 1. Only default(WindowSize) can still hold density
        // 0, which GetWidth and GetHeight guard against.
        if (density <= 0)
        {
            m_density = 1;
        }
        else
        {
            m_density = density;
        }

        X = x;
        Y = y;
    }

    public double Density => m_density;

    public int X { get; }

    public int Y { get; }

    public static implicit operator WindowSize(string value)
    {
        if (String.IsNullOrWhiteSpace(value))
        {
            return WindowSize.Zero;
        }

        // Expects "width,height". For example, " 800.6 , 600 " gives 801x600 at density 1 and
        // position 0,0. Any other shape throws FormatException.
        string[] parts = value.Split(',');
        if (parts.Length != 2
            || !Double.TryParse(parts[0].Trim(), out var width)
            || !Double.TryParse(parts[1].Trim(), out var height))
        {
            throw new FormatException("Incorrect WindowSize format " + value);
        }

        return new WindowSize((int)Math.Round(width), (int)Math.Round(height), 1, 0, 0);
    }

    public int GetWidth(double density)
    {
        if (m_density == 0)
        {
            Debug.Assert(false, "Density = 0.");
            return m_width;
        }

        // Example: 1000 pixels stored at density 2 and asked for density 1 gives round(1000*1/2) =
        // 500.
        return (int)Math.Round(m_width * density / m_density);
    }

    public int GetWidthInRealPixels() => m_width;

    public int GetHeightInRealPixels() => m_height;

    public int GetHeight(double density)
    {
        if (m_density == 0)
        {
            Debug.Assert(false, "Density = 0.");
            return m_height;
        }

        return (int)Math.Round(m_height * density / m_density);
    }

    public override string ToString()
    {
        return $"{{{m_width}x{m_height}}}({m_density})"; 
    }

    public static readonly WindowSize Zero = new WindowSize(0, 0, 1, 0, 0);
    public static readonly WindowSize Infinity = new WindowSize(Int32.MaxValue, Int32.MaxValue, 1, 0, 0);
}
