using Microsoft.Maui;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Handlers;
#if WINDOWS
using Microsoft.Maui.Platform;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
#endif
using GalteVan.Communicator.BusinessLogic.Logging;
#if WINDOWS
using CornerRadius = Microsoft.UI.Xaml.CornerRadius;
using Thickness = Microsoft.UI.Xaml.Thickness;
#endif

namespace GalteVan.Communicator.Controls.Primitives;

/// <summary>
/// Maps GaltevanEntry border, padding and corner settings onto the native WinUI TextBox, extending
/// the standard entry mapper.
/// </summary>
internal class GaltevanEntryHandler : EntryHandler
{
    public GaltevanEntryHandler() : base(Mapper)
    {
    }

    private static void MapBorderWidth(GaltevanEntryHandler handler, GaltevanEntry galtevanEntry)
    {
#if WINDOWS
        try
        {
            if (handler?.PlatformView is TextBox platformView)
            {
                platformView.BorderThickness = new Thickness(galtevanEntry.BorderWidth);
                // The focused-state thickness comes from a theme resource, so it is overwritten
                // too or the border would change width on focus.
                platformView.Resources[BorderFocusedThickness] = platformView.BorderThickness;   // Event when WinUI disables effect of BorderThickness property
            }
        }
        catch (Exception ex)
        {
            UILogger.LogError(ex, "Failed to map GaltevanEntry.BorderWidth");
        }
#endif
    }

    private static void MapBorderColor(GaltevanEntryHandler handler, GaltevanEntry galtevanEntry)
    {
#if WINDOWS
        try
        {
            if (handler?.PlatformView is TextBox platformView)
            {
                platformView.BorderBrush = galtevanEntry.BorderColor.ToPlatform();
                // Hover and focus states take their brushes from theme resources rather than
                // BorderBrush; hover keeps the normal color, focus uses FocusedBorderColor.
                platformView.Resources[BorderFocusedBrush] = galtevanEntry.FocusedBorderColor.ToPlatform();  // Event when WinUI disables effects of the BorderBrush property
                platformView.Resources[BorderPointerOverBrush] = platformView.BorderBrush;                  // Event when WinUI disables effects of the BorderBrush property
            }
        }
        catch (Exception ex)
        {
            UILogger.LogError(ex, "Failed to map GaltevanEntry.BorderColor");
        }
#endif
    }

    private static void MapPadding(GaltevanEntryHandler handler, GaltevanEntry galtevanEntry)
    {
#if WINDOWS
        try
        {
            if (handler?.PlatformView is TextBox platformView)
            {
                platformView.Padding = galtevanEntry.Padding.ToPlatform();
            }
        }
        catch (Exception ex)
        {
            UILogger.LogError(ex, "Failed to map GaltevanEntry.Padding");
        }
#endif
    }

    private static void MapCornerRadius(GaltevanEntryHandler handler, GaltevanEntry galtevanEntry)
    {
#if WINDOWS
        try
        {
            if (handler?.PlatformView is TextBox platformView)
            {
                // None and All are handled first; any other mask rounds only the flagged corners,
                // e.g. TopLeft|TopRight with radius 6 gives (6, 6, 0, 0).
                if (galtevanEntry.CornerRadiusMask == RectangleCorner.None)
                {
                    platformView.CornerRadius = new CornerRadius(0);
                }
                else if (galtevanEntry.CornerRadiusMask == RectangleCorner.All)
                {
                    platformView.CornerRadius = new CornerRadius(galtevanEntry.CornerRadius);
                }
                else
                {
                    platformView.CornerRadius = new CornerRadius(
                        (galtevanEntry.CornerRadiusMask & RectangleCorner.TopLeft) != 0 ? galtevanEntry.CornerRadius : 0,
                        (galtevanEntry.CornerRadiusMask & RectangleCorner.TopRight) != 0 ? galtevanEntry.CornerRadius : 0,
                        (galtevanEntry.CornerRadiusMask & RectangleCorner.BottomRight) != 0 ? galtevanEntry.CornerRadius : 0,
                        (galtevanEntry.CornerRadiusMask & RectangleCorner.BottomLeft) != 0 ? galtevanEntry.CornerRadius : 0);
                }
            }
        }
        catch (Exception ex)
        {
            UILogger.LogError(ex, "Failed to map GaltevanEntry.CornerRadius");
        }
#endif
    }

    /// <summary>
    /// WinUI theme resource keys; overriding them in the TextBox's own Resources affects only this
    /// control.
    /// </summary>
    private const string BorderFocusedThickness = "TextControlBorderThemeThicknessFocused";
    private const string BorderFocusedBrush = "TextControlBorderBrushFocused";
    private const string BorderPointerOverBrush = "TextControlBorderBrushPointerOver";

    /// <summary>
    /// CornerRadius and CornerRadiusMask share one mapper, so changing either recomputes all four
    /// corners.
    /// </summary>
    private static IPropertyMapper<GaltevanEntry, GaltevanEntryHandler> Mapper = new PropertyMapper<GaltevanEntry, GaltevanEntryHandler>(EntryHandler.Mapper)
    {
        [nameof(GaltevanEntry.BorderWidth)] = MapBorderWidth,
        [nameof(GaltevanEntry.BorderColor)] = MapBorderColor,
        [nameof(GaltevanEntry.Padding)] = MapPadding,
        [nameof(GaltevanEntry.CornerRadius)] = MapCornerRadius,
        [nameof(GaltevanEntry.CornerRadiusMask)] = MapCornerRadius
    };
}
