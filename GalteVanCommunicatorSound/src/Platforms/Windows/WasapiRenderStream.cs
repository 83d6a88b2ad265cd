using System;
using System.Diagnostics;
using System.Threading;
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.Sound.Platforms.Windows.Helpers;
using GalteVan.Communicator.Sound.Platforms.Windows.Mmdeviceapi;

namespace GalteVan.Communicator.Sound.Platforms.Windows;

/// <summary>
/// Writes <paramref name="destination"/>.Length bytes, exactly the frames the last plan returned.
/// </summary>
internal delegate void WasapiRenderFill(Span<byte> destination);

/// <summary>
/// A shared-mode, event-driven WASAPI render stream on one endpoint. Its own thread wakes on every
/// endpoint period (and on <see cref="NotifyDataAvailable"/>), asks the plan callback how many of
/// the writable frames to send, and lets the fill callback write them straight into the endpoint
/// buffer. Start, Stop and Dispose may come from any thread; one lock keeps them apart from a
/// render pass.
/// </summary>
internal sealed class WasapiRenderStream : IDisposable
{
    /// <summary>Endpoint buffer asked for when the caller gives none; ringtones need no low latency.</summary>
    public const int DefaultBufferMilliseconds = 200;

    private readonly string? m_deviceId;
    private readonly WasapiAudioFormat m_format;
    private readonly AudioStreamCategory m_category;
    private readonly Func<uint, WasapiRenderChunk> m_plan;
    private readonly WasapiRenderFill m_fill;
    private readonly Action? m_onCompleted;
    private readonly ILogger? m_logger;
    private readonly PlaybackDiagnostics? m_diagnostics;
    private readonly int m_bufferMilliseconds;

    private readonly object m_sync = new();
    private readonly AutoResetEvent m_bufferEvent = new(false);
    private readonly AutoResetEvent m_dataAvailableEvent = new(false);
    private readonly ManualResetEvent m_shutdownEvent = new(false);

    private IMMDeviceEnumerator? m_enumerator;
    private IMMDevice? m_device;
    private IAudioClient2? m_client;
    private IAudioRenderClient? m_renderClient;
    private string? m_endpointId;
    private Thread? m_thread;
    private uint m_bufferFrames;
    private bool m_initialized;
    private bool m_running;
    /// <summary>
    /// Set once a final chunk is queued: no more planning, only waiting until the endpoint has
    /// played everything out.
    /// </summary>
    private bool m_finalSubmitted;
    private bool m_disposed;

    /// <param name="deviceId">WinRT device id or endpoint id of the speaker; empty for the default one.</param>
    /// <param name="plan">Called on the render thread with the writable frames; returns how many to write.</param>
    /// <param name="fill">Called right after a plan that returned frames, with the endpoint buffer to write.</param>
    /// <param name="onCompleted">
    /// Called on the thread pool when the stream ends by itself: a final chunk has been played out,
    /// or rendering failed. Not called for Stop or Dispose.
    /// </param>
    public WasapiRenderStream(
        string? deviceId,
        WasapiAudioFormat format,
        AudioStreamCategory category,
        Func<uint, WasapiRenderChunk> plan,
        WasapiRenderFill fill,
        Action? onCompleted,
        ILogger? logger,
        PlaybackDiagnostics? diagnostics = null,
        int bufferMilliseconds = DefaultBufferMilliseconds)
    {
        m_deviceId = deviceId;
        m_format = format;
        m_category = category;
        m_plan = plan ?? throw new ArgumentNullException(nameof(plan));
        m_fill = fill ?? throw new ArgumentNullException(nameof(fill));
        m_onCompleted = onCompleted;
        m_logger = logger;
        m_diagnostics = diagnostics;
        m_bufferMilliseconds = bufferMilliseconds > 0 ? bufferMilliseconds : DefaultBufferMilliseconds;
    }

    /// <summary>The endpoint buffer size in frames; 0 until Initialize succeeds.</summary>
    public uint BufferFrames => m_bufferFrames;

