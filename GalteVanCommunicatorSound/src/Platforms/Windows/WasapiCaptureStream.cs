using System;
using System.Diagnostics;
using System.Threading;
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.Sound.Platforms.Windows.Helpers;
using GalteVan.Communicator.Sound.Platforms.Windows.Mmdeviceapi;

namespace GalteVan.Communicator.Sound.Platforms.Windows;

/// <summary>
/// Receives one captured packet, in the stream's PCM format; the span is valid only during the call.
/// </summary>
internal delegate void WasapiCaptureData(ReadOnlySpan<byte> data);

/// <summary>
/// A shared-mode, event-driven WASAPI capture stream on one microphone. Its own thread wakes on
/// every endpoint period, drains all captured packets and hands them to the data callback; silent
/// packets are delivered as zeros so the timeline has no holes. Start, Stop and Dispose may come
/// from any thread; one lock keeps them apart from a capture pass.
/// </summary>
internal sealed class WasapiCaptureStream : IDisposable
{
    /// <summary>Endpoint buffer asked for; a capture pass runs every period, far more often.</summary>
    private const int BufferMilliseconds = 100;

    /// <summary>AUDCLNT_S_BUFFER_EMPTY: GetBuffer succeeded with no packet to read.</summary>
    private const int AudioClientBufferEmpty = 0x08890001;

    private const long DiagnosticsIntervalMilliseconds = 1000;

    private readonly string? m_microphoneId;
    private readonly string? m_speakerId;
    private readonly WasapiAudioFormat m_format;
    private readonly AudioStreamCategory m_category;
    private readonly bool m_useAec;
    private readonly WasapiCaptureData m_onData;
    private readonly ILogger? m_logger;
    private readonly CaptureDiagnostics m_diagnostics = new();

    private readonly object m_sync = new();
    private readonly AutoResetEvent m_bufferEvent = new(false);
    private readonly ManualResetEvent m_shutdownEvent = new(false);

    private IMMDeviceEnumerator? m_enumerator;
    private IMMDevice? m_device;
    private IAudioClient2? m_client;
    private IAudioCaptureClient? m_captureClient;
    private string? m_endpointId;
    private Thread? m_thread;
    private byte[] m_silence = [];
    private long m_lastDiagnosticsTimestamp;
    private bool m_initialized;
    private bool m_running;
    private bool m_disposed;

    /// <param name="microphoneId">WinRT device id or endpoint id of the microphone; empty for the default one.</param>
    /// <param name="speakerId">
    /// The render device whose output the echo canceller removes; used only with
    /// <paramref name="useAec"/>, and empty lets Windows choose.
    /// </param>
    /// <param name="onData">Called on the capture thread for every packet.</param>
    public WasapiCaptureStream(
        string? microphoneId,
        string? speakerId,
        WasapiAudioFormat format,
        AudioStreamCategory category,
        bool useAec,
        WasapiCaptureData onData,
        ILogger? logger)
    {
        m_microphoneId = microphoneId;
        m_speakerId = speakerId;
        m_format = format;
        m_category = category;
        m_useAec = useAec;
        m_onData = onData ?? throw new ArgumentNullException(nameof(onData));
        m_logger = logger;
    }

