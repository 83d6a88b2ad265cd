using System;
using System.Runtime.InteropServices;

namespace GalteVan.Communicator.Sound.Platforms.Windows.Mmdeviceapi;

/// <summary>
/// IAudioEndpointVolume (endpointvolume.h): the master volume of an endpoint. Only
/// GetMasterVolumeLevelScalar is called; the methods before it are declared to keep its vtable
/// slot, with their documented signatures.
/// </summary>
[ComImport]
[Guid("5CDF2C82-841E-4546-9722-0CF74078229A")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IAudioEndpointVolume
{
    /// <summary>Vtable slot only: RegisterControlChangeNotify(IAudioEndpointVolumeCallback*).</summary>
    [PreserveSig]
    int RegisterControlChangeNotify(IntPtr notify);

    /// <summary>Vtable slot only: UnregisterControlChangeNotify(IAudioEndpointVolumeCallback*).</summary>
    [PreserveSig]
    int UnregisterControlChangeNotify(IntPtr notify);

    /// <summary>Vtable slot only: GetChannelCount(UINT*).</summary>
    [PreserveSig]
    int GetChannelCount(out uint channelCount);

    /// <summary>Vtable slot only: SetMasterVolumeLevel(float, LPCGUID).</summary>
    [PreserveSig]
    int SetMasterVolumeLevel(float levelDb, IntPtr eventContext);

    /// <summary>Vtable slot only: SetMasterVolumeLevelScalar(float, LPCGUID).</summary>
    [PreserveSig]
    int SetMasterVolumeLevelScalar(float level, IntPtr eventContext);

    /// <summary>Vtable slot only: GetMasterVolumeLevel(float*).</summary>
    [PreserveSig]
    int GetMasterVolumeLevel(out float levelDb);

    /// <summary>The master volume as a scalar from 0.0 to 1.0.</summary>
    [PreserveSig]
    int GetMasterVolumeLevelScalar(out float level);
}