    /// <summary>
    /// Opens the endpoint and initializes the stream. It blocks on COM, so callers run it on the
    /// thread pool. On false the caller disposes the stream.
    /// </summary>
    public bool Initialize()
    {
        lock (m_sync)
        {
            if (m_disposed)
            {
                return false;
            }

            if (m_initialized)
            {
                return true;
            }

            try
            {
                m_enumerator = new MMDeviceEnumerator();
                ERole role = m_category == AudioStreamCategory.Communications ? ERole.Communications : ERole.Console;
                m_device = WasapiEndpoint.Resolve(m_enumerator, m_deviceId, EDataFlow.Render, role, m_logger);
                if (m_device == null)
                {
                    return false;
                }

                m_endpointId = WasapiEndpoint.GetId(m_device);
                m_client = WasapiEndpoint.Activate(m_device, m_endpointId, m_logger);
                if (m_client == null)
                {
                    return false;
                }

                if (!WasapiEndpoint.InitializeShared(
                        m_client,
                        m_format,
                        m_category,
                        m_bufferMilliseconds,
                        m_bufferEvent,
                        m_endpointId,
                        m_logger,
                        out m_bufferFrames))
                {
                    return false;
                }

                m_renderClient = WasapiEndpoint.GetService<IAudioRenderClient>(m_client, m_endpointId, m_logger);
                if (m_renderClient == null)
                {
                    return false;
                }

                m_initialized = true;
                m_logger?.LogInformation(
                    "WASAPI render stream initialized: endpoint={EndpointId}, category={Category}, pcm={Rate}Hz/{Channels}ch/{Bits}bit, buffer_frames={Frames}",
                    m_endpointId, m_category, m_format.Native.SamplesPerSecond, m_format.Native.Channels,
                    m_format.Native.BitsPerSample, m_bufferFrames);
                return true;
            }
            catch (Exception ex)
            {
                m_logger?.LogError(ex, "Failed to initialize WASAPI render stream for device {DeviceId}", m_deviceId);
                return false;
            }
        }
    }

    /// <summary>Starts the endpoint; the render thread writes its first buffer right away.</summary>
    public bool Start()
    {
        lock (m_sync)
        {
            if (m_disposed || !m_initialized)
            {
                return false;
            }

            if (m_running)
            {
                return true;
            }

            try
            {
                EnsureThread();
                if (!WasapiEndpoint.Succeeded(m_client!.Start(), "render Start", m_endpointId, m_logger))
                {
                    return false;
                }

                m_finalSubmitted = false;
                m_running = true;
                m_diagnostics?.RenderStarted();
                // The endpoint buffer is empty after Initialize or Reset; one pass now fills it
                // before the first period event.
                m_dataAvailableEvent.Set();
                return true;
            }
            catch (Exception ex)
            {
                m_logger?.LogError(ex, "Failed to start WASAPI render stream endpoint={EndpointId}", m_endpointId);
                return false;
            }
        }
    }

    /// <summary>Stops the endpoint and drops what is still queued in it, so a later Start plays fresh data.</summary>
    public bool Stop()
    {
        lock (m_sync)
        {
            if (m_disposed || !m_initialized)
            {
                return false;
            }

            if (!m_running)
            {
                return true;
            }

            return StopClient();
        }
    }

    /// <summary>
    /// Wakes the render thread at once, so data that arrives between two periods reaches the
    /// endpoint without waiting for the next period event.
    /// </summary>
    public void NotifyDataAvailable()
    {
        if (Volatile.Read(ref m_running))
        {
            try
            {
                m_dataAvailableEvent.Set();
            }
            catch (ObjectDisposedException)
            {
                // The stream was disposed meanwhile; there is nothing left to wake.
            }
        }
    }

    public void Dispose()
    {
        Thread? thread;
        lock (m_sync)
        {
            if (m_disposed)
            {
                return;
            }

            if (m_running)
            {
                StopClient();
            }

            m_disposed = true;
            thread = m_thread;
        }

        m_shutdownEvent.Set();
        bool onRenderThread = thread == Thread.CurrentThread;
        if (thread != null && !onRenderThread)
        {
            thread.Join();
        }

        WasapiEndpoint.Release(m_renderClient);
        WasapiEndpoint.Release(m_client);
        WasapiEndpoint.Release(m_device);
        WasapiEndpoint.Release(m_enumerator);
        m_renderClient = null;
        m_client = null;
        m_device = null;
        m_enumerator = null;

        // Disposed from its own render thread (from a callback), the loop still returns through its
        // wait on these events, so they are left to their finalizers then.
        if (!onRenderThread)
        {
            m_bufferEvent.Dispose();
            m_dataAvailableEvent.Dispose();
            m_shutdownEvent.Dispose();
        }
    }

    /// <summary>Called under m_sync while running.</summary>
    private bool StopClient()
    {
        m_running = false;
        m_finalSubmitted = false;
        bool stopped = WasapiEndpoint.Succeeded(m_client!.Stop(), "render Stop", m_endpointId, m_logger);
        if (stopped)
        {
            WasapiEndpoint.Succeeded(m_client.Reset(), "render Reset", m_endpointId, m_logger);
        }

        m_diagnostics?.ForgetDeviceDeadline();
        return stopped;
    }

    private void EnsureThread()
    {
        if (m_thread != null)
        {
            return;
        }

        m_thread = new Thread(RenderLoop)
        {
            IsBackground = true,
            Name = "WASAPI render",
            Priority = ThreadPriority.Highest
        };
        m_thread.Start();
    }

