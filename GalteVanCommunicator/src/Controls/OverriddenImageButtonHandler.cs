using GalteVan.Communicator.BusinessLogic.Logging;
using ImageButtonHandler = Microsoft.Maui.Handlers.ImageButtonHandler;
using IPropertyMapper = Microsoft.Maui.IPropertyMapper;
using IImageButton = Microsoft.Maui.IImageButton;
using PropertyMapper = Microsoft.Maui.PropertyMapper;
using IImageButtonHandler = Microsoft.Maui.Handlers.IImageButtonHandler;

namespace GalteVan.Communicator.Controls;

public class OverriddenImageButtonHandler : ImageButtonHandler
{
    public OverriddenImageButtonHandler()
        : base(Mapper, CommandMapper)
    {
    }

    /// <summary>
    /// Copies the stock image button mapper and swaps only the CornerRadius entry, so every other
    /// property keeps the default mapping.
    /// </summary>
    public static IPropertyMapper<IImageButton, IImageButtonHandler> Mapper = new PropertyMapper<IImageButton, IImageButtonHandler>(ImageButtonHandler.Mapper)
    {
        [nameof(IImageButton.CornerRadius)] = MapCornerRadiusOverridden
    };

    public static void MapCornerRadiusOverridden(IImageButtonHandler handler,
        Microsoft.Maui.IButtonStroke buttonStroke)
    {
#if WINDOWS
        try
        {
            // Other platform view types are left unchanged and no radius is applied to them.
            if (handler.PlatformView is Microsoft.UI.Xaml.Controls.Button button)
            {
                int cornerRadius = buttonStroke.CornerRadius;

                // A negative radius is clamped to 0, so the WinUI CornerRadius always gets a value
                // of zero or more.
                if (cornerRadius < 0)
                    cornerRadius = 0;

                button.CornerRadius = new Microsoft.UI.Xaml.CornerRadius(cornerRadius);
            }
        }
        catch (Exception ex)
        {
            UILogger.LogError(ex, "Failed to map button's CornerRadius");
        }
#endif
    }
}
