using System;
using System.Runtime.InteropServices;

namespace GalteVan.Communicator.Sound.Platforms.Windows.Mmdeviceapi;

/// <summary>
/// IAudioClient2 (audioclient.h), activated directly on an IMMDevice. COM interop does not
/// inherit vtables, so the IAudioClient methods are repeated first, in their header order. Every
/// method keeps its HRESULT (PreserveSig); GetStreamLatency, IsFormatSupported, GetMixFormat,
/// GetDevicePeriod and IsOffloadCapable only hold their slots. GetBufferSizeLimits, which follows
/// SetClientProperties, is not declared.
/// </summary>
[ComImport]
[Guid("726778CD-F60A-4EDA-82DE-E47610CD78AA")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IAudioClient2
{
    /// <summary>
    /// Durations are REFERENCE_TIME (100 ns). <paramref name="audioSessionGuid"/> is an LPCGUID;
    /// null puts the stream in the process's default session.
    /// </summary>
    [PreserveSig]
    int Initialize(
        AudioClientShareMode shareMode,
        AudioClientStreamFlags streamFlags,
        long bufferDuration,
        long periodicity,
        [In] ref WaveFormatEx format,
        IntPtr audioSessionGuid);

    /// <summary>The endpoint buffer size in frames, valid after Initialize.</summary>
    [PreserveSig]
    int GetBufferSize(out uint bufferFrames);

    /// <summary>Vtable slot only.</summary>
    [PreserveSig]
    int GetStreamLatency(out long latency);

    /// <summary>Frames queued in the endpoint buffer and not yet played (render) or read (capture).</summary>
    [PreserveSig]
    int GetCurrentPadding(out uint paddingFrames);

    /// <summary>Vtable slot only: the closest match is a CoTaskMem WAVEFORMATEX*.</summary>
    [PreserveSig]
    int IsFormatSupported(AudioClientShareMode shareMode, [In] ref WaveFormatEx format, out IntPtr closestMatch);

    /// <summary>Vtable slot only: the mix format is a CoTaskMem WAVEFORMATEX*.</summary>
    [PreserveSig]
    int GetMixFormat(out IntPtr deviceFormat);

    /// <summary>Vtable slot only.</summary>
    [PreserveSig]
    int GetDevicePeriod(out long defaultDevicePeriod, out long minimumDevicePeriod);

    [PreserveSig]
    int Start();

    /// <summary>Returns S_FALSE (1) when the stream was already stopped.</summary>
    [PreserveSig]
    int Stop();

    /// <summary>Flushes the endpoint buffer; only valid while stopped.</summary>
    [PreserveSig]
    int Reset();

    /// <summary>The Win32 event the engine signals when a buffer is ready (EventCallback streams).</summary>
    [PreserveSig]
    int SetEventHandle(IntPtr eventHandle);

    /// <summary>
    /// IAudioRenderClient, IAudioCaptureClient, IAudioEffectsManager,
    /// IAcousticEchoCancellationControl...; fails with E_NOINTERFACE when the stream lacks it.
    /// </summary>
    [PreserveSig]
    int GetService(ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object? service);

    /// <summary>Vtable slot only.</summary>
    [PreserveSig]
    int IsOffloadCapable(AudioStreamCategory category, [MarshalAs(UnmanagedType.Bool)] out bool offloadCapable);

    /// <summary>Sets the stream category; must be called before Initialize.</summary>
    [PreserveSig]
    int SetClientProperties([In] ref AudioClientProperties properties);
}
