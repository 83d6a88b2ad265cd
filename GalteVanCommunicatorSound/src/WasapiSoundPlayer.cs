/*
 * Plays several PCM16 inputs through one WASAPI render stream, mixing them each time the stream
 * requests data. Init builds the stream with Plan and Fill as callbacks and sizes two work arrays
 * from its buffer. Plan reads every admitted input into a shared int accumulation, completes the
 * mix into the byte scratch array and reports how many frames are ready; Fill then copies those
 * bytes out. Start and Stop switch the inputs and the stream together.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.Sound.Abstractions;
using GalteVan.Communicator.Sound.Buffers;
using GalteVan.Communicator.Sound.Media;
using GalteVan.Communicator.Sound.Platforms.Windows;
using GalteVan.Communicator.Sound.Platforms.Windows.Mmdeviceapi;

namespace GalteVan.Communicator.Sound;

internal sealed class WasapiSoundPlayer : BaseSoundPlayer<WasapiSoundAudioInput>
{
    private readonly string m_deviceId;
    private WasapiRenderStream? m_renderStream;
    private int[]? m_accumulation;
    private byte[]? m_scratch;
    private readonly PlaybackDiagnostics m_diagnostics;

    public WasapiSoundPlayer(SoundOptions options, string deviceId, ILogger? logger) : base(options, logger)
    {
        m_deviceId = deviceId;
        m_diagnostics = new PlaybackDiagnostics(this, logger);
    }

    protected override async Task<SoundInitResult> InitInternalAsync()
    {
        if (Options.BitsPerSample != 16)
        {
            m_logger?.LogError("WASAPI call playback requires PCM16");
            return SoundInitResult.Failed;
        }

        WasapiAudioFormat format = WasapiAudioFormat.FromOptions(Options);
        AudioStreamCategory category = Options.UseDeepNoiseSuppression
            ? AudioStreamCategory.Communications
            : AudioStreamCategory.Media;
        var stream = new WasapiRenderStream(
            m_deviceId,
            format,
            category,
            Plan,
            Fill,
            null,
            m_logger,
            m_diagnostics,
            100);
        
        bool initResult = await Task.Run(stream.Initialize).ConfigureAwait(false);
        if (!initResult)
        {
            stream.Dispose();
            return SoundInitResult.Failed;
        }

        // The arrays are sized for the whole device buffer: for example, 480 frames at a
        // BlockAlign of 4 give 1920 scratch bytes and 960 int slots, one per 16-bit sample.
        int scratchSize = checked((int)stream.BufferFrames * format.BlockAlign);
        m_accumulation = new int[scratchSize / 2];
        m_scratch = new byte[scratchSize];
        m_renderStream = stream;
        return SoundInitResult.Ok;
    }

    protected override WasapiSoundAudioInput CreateInput(IMediaBuffer packetBuffer)
    {
        return new WasapiSoundAudioInput(packetBuffer, Options, m_logger);
    }

    protected override ActionResult StartInternal()
    {
        m_diagnostics.Reset();
        ActionResult result = ActionResult.Ok;
        foreach (var (_, input) in GetAllInputs())
        {
            if (input.Play() != ActionResult.Ok)
            {
                result = ActionResult.Failed;
            }
        }

        // If any input fails to play or the stream does not start, all inputs are stopped again,
        // so none is left active without a running stream.
        if (result != ActionResult.Ok || m_renderStream?.Start() != true)
        {
            foreach (var (_, input) in GetAllInputs())
            {
                input.Stop();
            }

            return ActionResult.Failed;
        }

        m_diagnostics.Start(m_renderStream.BufferFrames);
        return ActionResult.Ok;
    }

    protected override ActionResult StopInternal()
    {
        // Stopping inputs first makes TryBeginRead refuse them in later Plan passes.
        foreach (var (_, input) in GetAllInputs())
        {
            input.Stop();
        }

        ActionResult result = m_renderStream?.Stop() == true ? ActionResult.Ok : ActionResult.Failed;
        if (result == ActionResult.Ok)
        {
            m_diagnostics.Stop("stop");
        }

        return result;
    }

    protected override void DisposeInternal(bool disposing)
    {
        if (disposing)
        {
            m_renderStream?.Dispose();
            m_diagnostics.Stop("dispose");
        }

        m_renderStream = null;
    }

    private WasapiRenderChunk Plan(uint maxFrames)
    {
        long planningStarted = m_diagnostics.BeginFill();
        int requested = checked((int)(maxFrames * Options.ChannelsCount));
        Span<int> accumulation = m_accumulation!.AsSpan(0, requested);
        Pcm16Mixer.Begin(accumulation);
        var snapshot = Volatile.Read(ref m_inputSnapshot);
        int active = 0;
        int maxCopied = 0;
        for (int i = 0; i < snapshot.Length; i++)
        {
            var input = snapshot[i].Value;
            if (!input.TryBeginRead())
            {
                continue;
            }

            active++;
            try
            {
                int queued = input.Buffer.Count;
                // A lone input with nothing queued is skipped when the device asks for less than
                // its full buffer, but it still counts as active.
                if (snapshot.Length == 1 && queued == 0 && maxFrames < m_renderStream!.BufferFrames)
                {
                    continue;
                }

                long readStarted = Stopwatch.GetTimestamp();
                // With data queued, up to that amount is read. With none queued, Read is still
                // called for 10 ms of samples (48000 * 2 * 10 / 1000 = 960 at 48 kHz stereo), so
                // prefill and starvation tracking keep running.
                int readSamples = queued > 0
                    ? Math.Min(requested, queued / 2)
                    : Math.Min(requested, checked((int)(Options.SampleRate * Options.ChannelsCount * 10u / 1000u)));
                int bytes = input.Read(
                    accumulation[..readSamples],
                    m_scratch!,
                    readStarted,
                    out bool prefilling);
                m_diagnostics.RecordRead(
                    queued,
                    readSamples * 2,
                    bytes,
                    readStarted,
                    snapshot.Length == 1,
                    prefilling);
                // All inputs mix into one accumulation, so the longest read sets how many bytes
                // the chunk carries.
                maxCopied = Math.Max(maxCopied, bytes);
                input.ReportReadSuccess();
            }
            catch (Exception ex)
            {
                input.ReportReadFailure(ex);
            }
            finally
            {
                // EndRead runs even when Read throws, which keeps the reader count balanced so
                // that Dispose on the input can finish waiting.
                input.EndRead();
            }
        }

        Pcm16Mixer.Complete(
            accumulation[..(maxCopied / 2)],
            m_scratch!.AsSpan(0, maxCopied));

        m_diagnostics.EndFill(planningStarted, active, maxCopied);
        // Bytes convert to frames through SampleSize; 0 frames results when no input produced
        // data.
        return WasapiRenderChunk.Continue((uint)maxCopied / Options.SampleSize);
    }

    private void Fill(Span<byte> destination)
    {
        // Copies from the start of m_scratch, where the preceding Plan left the mixed chunk.
        m_scratch.AsSpan(0, destination.Length).CopyTo(destination);
    }

    internal void NotifyDataAvailable()
    {
        // The field is read once, so a stream cleared by DisposeInternal is not reached after the
        // null check.
        Volatile.Read(ref m_renderStream)?.NotifyDataAvailable();
    }
}
