/*
 * Captures microphone audio through a WASAPI capture stream and queues the PCM bytes in a 128 KB
 * circular buffer, which Read and ReadExactly drain. Initialization accepts only 16-bit samples.
 * It selects the Communications category when deep noise suppression is on and Speech otherwise,
 * and it runs the stream's blocking Initialize on the thread pool. The stream hands captured
 * packets to AppendCapturedData, which writes them into the buffer. Start empties the buffer
 * first, so a restarted recorder never returns audio left from an earlier run.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using GalteVan.Communicator.Sound.Abstractions;
using GalteVan.Communicator.Sound.Buffers;
using GalteVan.Communicator.Sound.Media;
using GalteVan.Communicator.Sound.Platforms.Windows;
using GalteVan.Communicator.Sound.Platforms.Windows.Mmdeviceapi;

namespace GalteVan.Communicator.Sound;

/// <summary>
/// WASAPI microphone capture. Captured PCM16 data is collected in a circular buffer
/// from which readers take it.
/// </summary>
internal sealed class WasapiSoundRecorder : BaseSoundRecorder
{
    private readonly string m_microphoneId;
    private readonly string m_speakerId;

    private IMediaBuffer m_mediaBuffer;
    private WasapiCaptureStream m_captureStream;

    public WasapiSoundRecorder(SoundOptions options, string microphoneId, string speakerId, ILogger logger)
        : base(options, logger)
    {
        m_microphoneId = microphoneId;
        m_speakerId = speakerId;
        // 128 * 1024 = 131072 bytes. The capture callback writes into this buffer while readers
        // take from it.
        m_mediaBuffer = new CircularBuffer(128 * 1024);
    }

    /// <summary>
    /// Returns 0 after disposal because the buffer field is set to null. count must not exceed
    /// buffer.Length, or AsSpan throws.
    /// </summary>
    public override int Read(byte[] buffer, int count) => m_mediaBuffer?.Read(buffer.AsSpan(0, count)) ?? 0;

    public override bool ReadExactly(byte[] buffer, int count, CancellationToken cancellationToken)
    {
        // Returns false straight away before initialization or while stopped, instead of waiting
        // for data that will not arrive.
        if (!IsInitialized || !IsRecording)
        {
            return false;
        }

        return m_mediaBuffer?.ReadExactly(buffer.AsSpan(0, count), cancellationToken) ?? false;
    }

    // COM capture initialization can block. Run it away from the caller.
    protected override async Task<SoundInitResult> InitInternalAsync()
    {
        if (Options.BitsPerSample != 16)
        {
            Logger?.LogError("WASAPI call capture requires PCM16");
            return SoundInitResult.Failed;
        }

        var audioFormat = WasapiAudioFormat.FromOptions(Options);
        var category = Options.UseDeepNoiseSuppression
            ? AudioStreamCategory.Communications
            : AudioStreamCategory.Speech;
        var captureStream = new WasapiCaptureStream(
            m_microphoneId,
            m_speakerId,
            audioFormat,
            category,
            Options.UseAec,
            AppendCapturedData,
            Logger);

        // If initialization fails, the stream is disposed here because it was never stored in the
        // field.
        var initialized = await Task.Run(captureStream.Initialize).ConfigureAwait(false);
        if (!initialized)
        {
            captureStream.Dispose();
            return SoundInitResult.Failed;
        }

        // The stream is stored only after it initializes, so Start and Stop after a failed init
        // find null and report Error.
        m_captureStream = captureStream;
        return SoundInitResult.Ok;
    }

    protected override Task<ActionResult> StartInternalAsync()
    {
        // Drops audio left in the buffer from a previous start, so readers get only fresh capture.
        m_mediaBuffer?.Clear();
        var started = m_captureStream?.Start() ?? false;
        return Task.FromResult(started ? ActionResult.Success : ActionResult.Error);
    }

    protected override Task<ActionResult> StopInternalAsync()
    {
        var stopped = m_captureStream?.Stop() ?? false;
        return Task.FromResult(stopped ? ActionResult.Success : ActionResult.Error);
    }

    protected override void DisposeInternal(bool disposing)
    {
        if (disposing)
        {
            m_captureStream?.Dispose();
            m_mediaBuffer?.Dispose();
        }

        // The fields are cleared on the finalizer path too, so later Read calls return 0 and
        // Append calls are skipped.
        m_captureStream = null;
        m_mediaBuffer = null;
    }

    // Split large captured packets into pieces of at most 32 KB before appending them.
    private void AppendCapturedData(ReadOnlySpan<byte> source)
    {
        while (!source.IsEmpty)
        {
            // Example: a 70000-byte packet is appended as 32768, then 32768, then 4464 bytes.
            var byteCount = Math.Min(source.Length, 32768);
            m_mediaBuffer?.Append(source[..byteCount]);
            source = source[byteCount..];
        }
    }
}
