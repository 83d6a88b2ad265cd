using System;
using System.Runtime.InteropServices;

namespace GalteVan.Communicator.Sound.Platforms.Windows.Mmdeviceapi;

/// <summary>IAudioCaptureClient (audioclient.h): reads packets from the endpoint buffer of a capture stream.</summary>
[ComImport]
[Guid("C8ADBD64-E71E-48A0-A4DE-185C395CD317")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IAudioCaptureClient
{
    /// <summary>
    /// The next packet; returns AUDCLNT_S_BUFFER_EMPTY with 0 frames when nothing is captured. The
    /// positions are the UINT64* pu64DevicePosition and pu64QPCPosition outputs.
    /// </summary>
    [PreserveSig]
    int GetBuffer(
        out IntPtr data,
        out uint framesToRead,
        out AudioClientBufferFlags flags,
        out ulong devicePosition,
        out ulong performanceCounterPosition);

    /// <summary><paramref name="framesRead"/> is 0 or the whole packet returned by GetBuffer.</summary>
    [PreserveSig]
    int ReleaseBuffer(uint framesRead);

    [PreserveSig]
    int GetNextPacketSize(out uint framesInNextPacket);
}
