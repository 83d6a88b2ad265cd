using System;

namespace GalteVan.Communicator.Sound.Platforms.Windows.Mmdeviceapi;

/// <summary>AUDCLNT_SHAREMODE (audiosessiontypes.h).</summary>
internal enum AudioClientShareMode
{
    /// <summary>AUDCLNT_SHAREMODE_SHARED: the stream goes through the audio engine's mix.</summary>
    Shared = 0
}

/// <summary>AUDCLNT_STREAMFLAGS_XXX (audiosessiontypes.h) for IAudioClient::Initialize.</summary>
[Flags]
internal enum AudioClientStreamFlags : uint
{
    /// <summary>AUDCLNT_STREAMFLAGS_EVENTCALLBACK: the engine signals the handle from SetEventHandle each period.</summary>
    EventCallback = 0x00040000,

    /// <summary>AUDCLNT_STREAMFLAGS_SRC_DEFAULT_QUALITY: default-quality sample rate conversion (with AutoConvertPcm).</summary>
    SrcDefaultQuality = 0x08000000,

    /// <summary>AUDCLNT_STREAMFLAGS_AUTOCONVERTPCM: the engine converts between the stream's PCM format and its mix format.</summary>
    AutoConvertPcm = 0x80000000
}

/// <summary>_AUDCLNT_BUFFERFLAGS (audioclient.h): flags of a capture packet or a released render buffer.</summary>
[Flags]
internal enum AudioClientBufferFlags : uint
{
    None = 0,

    /// <summary>AUDCLNT_BUFFERFLAGS_DATA_DISCONTINUITY: the packet does not follow the previous one (glitch or state change).</summary>
    DataDiscontinuity = 0x1,

    /// <summary>AUDCLNT_BUFFERFLAGS_SILENT: treat the packet as silence and ignore its data.</summary>
    Silent = 0x2
}