    /// <summary>
    /// Opens the microphone and initializes the stream, then logs the effects Windows applies to
    /// it. It blocks on COM, so callers run it on the thread pool. On false the caller disposes
    /// the stream.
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
                m_device = WasapiEndpoint.Resolve(m_enumerator, m_microphoneId, EDataFlow.Capture, role, m_logger);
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
                        BufferMilliseconds,
                        m_bufferEvent,
                        m_endpointId,
                        m_logger,
                        out uint bufferFrames))
                {
                    return false;
                }

                m_captureClient = WasapiEndpoint.GetService<IAudioCaptureClient>(m_client, m_endpointId, m_logger);
                if (m_captureClient == null)
                {
                    return false;
                }

                m_silence = new byte[checked((int)bufferFrames * m_format.BlockAlign)];

                // The AEC reference must be given as the render endpoint's id, not its WinRT id.
                string? renderEndpointId = m_useAec ? ResolveRenderEndpointId() : null;
                WindowsAudioEffectsInspector.Inspect(m_client, m_useAec, renderEndpointId, m_logger);

                m_initialized = true;
                m_logger?.LogInformation(
                    "WASAPI capture stream initialized: endpoint={EndpointId}, category={Category}, aec={UseAec}, pcm={Rate}Hz/{Channels}ch/{Bits}bit, buffer_frames={Frames}",
                    m_endpointId, m_category, m_useAec, m_format.Native.SamplesPerSecond, m_format.Native.Channels,
                    m_format.Native.BitsPerSample, bufferFrames);
                return true;
            }
            catch (Exception ex)
            {
                m_logger?.LogError(ex, "Failed to initialize WASAPI capture stream for device {DeviceId}", m_microphoneId);
                return false;
            }
        }
    }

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
                if (!WasapiEndpoint.Succeeded(m_client!.Start(), "capture Start", m_endpointId, m_logger))
                {
                    return false;
                }

                m_lastDiagnosticsTimestamp = Stopwatch.GetTimestamp();
                m_running = true;
                return true;
            }
            catch (Exception ex)
            {
                m_logger?.LogError(ex, "Failed to start WASAPI capture stream endpoint={EndpointId}", m_endpointId);
                return false;
            }
        }
    }

    /// <summary>Stops the endpoint and drops what it still holds, so a later Start delivers fresh audio.</summary>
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
        bool onCaptureThread = thread == Thread.CurrentThread;
        if (thread != null && !onCaptureThread)
        {
            thread.Join();
        }

        WasapiEndpoint.Release(m_captureClient);
        WasapiEndpoint.Release(m_client);
        WasapiEndpoint.Release(m_device);
        WasapiEndpoint.Release(m_enumerator);
        m_captureClient = null;
        m_client = null;
        m_device = null;
        m_enumerator = null;

        // Disposed from its own capture thread (from the data callback), the loop still returns
        // through its wait on these events, so they are left to their finalizers then.
        if (!onCaptureThread)
        {
            m_bufferEvent.Dispose();
            m_shutdownEvent.Dispose();
        }
    }

    /// <summary>Called under m_sync while running.</summary>
    private bool StopClient()
    {
        m_running = false;
        bool stopped = WasapiEndpoint.Succeeded(m_client!.Stop(), "capture Stop", m_endpointId, m_logger);
        if (stopped)
        {
            WasapiEndpoint.Succeeded(m_client.Reset(), "capture Reset", m_endpointId, m_logger);
        }

        if (m_logger != null)
        {
            m_diagnostics.Log(m_logger, m_endpointId ?? string.Empty);
        }

        return stopped;
    }

    /// <summary>The endpoint id of the speaker for the AEC reference, or null to let Windows choose.</summary>
    private string? ResolveRenderEndpointId()
    {
        if (string.IsNullOrWhiteSpace(m_speakerId))
        {
            return null;
        }

        IMMDevice? speaker = WasapiEndpoint.Resolve(m_enumerator!, m_speakerId, EDataFlow.Render, ERole.Communications, m_logger);
        if (speaker == null)
        {
            return null;
        }

        try
        {
            return WasapiEndpoint.GetId(speaker);
        }
        finally
        {
            WasapiEndpoint.Release(speaker);
        }
    }

    private void EnsureThread()
    {
        if (m_thread != null)
        {
            return;
        }

        m_thread = new Thread(CaptureLoop)
        {
            IsBackground = true,
            Name = "WASAPI capture",
            Priority = ThreadPriority.Highest
        };
        m_thread.Start();
    }

    private void CaptureLoop()
    {
        uint taskIndex = 0;
        IntPtr mmcssHandle = AvrtNativeMethods.AvSetMmThreadCharacteristics(AvrtNativeMethods.ProAudioTask, ref taskIndex);
        if (mmcssHandle == IntPtr.Zero)
        {
            m_logger?.LogWarning("WASAPI capture thread runs without MMCSS registration");
        }

        try
        {
            WaitHandle[] handles = [m_shutdownEvent, m_bufferEvent];
            while (WaitHandle.WaitAny(handles) != 0)
            {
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

                    if (!CapturePass())
                    {
                        // A failed endpoint (unplugged, invalidated) cannot recover by itself; the
                        // recorder sees no more data and its readers time out.
                        StopClient();
                        continue;
                    }

                    LogDiagnosticsPeriodically();
                }
            }
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, "WASAPI capture thread failed endpoint={EndpointId}", m_endpointId);
        }
        finally
        {
            if (mmcssHandle != IntPtr.Zero)
            {
                AvrtNativeMethods.AvRevertMmThreadCharacteristics(mmcssHandle);
            }
        }
    }

    /// <summary>Drains every packet the endpoint holds, under m_sync. False when the endpoint fails.</summary>
    private unsafe bool CapturePass()
    {
        while (true)
        {
            if (!WasapiEndpoint.Succeeded(
                    m_captureClient!.GetNextPacketSize(out uint packetFrames),
                    "GetNextPacketSize",
                    m_endpointId,
                    m_logger))
            {
                return false;
            }

            if (packetFrames == 0)
            {
                return true;
            }

            int result = m_captureClient.GetBuffer(
                out IntPtr data,
                out uint frames,
                out AudioClientBufferFlags flags,
                out _,
                out _);
            if (result == AudioClientBufferEmpty)
            {
                return true;
            }

            if (!WasapiEndpoint.Succeeded(result, "capture GetBuffer", m_endpointId, m_logger))
            {
                return false;
            }

            try
            {
                if ((flags & AudioClientBufferFlags.DataDiscontinuity) != 0)
                {
                    m_diagnostics.RecordDiscontinuity();
                }

                int byteCount = checked((int)frames * m_format.BlockAlign);
                if ((flags & AudioClientBufferFlags.Silent) != 0)
                {
                    if (m_silence.Length < byteCount)
                    {
                        m_silence = new byte[byteCount];
                    }

                    m_onData(m_silence.AsSpan(0, byteCount));
                }
                else
                {
                    m_onData(new ReadOnlySpan<byte>((void*)data, byteCount));
                }
            }
            catch (Exception ex)
            {
                // A failing consumer loses this packet only; capture goes on.
                m_logger?.LogError(ex, "Failed to deliver WASAPI captured data endpoint={EndpointId}", m_endpointId);
            }
            finally
            {
                m_captureClient.ReleaseBuffer(frames);
            }
        }
    }

    private void LogDiagnosticsPeriodically()
    {
        long now = Stopwatch.GetTimestamp();
        if (m_logger == null || now - m_lastDiagnosticsTimestamp < Stopwatch.Frequency * DiagnosticsIntervalMilliseconds / 1000)
        {
            return;
        }

        m_lastDiagnosticsTimestamp = now;
        m_diagnostics.Log(m_logger, m_endpointId ?? string.Empty);
    }
}
