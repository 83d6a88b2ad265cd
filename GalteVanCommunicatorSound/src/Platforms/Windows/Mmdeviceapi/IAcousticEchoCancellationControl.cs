using System.Runtime.InteropServices;

namespace GalteVan.Communicator.Sound.Platforms.Windows.Mmdeviceapi;

/// <summary>
/// IAcousticEchoCancellationControl (audioclient.h, Windows build 22621): obtained with
/// IAudioClient::GetService on an initialized capture stream whose AEC effect lets the application
/// choose the loopback reference.
/// </summary>
[ComImport]
[Guid("F4AE25B5-AAA3-437D-B6B3-DBBE2D0E9549")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IAcousticEchoCancellationControl
{
    /// <summary>
    /// <paramref name="endpointId"/> is the IMMDevice::GetId of the render endpoint (null lets
    /// Windows choose); an invalid id fails with E_INVALIDARG.
    /// </summary>
    [PreserveSig]
    int SetEchoCancellationRenderEndpoint([MarshalAs(UnmanagedType.LPWStr)] string? endpointId);
}
