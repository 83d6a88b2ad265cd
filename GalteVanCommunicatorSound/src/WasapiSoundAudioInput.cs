/*
 * Wraps one packet buffer as an input that the WASAPI player mixes, and decides on each render
 * pass whether its data may be mixed yet. Play clears the buffer and arms a prefill, and Stop and
 * Dispose clear the active flag. TryBeginRead and EndRead count readers, so Dispose can wait for
 * reads in progress before disposing the buffer. Read holds output back until enough data has
 * queued, tracks starvation on short reads, and re-arms a full or shorter prefill when starvation
 * lasts or recurs soon after a recovery.
 */
using System.Diagnostics;
using GalteVan.Communicator.Sound.Abstractions;
using GalteVan.Communicator.Sound.Buffers;
using GalteVan.Communicator.Sound.Media;
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.Sound.Platforms.Windows;

namespace GalteVan.Communicator.Sound;

internal sealed class WasapiSoundAudioInput : ISoundAudioInput
{
    private readonly ILogger? m_logger;
    private IInputErrorProcessor? m_errorProcessor;

    private int m_active;
    private int m_disposed;
    private int m_readers;

    private const int PrefillMilliseconds = 150;
    private const int RepeatedPrefillMilliseconds = 60;
    private const int LongStarvationMilliseconds = 80;
    private const int RepeatedStarvationMilliseconds = 1000;
    /// <summary>
    /// Stopwatch timestamps, where 0 means not set.
    /// </summary>
    private long m_starvationStartedTimestamp;
    private long m_lastRecoveryTimestamp;
    private readonly int m_prefillBytes;
    private readonly long m_pcmBytesPerSecond;
    private int m_prefillMilliseconds;
    private long m_firstBufferedTimestamp;

    public WasapiSoundAudioInput(IMediaBuffer buffer, SoundOptions options, ILogger? logger)
    {
        Buffer = buffer;
        m_logger = logger;
        m_pcmBytesPerSecond = options.SampleRate * (long)options.SampleSize;
        // The division runs before the multiply by SampleSize: at 48000 Hz, 48000 * 150 / 1000 =
        // 7200, and with a SampleSize of 4 that gives 28800 bytes; checked throws if the result
        // does not fit in an int.
        m_prefillBytes = checked((int)(options.SampleRate * PrefillMilliseconds / 1000u * options.SampleSize));
    }

    public IMediaBuffer Buffer { get; }

    public bool IsActive => Volatile.Read(ref m_active) != 0;

    public bool TryBeginRead()
    {
        if (!IsActive)
        {
            return false;
        }

        // Increment first, then check again. Dispose clears m_active and sets m_disposed before it
        // waits for m_readers to reach zero, so either this reader sees the flags and backs out,
        // or Dispose sees the count and waits.
        Interlocked.Increment(ref m_readers);
        if (IsActive && Volatile.Read(ref m_disposed) == 0)
        {
            return true;
        }

        Interlocked.Decrement(ref m_readers);
        return false;
    }

    public void EndRead()
    {
        Interlocked.Decrement(ref m_readers);
    }

