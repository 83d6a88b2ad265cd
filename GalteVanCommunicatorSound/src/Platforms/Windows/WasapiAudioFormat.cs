/*
 * Builds and validates the native PCM WaveFormatEx for WASAPI streams from a sample rate, channel
 * count and bit depth. FromOptions converts SoundOptions to this format.
 */
using System;
using GalteVan.Communicator.Sound.Media;
using GalteVan.Communicator.Sound.Platforms.Windows.Mmdeviceapi;

namespace GalteVan.Communicator.Sound.Platforms.Windows
{
    /// <summary>Validated immutable PCM format for WASAPI streams.</summary>
    internal readonly struct WasapiAudioFormat
    {
        /// <summary>Create and validate format.</summary>
        public WasapiAudioFormat(uint sampleRate, ushort channels, ushort bitsPerSample)
        {
            // Bit depth must be a whole number of bytes, and every value must be non-zero.
            if (sampleRate == 0 || channels == 0 || bitsPerSample == 0 || bitsPerSample % 8 != 0)
                throw new ArgumentOutOfRangeException(nameof(sampleRate), "Invalid PCM format");
            // Example: 2 channels of 16 bits give a block of 4 bytes, and at 48000 Hz that is
            // 192000 bytes per second; checked arithmetic throws OverflowException if a result
            // does not fit.
            var blockAlign = checked((ushort)(channels * bitsPerSample / 8));
            Native = new WaveFormatEx
            {
                FormatTag = 0x00000001, // PCM
                Channels = channels,
                SamplesPerSecond = sampleRate,
                AverageBytesPerSecond = checked(sampleRate * blockAlign),
                BlockAlign = blockAlign,
                BitsPerSample = bitsPerSample,
                ExtraSize = 0
            };
        }

        /// <summary>Return native WAV format.</summary>
        public WaveFormatEx Native { get; }
        /// <summary>Return WAV format block align.</summary>
        public int BlockAlign => Native.BlockAlign;

        /// <summary>Return SoundOptions as WasapiAudioFormat.</summary>
        public static WasapiAudioFormat FromOptions(SoundOptions options) => checked(
            new WasapiAudioFormat(options.SampleRate, (ushort)options.ChannelsCount, (ushort)options.BitsPerSample));
    }
}
