using GalteVan.Communicator.Controls;
using GalteVan.Communicator.Controls.Primitives;
using GalteVan.Communicator.Platforms.Windows.Controls;
using GalteVan.Communicator.Platforms.Windows.VirtualWindows;
using GalteVan.Communicator.VirtualWindows;

namespace GalteVan.Communicator;

public static partial class PlatformCustomizationsExtensions
{
    /// <summary>
    /// The Windows host's registrations: the window message receiver (tray, power events, second instance's
    /// arguments) and the WinUI handlers of the app's controls.
    /// </summary>
    static partial void AddWindowsCustomizations(MauiAppBuilder builder)
    {
        builder.Services.AddSingleton<WindowMessageReceiver>();

        builder.ConfigureMauiHandlers(handlers =>
        {
            handlers.AddHandler<ModalWindow, ModalWindowHandler>();
            handlers.AddHandler<LinkLabel, LinkLabelHandler>();
            handlers.AddHandler<MenuFlyoutItem, TwMenuFlyoutItemHandler>();
            handlers.AddHandler<ImageButton, OverriddenImageButtonHandler>();
            handlers.AddHandler<Image, OverriddenImageHandler>();
            handlers.AddHandler<Button, OverriddenButtonHandler>();
        });
    }
}
