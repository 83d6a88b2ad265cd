using Microsoft.Maui.Handlers;
using Microsoft.Maui.Platform;
using GalteVan.Communicator.BusinessLogic.Logging;
using MauiFont = Microsoft.Maui.Font;
using MenuFlyoutItemHandler = Microsoft.Maui.Handlers.MenuFlyoutItemHandler;
#if WINDOWS
using WindowsMenuFlyoutItem = Microsoft.UI.Xaml.Controls.MenuFlyoutItem;
#endif

namespace GalteVan.Communicator.Controls;

internal class TwMenuFlyoutItemHandler : MenuFlyoutItemHandler
{
#if WINDOWS
    protected override void ConnectHandler(WindowsMenuFlyoutItem PlatformView)
    {
        // The base call must come first so the platform item is set up before its font is
        // replaced.
        base.ConnectHandler(PlatformView);

        try
        {
            // Every menu item gets RobotoRegular at 13 regardless of any font set on the MAUI
            // item, because this runs once on connect and nothing here re-applies a later font
            // change.
            PlatformView.UpdateFont(MauiFont.OfSize("RobotoRegular", 13),
                MauiContext.Services.GetRequiredService<Microsoft.Maui.IFontManager>());
        }
        catch (Exception ex)
        {
            UILogger.LogError(ex, "Failed to set font in TwMenuFlyoutItemHandler");
        }
    }
#endif
}