    private void RenderLoop()
    {
        uint taskIndex = 0;
        IntPtr mmcssHandle = AvrtNativeMethods.AvSetMmThreadCharacteristics(AvrtNativeMethods.ProAudioTask, ref taskIndex);
        if (mmcssHandle == IntPtr.Zero)
        {
            m_logger?.LogWarning("WASAPI render thread runs without MMCSS registration");
        }

        try
        {
            WaitHandle[] handles = [m_shutdownEvent, m_bufferEvent, m_dataAvailableEvent];
            while (WaitHandle.WaitAny(handles) != 0)
            {
                RenderPassResult result;
                lock (m_sync)
                {
                    if (m_disposed)
                    {
                        break;
                    }

                    if (!m_running)
                    {
                        continue;
                    }

                    result = RenderPass();
                    if (result != RenderPassResult.Continue)
                    {
                        StopClient();
                    }
                }

                if (result != RenderPassResult.Continue)
                {
                    NotifyCompleted(result);
                }
            }
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, "WASAPI render thread failed endpoint={EndpointId}", m_endpointId);
        }
        finally
        {
            if (mmcssHandle != IntPtr.Zero)
            {
                AvrtNativeMethods.AvRevertMmThreadCharacteristics(mmcssHandle);
            }
        }
    }

    /// <summary>
    /// One wake-up of the render thread, under m_sync: reads the padding, plans the writable frames
    /// and writes them. Plan or fill exceptions end the stream.
    /// </summary>
    private unsafe RenderPassResult RenderPass()
    {
        long started = m_diagnostics?.BeginRender() ?? 0;
        try
        {
            if (!WasapiEndpoint.Succeeded(m_client!.GetCurrentPadding(out uint padding), "GetCurrentPadding", m_endpointId, m_logger))
            {
                return RenderPassResult.Failed;
            }

            long paddingObserved = Stopwatch.GetTimestamp();
            m_diagnostics?.RecordPadding(padding);

            if (m_finalSubmitted)
            {
                // Everything has been queued; the stream ends once the endpoint has played it out.
                return padding == 0 ? RenderPassResult.Finished : RenderPassResult.Continue;
            }

            uint writable = m_bufferFrames - Math.Min(padding, m_bufferFrames);
            if (writable == 0)
            {
                m_diagnostics?.RecordFullBuffer();
                return RenderPassResult.Continue;
            }

            WasapiRenderChunk chunk = m_plan(writable);
            if (chunk.Frames > writable)
            {
                throw new InvalidOperationException(
                    $"WASAPI render source planned {chunk.Frames} frames, only {writable} are writable");
            }

            if (chunk.Frames == 0)
            {
                // Nothing is sent, so the endpoint running dry is the source's gap, not a missed
                // deadline of this thread.
                m_diagnostics?.ForgetDeviceDeadline();
            }
            else
            {
                if (!WasapiEndpoint.Succeeded(
                        m_renderClient!.GetBuffer(chunk.Frames, out IntPtr data),
                        "render GetBuffer",
                        m_endpointId,
                        m_logger))
                {
                    return RenderPassResult.Failed;
                }

                int byteCount = checked((int)chunk.Frames * m_format.BlockAlign);
                try
                {
                    m_fill(new Span<byte>((void*)data, byteCount));
                }
                catch
                {
                    // The buffer taken must still be released; it is marked silent.
                    m_renderClient.ReleaseBuffer(chunk.Frames, AudioClientBufferFlags.Silent);
                    throw;
                }

                long releaseStarted = Stopwatch.GetTimestamp();
                if (!WasapiEndpoint.Succeeded(
                        m_renderClient.ReleaseBuffer(chunk.Frames, AudioClientBufferFlags.None),
                        "render ReleaseBuffer",
                        m_endpointId,
                        m_logger))
                {
                    return RenderPassResult.Failed;
                }

                m_diagnostics?.RecordSubmission(releaseStarted, padding + chunk.Frames, paddingObserved);
            }

            if (chunk.IsFinal)
            {
                m_finalSubmitted = true;
            }

            return RenderPassResult.Continue;
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, "WASAPI render pass failed endpoint={EndpointId}", m_endpointId);
            return RenderPassResult.Failed;
        }
        finally
        {
            if (m_diagnostics != null)
            {
                m_diagnostics.EndRender(started);
            }
        }
    }

    /// <summary>
    /// The completion callback runs on the thread pool: it may take the owner's lock and dispose
    /// this stream, which joins the render thread.
    /// </summary>
    private void NotifyCompleted(RenderPassResult result)
    {
        m_logger?.LogDebug("WASAPI render stream completed ({Result}) endpoint={EndpointId}", result, m_endpointId);
        if (m_onCompleted == null)
        {
            return;
        }

        ThreadPool.QueueUserWorkItem(
            static state =>
            {
                var stream = (WasapiRenderStream)state!;
                try
                {
                    stream.m_onCompleted!();
                }
                catch (Exception ex)
                {
                    stream.m_logger?.LogError(ex, "WASAPI render completion callback failed");
                }
            },
            this);
    }

    private enum RenderPassResult
    {
        Continue,
        Finished,
        Failed
    }
}