    internal int Read(
        Span<int> accumulation,
        Span<byte> scratch,
        long timestamp,
        out bool prefilling)
    {
        // Stopwatch.Frequency * ms / 1000 converts milliseconds to ticks. This case needs
        // starvation lasting at least 80 ms with no prefill data seen yet.
        if (m_starvationStartedTimestamp != 0
            && m_firstBufferedTimestamp == 0
            && timestamp - m_starvationStartedTimestamp >=
            Stopwatch.Frequency * LongStarvationMilliseconds / 1000L)
        {
            // Accumulated empty readbacks mean this chain needs a buffer, but do not restart the other one.
            m_prefillMilliseconds = PrefillMilliseconds;
        }

        prefilling = m_prefillMilliseconds > 0;
        if (prefilling)
        {
            int bufferedBytes = Buffer.Count;
            if (bufferedBytes == 0)
            {
                return 0;
            }

            if (m_firstBufferedTimestamp == 0)
            {
                m_firstBufferedTimestamp = timestamp;
            }

            // The byte target scales with the armed duration: with 28800 bytes for 150 ms, a 60 ms
            // prefill needs 28800 * 60 / 150 = 11520 bytes. The prefill also ends once that many
            // milliseconds have passed since data first appeared.
            bool targetReached = bufferedBytes >= m_prefillBytes * m_prefillMilliseconds / PrefillMilliseconds;
            bool expired = timestamp - m_firstBufferedTimestamp >=
                Stopwatch.Frequency * m_prefillMilliseconds / 1000L;
            if (!targetReached && !expired)
            {
                return 0;
            }

            m_prefillMilliseconds = 0;
            if (m_starvationStartedTimestamp != 0)
            {
                m_lastRecoveryTimestamp = timestamp;
            }

            m_starvationStartedTimestamp = m_firstBufferedTimestamp = 0;
        }

        prefilling = false;
        int count = Pcm16Mixer.Accumulate(Buffer, accumulation, scratch);
        // Each accumulation slot holds one 16-bit sample, so a full read returns twice its length
        // in bytes; anything less is a short read.
        if (count == accumulation.Length * 2)
        {
            if (m_starvationStartedTimestamp != 0)
            {
                m_lastRecoveryTimestamp = timestamp;
                m_starvationStartedTimestamp = 0;
                return count;
            }
        }
        else if (m_starvationStartedTimestamp == 0)
        {
            // A short read starts the starvation clock only once. If it comes within 1000 ms of
            // the last recovery, the next call begins with a 60 ms prefill.
            m_starvationStartedTimestamp = timestamp;
            if (m_lastRecoveryTimestamp != 0
                && timestamp - m_lastRecoveryTimestamp <=
                Stopwatch.Frequency * RepeatedStarvationMilliseconds / 1000L)
            {
                m_prefillMilliseconds = RepeatedPrefillMilliseconds;
            }
        }

        return count;
    }
    
    public ActionResult Play()
    {
        try
        {
            if (Volatile.Read(ref m_disposed) != 0)
            {
                return ActionResult.Failed;
            }

            int size = Buffer.Count;
            Buffer.Clear();
            m_logger?.LogInformation(
                "PCM playback buffer cleared: reason=playback_start, bytes_before_clear={Bytes}, milliseconds_before_clear={Milliseconds:F3}",
                size,
                m_pcmBytesPerSecond > 0 ? size * 1000.0 / m_pcmBytesPerSecond : 0);
            // Every Play re-arms the full prefill and clears past starvation before m_active is
            // published with Volatile.Write.
            m_prefillMilliseconds = PrefillMilliseconds;
            m_firstBufferedTimestamp = 0;
            m_starvationStartedTimestamp = 0;
            m_lastRecoveryTimestamp = 0;
            Volatile.Write(ref m_active, 1);
            return ActionResult.Ok;
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, "Error starting play in sound audio input");
            return ActionResult.Failed;
        }
    }

    public ActionResult Stop()
    {
        Volatile.Write(ref m_active, 0);
        return ActionResult.Ok;
    }

    public void SetErrorProcessor(IInputErrorProcessor errorProcessor)
    {
        m_errorProcessor = errorProcessor;
    }

    public void ReportReadSuccess()
    {
        m_errorProcessor?.Success();
    }

    public void ReportReadFailure(Exception error)
    {
        // Logging and the error processor run on the thread pool, off the thread that called Read.
        // The static lambda gets its input and error from the tuple state.
        ThreadPool.QueueUserWorkItem(
            static state =>
            {
                var (input, ex) = ((WasapiSoundAudioInput Input, Exception Error))state;
                input.m_logger?.LogError(ex, "Failed to read audio data from buffer");
                input.m_errorProcessor?.Failure(ex, "Failed to read audio data from buffer", false);
            },
            (this, error));
    }

    public void Dispose()
    {
        Volatile.Write(ref m_active, 0);
        Volatile.Write(ref m_disposed, 1);
        // Buffer is disposed only after every admitted reader has called EndRead.
        SpinWait wait = default;
        while (Volatile.Read(ref m_readers) != 0)
        {
            wait.SpinOnce();
        }

        Buffer.Dispose();
    }
}
