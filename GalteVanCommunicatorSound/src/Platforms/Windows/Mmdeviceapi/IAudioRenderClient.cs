using System;
using System.Runtime.InteropServices;

namespace GalteVan.Communicator.Sound.Platforms.Windows.Mmdeviceapi;

/// <summary>IAudioRenderClient (audioclient.h): writes into the endpoint buffer of a render stream.</summary>
[ComImport]
[Guid("F294ACFC-3146-4483-A7BF-ADDCA7C260E2")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IAudioRenderClient
{
    /// <summary>Space for <paramref name="framesRequested"/> frames, at most the buffer size minus the padding.</summary>
    [PreserveSig]
    int GetBuffer(uint framesRequested, out IntPtr data);

    [PreserveSig]
    int ReleaseBuffer(uint framesWritten, AudioClientBufferFlags flags);
}
