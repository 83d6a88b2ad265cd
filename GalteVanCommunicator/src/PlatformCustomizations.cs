using GalteVan.Communicator.BusinessLogic.UsbPhones;
using GalteVan.Communicator.Platforms.Windows.UsbPhones;
using GalteVan.Communicator.Platforms.Windows.UsbPhones.Devices;

namespace GalteVan.Communicator;

/// <summary>
/// The registrations of the platform: what the shared code needs on every platform, then those of the Windows host
/// (Platforms/Windows/PlatformCustomizations.Windows.cs).
/// </summary>
public static partial class PlatformCustomizationsExtensions
{
    public static MauiAppBuilder PlatformCustomizations(this MauiAppBuilder builder)
    {
        // USB phones: DeviceService and the audio settings use the manager, which searches through both services.
        builder.Services.AddSingleton<HidHandleCommandService>();
        builder.Services.AddSingleton<UsbPhoneSharedSearchService>();
        builder.Services.AddSingleton<UsbPhoneExclusiveSearchService>();
        builder.Services.AddSingleton<UsbPhonesManager>();

        AddWindowsCustomizations(builder);

        return builder;
    }

    static partial void AddWindowsCustomizations(MauiAppBuilder builder);
}
