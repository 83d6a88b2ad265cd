using System.Runtime.InteropServices;

namespace GalteVan.Communicator.Sound.Platforms.Windows.Mmdeviceapi;

/// <summary>
/// WAVEFORMATEX (mmreg.h), 18 bytes: the PCM format passed to IAudioClient::Initialize. The
/// header packs it, so Pack = 2 keeps the native size (no trailing padding).
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 2)]
internal struct WaveFormatEx
{
    /// <summary>wFormatTag: 1 = WAVE_FORMAT_PCM.</summary>
    public ushort FormatTag;

    /// <summary>nChannels.</summary>
    public ushort Channels;

    /// <summary>nSamplesPerSec.</summary>
    public uint SamplesPerSecond;

    /// <summary>nAvgBytesPerSec = SamplesPerSecond * BlockAlign.</summary>
    public uint AverageBytesPerSecond;

    /// <summary>nBlockAlign: bytes of one frame (all channels).</summary>
    public ushort BlockAlign;

    /// <summary>wBitsPerSample.</summary>
    public ushort BitsPerSample;

    /// <summary>cbSize: extra format bytes after the structure, 0 for PCM.</summary>
    public ushort ExtraSize;
}
