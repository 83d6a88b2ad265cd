// Stand-in for the Windows sound devices (AudioGraph/WASAPI): the speaker of a call on net10.0.
// The speaker device id is a file path; each player writes to its own new WAV file in the folder
// named after it (see WavFile.CreateOutputPath). While playing, every frame length (20 ms) it reads
// one frame from each playing input, mixes them, and appends the frame to the file, silence where
// the inputs had nothing, so the file keeps the real time line. The header is completed on dispose.
using System.Buffers.Binary;
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.Sound.Abstractions;
using GalteVan.Communicator.Sound.Buffers;
using GalteVan.Communicator.Sound.Media;

namespace GalteVan.Communicator.Sound;

internal class WavFileSoundPlayer : BaseSoundPlayer<WavFileAudioInput>
{
    private readonly string? m_deviceId;
    private readonly FrameClock m_clock;
    private WavFileWriter? m_writer;
    private byte[] m_input = [];
    private byte[] m_frame = [];
    private int[] m_mix = [];

    public WavFileSoundPlayer(SoundOptions options, string? deviceId, ILogger? logger) : base(options, logger!)
    {
        m_deviceId = deviceId;
        m_clock = new FrameClock(TimeSpan.FromMilliseconds(options.FrameLengthMs), PlayFrame, "WAV speaker", logger);
    }

    /// <summary>
    /// The file this player writes to, once initialized.
    /// </summary>
    public string? OutputPath => m_writer?.FilePath;

    protected override Task<SoundInitResult> InitInternalAsync()
    {
        // The mixer works on 16-bit samples only.
        if (Options.BitsPerSample != 16)
        {
            m_logger?.LogError("WAV file playback requires PCM16");
            return Task.FromResult(SoundInitResult.Failed);
        }

        if (!WavFile.IsSpeakerAvailable(m_deviceId))
        {
            m_logger?.LogError("Output device not found by id " + m_deviceId);
            return Task.FromResult(SoundInitResult.DeviceNotFound);
        }

        var frameSize = (int)Options.FrameSize;
        m_input = new byte[frameSize];
        m_frame = new byte[frameSize];
        m_mix = new int[frameSize / 2];
        m_writer = new WavFileWriter(
            WavFile.CreateOutputPath(m_deviceId!, "call"),
            Options.SampleRate,
            (ushort)Options.ChannelsCount,
            (ushort)Options.BitsPerSample);

        m_logger?.LogInformation("Speaker {Speaker} plays to {File}", m_deviceId, m_writer.FilePath);
        return Task.FromResult(SoundInitResult.Ok);
    }

    protected override WavFileAudioInput CreateInput(IMediaBuffer packetBuffer)
    {
        return new WavFileAudioInput(packetBuffer, m_logger);
    }

    protected override ActionResult StartInternal()
    {
        foreach (var (_, input) in GetAllInputs())
        {
            input.Play();
        }

        m_clock.Start();
        return ActionResult.Ok;
    }

    protected override ActionResult StopInternal()
    {
        m_clock.Stop();

        foreach (var (_, input) in GetAllInputs())
        {
            input.Stop();
        }

        return ActionResult.Ok;
    }

    protected override void DisposeInternal(bool disposing)
    {
        if (disposing)
        {
            m_clock.Stop();
            m_writer?.Dispose();
        }
    }

    /// <summary>
    /// Mixes one frame of every input, saturating at the 16-bit range, and appends it to the file.
    /// </summary>
    private bool PlayFrame()
    {
        Array.Clear(m_mix);

        foreach (var (_, input) in GetAllInputs())
        {
            var read = input.Read(m_input);
            for (int i = 0; i < read / 2; i++)
            {
                m_mix[i] += BinaryPrimitives.ReadInt16LittleEndian(m_input.AsSpan(i * 2));
            }
        }

        for (int i = 0; i < m_mix.Length; i++)
        {
            BinaryPrimitives.WriteInt16LittleEndian(m_frame.AsSpan(i * 2), (short)Math.Clamp(m_mix[i], short.MinValue, short.MaxValue));
        }

        m_writer?.Write(m_frame);
        return true;
    }
}
