/*
 * Audio format and processing switches. FrameSize gives bytes per packet, and Default describes 32
 * kHz mono 16-bit audio with echo cancellation and the codec turned on.
 */
namespace GalteVan.Communicator.Sound.Media;

public class SoundOptions
{
    // Пакет должен иметь размер (SampleRate / 1000) * FrameLengthMs * (BitsPerSample / 8) * ChannelsCount = 1280 для SampleRate равного 32000, .
    public uint FrameLengthMs = 20;

    public static SoundOptions Default { get; } = new() { SampleRate = 32000, ChannelsCount = 1, BitsPerSample = 16, UseAec = true, UseCodec = true };

    public uint SampleRate { get; init; }

    public uint ChannelsCount { get; init; }

    public uint BitsPerSample { get; init; }

    /// <summary>
    /// Bytes per sample across all channels: mono 16-bit gives 1 * 2 = 2.
    /// </summary>
    public uint SampleSize => ChannelsCount * (BitsPerSample / 8);

    public uint FrameSize => (SampleRate / 1000) * (BitsPerSample / 8) * ChannelsCount * FrameLengthMs;

    public bool UseAec { get; init; }

    public bool UseCodec { get; init; }

    public bool UseDeepNoiseSuppression { get; set; }

    public bool UseWasapi { get; set; }
}
