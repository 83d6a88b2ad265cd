// Stand-in for the Windows sound devices (AudioGraph/WASAPI): the microphone of a call on net10.0.
// It reads a PCM WAV file in the session's format (32 kHz, mono, 16-bit), whose path is the
// microphone device id, and while recording appends one frame of it (1280 bytes) every frame
// length (20 ms) to its buffer, as a capture device would; after the end of the file it records
// silence.
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.Sound.Abstractions;
using GalteVan.Communicator.Sound.Buffers;
using GalteVan.Communicator.Sound.Media;
using GalteVan.Communicator.Sound.Platforms;

namespace GalteVan.Communicator.Sound;

internal class WavFileSoundRecorder : BaseSoundRecorder
{
    private readonly string? m_deviceId;
    private readonly FrameClock m_clock;
    private IMediaBuffer? m_mediaBuffer;
    private byte[]? m_file;
    private int m_dataOffset;
    private int m_dataLength;
    private int m_position;
    private byte[] m_frame = [];

    public WavFileSoundRecorder(SoundOptions options, string? deviceId, ILogger? logger)
        : base(options, logger!)
    {
        // Holds 131072 bytes of queued 16-bit PCM between the clock and readers, as the AudioGraph
        // recorder does.
        m_mediaBuffer = new CircularBuffer(256 * 512);
        m_deviceId = deviceId;
        m_clock = new FrameClock(TimeSpan.FromMilliseconds(options.FrameLengthMs), CaptureFrame, "WAV microphone", logger);
    }

    public override int Read(byte[] buffer, int count)
    {
        return m_mediaBuffer?.Read(buffer.AsSpan(0, count)) ?? 0;
    }

    /// <summary>
    /// Blocks until <paramref name="count"/> bytes are recorded; returns false at once when not
    /// recording.
    /// </summary>
    public override bool ReadExactly(byte[] buffer, int count, CancellationToken cancellationToken)
    {
        if (!IsInitialized || !IsRecording)
        {
            return false;
        }

        return m_mediaBuffer?.ReadExactly(buffer.AsSpan(0, count), cancellationToken) ?? false;
    }

    protected override async Task<SoundInitResult> InitInternalAsync()
    {
        var path = m_deviceId;
        if (string.IsNullOrWhiteSpace(path))
        {
            // No id means the default microphone.
            using var deviceManager = new SoundDevicePlatformManager();
            var microphones = await deviceManager.GetMicrophonesAsync().ConfigureAwait(false);
            path = (microphones.FirstOrDefault(d => d.IsDefault) ?? microphones.FirstOrDefault())?.Id;
        }

        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            Logger?.LogError("Device not found by id " + m_deviceId);
            return SoundInitResult.DeviceNotFound;
        }

        try
        {
            var file = await File.ReadAllBytesAsync(path).ConfigureAwait(false);
            if (!WavFile.TryRead(file, out var format, out m_dataOffset, out m_dataLength)
                || format.SampleRate != Options.SampleRate
                || format.Channels != Options.ChannelsCount
                || format.BitsPerSample != Options.BitsPerSample)
            {
                Logger?.LogError(
                    "Microphone file {Path} is not a PCM WAV of {SampleRate} Hz, {Channels} channel(s), {Bits} bits",
                    path, Options.SampleRate, Options.ChannelsCount, Options.BitsPerSample);
                return SoundInitResult.Failed;
            }

            m_file = file;
            m_frame = new byte[Options.FrameSize];
            return SoundInitResult.Ok;
        }
        catch (Exception ex)
        {
            Logger?.LogError(ex, "Error internal initializing in sound recorder for device with id " + path);
            return SoundInitResult.Failed;
        }
    }

    protected override Task<ActionResult> StartInternalAsync()
    {
        m_clock.Start();
        return Task.FromResult(ActionResult.Ok);
    }

    protected override Task<ActionResult> StopInternalAsync()
    {
        m_clock.Stop();
        return Task.FromResult(ActionResult.Ok);
    }

    protected override void DisposeInternal(bool disposing)
    {
        if (disposing)
        {
            m_clock.Stop();
            Interlocked.Exchange(ref m_mediaBuffer, null)?.Dispose();
        }
    }

    /// <summary>
    /// Appends the next frame of the file, zero-filled past its end.
    /// </summary>
    private bool CaptureFrame()
    {
        var count = Math.Clamp(m_dataLength - m_position, 0, m_frame.Length);
        m_file.AsSpan(m_dataOffset + m_position, count).CopyTo(m_frame);
        m_frame.AsSpan(count).Clear();
        m_position += count;

        m_mediaBuffer?.Append(m_frame);
        return true;
    }
}
