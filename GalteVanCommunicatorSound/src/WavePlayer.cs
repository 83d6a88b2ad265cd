/*
 * Plays a WAV byte array whose header is copied straight from its leading bytes. Output goes
 * through one of two paths, chosen at construction: a Windows AudioGraph frame input node, or a
 * WASAPI render stream. In the graph path, PlayAsync builds the graph off the caller's thread.
 * Each QuantumStarted callback then copies sample bytes from a shared position into a new frame,
 * wrapping for looped play or stopping after one pass. In the WASAPI path, the stream calls
 * PlanWaveBuffer to size each chunk and FillWaveBuffer to copy it. One lock, a playing flag and a
 * generation counter keep Stop, repeated PlayAsync calls and in-progress setup from leaving a
 * graph or stream running.
 */
using Microsoft.Extensions.Logging;
using System.Diagnostics.CodeAnalysis;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using GalteVan.Communicator.Sound.Platforms.Windows;
using GalteVan.Communicator.Sound.Platforms.Windows.Helpers;
using GalteVan.Communicator.Sound.Platforms.Windows.Mmdeviceapi;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Media;
using Windows.Media.Audio;
using Windows.Media.MediaProperties;
using Windows.Media.Render;
using WinRT;

namespace GalteVan.Communicator.Sound
{
    /// <summary>
    /// Plays WAV data once or in a loop, either through an AudioGraph or, when requested,
    /// through a WASAPI render stream. The graph and its frame input are created off the caller's thread.
    /// </summary>
    public class WavePlayer : IWavePlayer
    {
        /// <summary>
        /// Guards the graph and node fields, m_renderStream, m_playing resets and the generation
        /// counter across play, stop and callback threads.
        /// </summary>
        private readonly object m_stateLock = new();
        private AudioGraph m_graph;
        private AudioDeviceOutputNode m_deviceOutputNode;
        private AudioFrameInputNode m_frameInputNode;
        private readonly ILogger m_logger;
        private readonly byte[] m_data;
        private readonly int m_dataOffset;
        private readonly int m_dataLength;
        /// <summary>
        /// Byte offset into the sample data, measured from m_dataOffset. Both playback paths
        /// advance it from their callbacks.
        /// </summary>
        private int m_dataCurrentPosition;
        /// <summary>
        /// Set when a graph play starts, so the first quantum rewinds to the start of the data on
        /// the graph's own thread.
        /// </summary>
        private bool m_shouldResetPosition;
        /// <summary>
        /// Holds 0 or 1 and is swapped with Interlocked, so only one AudioGraph play proceeds at a
        /// time. It goes back to 0 on stop or on a failed setup.
        /// </summary>
        private int m_playing;
        /// <summary>
        /// Incremented under m_stateLock on every AudioGraph stop, so an initialization that was
        /// stopped while in progress does not start or keep its graph.
        /// </summary>
        private int m_playGeneration;
        private readonly WaveHeader m_header;
        private WavePlayType m_playType;
        private WasapiRenderStream m_renderStream;
        /// <summary>
        /// Bytes per frame (BlockAlign), set when a WASAPI stream is created. Copies are limited to
        /// whole frames of this size.
        /// </summary>
        private int m_frameBytes;

        public unsafe WavePlayer(string deviceId, byte[] data, ILogger logger, bool useWasapi = false)
        {
            m_logger = logger;

            DeviceId = deviceId;
            UseWasapi = useWasapi;

            // When the data is null or no longer than the header, m_data stays null, and PlayAsync
            // and Stop then do nothing.
            if (data != null && data.Length > WaveHeader.Size)
            {
                fixed (byte* pBHdr = data)
                {
                    // Reinterprets the first WaveHeader.Size bytes as the header struct. The
                    // samples are taken to start right after them.
                    m_header = *(WaveHeader*)pBHdr;
                }

                m_data = data;
                m_dataOffset = WaveHeader.Size;
                m_dataLength = data.Length - m_dataOffset;
            }
        }

        public string DeviceId { get; }
        public bool UseWasapi { get; }

        /// <summary>
        /// On the finalizer path, WASAPI mode releases nothing because disposing is false.
        /// </summary>
        ~WavePlayer() => Dispose(false);

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public Task PlayAsync(WavePlayType type)
        {
            m_logger.LogDebug("Wav player starting playing ({0})", type);

            // Stored before the early return and read live by both callbacks. A later call made
            // during playback therefore switches between looped and single play, even though the
            // later call starts nothing new.
            m_playType = type;

            if (m_data == null)
            {
                return Task.CompletedTask;
            }

            return PlayOnPlatformAsync();
        }


        private async Task<bool> InitializeAsync()
        {
            AudioGraph graph = null;
            AudioDeviceOutputNode deviceOutputNode = null;
            AudioFrameInputNode frameInputNode = null;
            // The generation is captured before any await, so a Stop that happens during setup can
            // be detected at the end.
            var generation = m_playGeneration;
            m_dataCurrentPosition = 0;
            DeviceInformation outputDevice = null;
            try
            {
                outputDevice = await DeviceInformation.CreateFromIdAsync(DeviceId).AsTask().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                m_logger?.LogError(ex, "Error creating device information for " + DeviceId);
            }
            // A thrown lookup error and a null result both end here with false.
            if (outputDevice == null)
            {

                m_logger?.LogError("Output device not found by id " + DeviceId);
                return false;
            }

            try
            {
                AudioGraphSettings settings =
                    new(AudioRenderCategory.Speech)
                    {
                        PrimaryRenderDevice = outputDevice
                    };

                CreateAudioGraphResult result = await AudioGraph.CreateAsync(settings).AsTask().ConfigureAwait(false);
                if (result.Status != AudioGraphCreationStatus.Success)
                {
                    m_logger?.LogError(result.ExtendedError, $"Failed to initialize audio graph for output device with id {DeviceId}, Status={result.Status}");
                    return false;
                }
                graph = result.Graph;

                // Обязательно освободите AudioGraph, если вы обнаружите, что какой-либо из последующих вызовов в этом методе завершается неудачно, чтобы освободить аудиограф бэкенд.
                CreateAudioDeviceOutputNodeResult createAudioDeviceOutputNodeResult = await graph.CreateDeviceOutputNodeAsync().AsTask().ConfigureAwait(false);
                if (createAudioDeviceOutputNodeResult.Status != AudioDeviceNodeCreationStatus.Success)
                {
                    graph.Dispose();
                    return false;
                }
                deviceOutputNode = createAudioDeviceOutputNodeResult.DeviceOutputNode;

                // The PCM format comes from the header fields, so frame contents match the raw
                // sample bytes copied from m_data.
                AudioEncodingProperties encodingProps = AudioEncodingProperties.CreatePcm(m_header.SampleRate, (uint)m_header.Channels, (uint)m_header.BitsPerSample); ;

                frameInputNode = graph.CreateFrameInputNode(encodingProps);
                frameInputNode.AddOutgoingConnection(deviceOutputNode);
                // The node starts stopped, so no quantum fires until PlayOnPlatformAsync has set
                // the rewind flag and started it.
                frameInputNode.Stop();
                frameInputNode.QuantumStarted += OnQuantumStarted;
            }
            catch (Exception e)
            {
                m_logger.LogError(e, "Failed to initialize a sound player");
                graph?.Dispose();   //Отключаем все если инициализация фейлится
                deviceOutputNode?.Dispose();
                frameInputNode?.Dispose();

                return false;
            }

            lock (m_stateLock)
            {
                // A Stop ran while this setup was awaiting. Everything built here is disposed and
                // the caller sees false.
                if (generation != m_playGeneration)
                {
                    frameInputNode.Dispose();
                    deviceOutputNode.Dispose();
                    graph.Dispose();
                    return false;
                }

                m_graph = graph;
                m_deviceOutputNode = deviceOutputNode;
                m_frameInputNode = frameInputNode;
            }

            try
            {
                // A failed graph start is only logged. True is still returned, so the caller goes
                // on to start the input node.
                m_graph.Start();
            }
            catch (Exception e)
            {
                m_logger?.LogError(e, "Error starting audio graph");
            }

            return true;
        }

        private unsafe void OnQuantumStarted(AudioFrameInputNode sender, FrameInputNodeQuantumStartedEventArgs args)
        {
            try
            {
                // Rewinding here rather than in PlayOnPlatformAsync keeps the position change on
                // the thread that reads it.
                if (m_shouldResetPosition)
                {
                    m_dataCurrentPosition = 0;
                    m_shouldResetPosition = false;
                }

                // Stop disposes the graph, so it is queued to the thread pool rather than run
                // inside this graph callback.
                if (m_playType == WavePlayType.Single && m_dataCurrentPosition >= m_dataLength)
                {
                    // All data has been played back
                    sender.Stop();
                    _ = Task.Run(() => Stop());
                    return;
                }

                var sampleLengthInBytes = m_header.SampleLengthInBytes;
                int numSamples = args.RequiredSamples;
                // Example: with 4 bytes per sample as given by the header and 480 required
                // samples, the frame needs 1920 bytes.
                int requiredByteLength = sampleLengthInBytes * numSamples;

                AudioFrame audioFrame = new((uint)requiredByteLength);

                using (AudioBuffer buffer = audioFrame.LockBuffer(AudioBufferAccessMode.Write))
                using (IMemoryBufferReference reference = buffer.CreateReference())
                {
                    reference.As<IMemoryBufferByteAccess>().GetBuffer(out byte* dataInBytes, out uint capacityInBytes);

                    // We use pinning here to ensure that the array won't be moved by the GC because the frame is loaded on an AudioGraph thread
                    fixed (byte* file = m_data)
                    {
                        // Fills the frame in runs up to the end of the data. In single play, a
                        // final frame may be left only partly written.
                        for (int bufferIndex = 0; bufferIndex < requiredByteLength;)
                        {
                            if (m_playType == WavePlayType.Single && m_dataCurrentPosition >= m_dataLength)
                            {
                                break;
                            }
                            else if (m_dataCurrentPosition >= m_dataLength)
                            {
                                // Loop
                                m_dataCurrentPosition -= m_dataLength;
                            }

                            byte* pFileCurrent = file + m_dataOffset + m_dataCurrentPosition;
                            int remainingData = m_dataLength - m_dataCurrentPosition;

                            // Example: with 1000 data bytes, position 900 and 1920 bytes needed,
                            // 100 bytes are copied first. The position then wraps and the next
                            // 1000 come from offset 0.
                            int bytesToCopy = Math.Min(remainingData, requiredByteLength - bufferIndex);
                            Buffer.MemoryCopy(
                                pFileCurrent,
                                dataInBytes + bufferIndex,
                                capacityInBytes - bufferIndex,
                                bytesToCopy);

                            m_dataCurrentPosition += bytesToCopy;
                            bufferIndex += bytesToCopy;
                        }
                    }
                }

                try
                {
                    // A failure to queue the frame is logged, and this quantum produces no audio.
                    m_frameInputNode.AddFrame(audioFrame);
                }
                catch (Exception e)
                {
                    m_logger?.LogError(e, "Failed to play wav file");
                }
            }
            catch (Exception ex)
            {
                m_logger.LogError(ex, "Error initializing quantum buffer in WavePlayer");
            }
        }

        private async Task PlayWasapiAsync()
        {
            WasapiRenderStream stream = null;

            try
            {
                lock (m_stateLock)
                {
                    // A stream already exists, so a repeated WASAPI PlayAsync does nothing until
                    // that stream is released.
                    if (m_renderStream != null)
                    {
                        return;
                    }

                    var format = new WasapiAudioFormat(m_header.SampleRate, m_header.Channels, m_header.BitsPerSample);
                    m_frameBytes = format.BlockAlign;
                    // Data shorter than one frame leaves nothing to play, and no stream is
                    // created.
                    if (m_dataLength < m_frameBytes)
                    {
                        return;
                    }

                    m_dataCurrentPosition = 0;
                    stream = new WasapiRenderStream(
                        DeviceId,
                        format,
                        AudioStreamCategory.Speech,
                        PlanWaveBuffer,
                        FillWaveBuffer,
                        () => ReleaseStream(stream),
                        m_logger);
                    m_renderStream = stream;
                }

                // Initialize runs on the thread pool outside the lock. Start is attempted only if
                // no Stop has replaced or cleared m_renderStream in the meantime.
                if (await Task.Run(stream.Initialize).ConfigureAwait(false))
                {
                    lock (m_stateLock)
                    {
                        if (ReferenceEquals(m_renderStream, stream) && stream.Start())
                        {
                            return;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                m_logger?.LogError(ex, "Failed to initialize WAV playback");
            }

            // Reached on any failure, and also when the stream was stopped before it could start.
            // ReleaseStream accepts null and a stream that is no longer current.
            ReleaseStream(stream);
        }

        private void StopWasapi()
        {
            lock (m_stateLock)
            {
                ReleaseStream(m_renderStream);
            }
        }

        private WasapiRenderChunk PlanWaveBuffer(uint maxFrames)
        {
            if (m_playType != WavePlayType.Single)
            {
                return WasapiRenderChunk.Continue(maxFrames);
            }

            // Example: 1003 data bytes with 4-byte frames align to 1000. At position 992, that
            // leaves 8 bytes, which is 2 frames. A trailing partial frame is never played.
            var remainingBytes = m_dataLength - m_dataLength % m_frameBytes - m_dataCurrentPosition;
            if (remainingBytes <= 0)
            {
                throw new InvalidOperationException("WAV render source has no remaining frames");
            }

            var remainingFrames = (uint)(remainingBytes / m_frameBytes);
            var frames = Math.Min(maxFrames, remainingFrames);
            // The chunk is marked final when every remaining frame fits in it. Otherwise it asks
            // for more.
            return frames == remainingFrames
                ? WasapiRenderChunk.Final(frames)
                : WasapiRenderChunk.Continue(frames);
        }

        private void FillWaveBuffer(Span<byte> destination)
        {
            var frameAlignedLength = m_dataLength - m_dataLength % m_frameBytes;
            var offset = 0;

            while (offset < destination.Length)
            {
                // Looped play wraps to 0 here. Single play depends on PlanWaveBuffer having sized
                // the destination, so running past the end is treated as an error.
                if (m_dataCurrentPosition >= frameAlignedLength)
                {
                    if (m_playType == WavePlayType.Single)
                    {
                        throw new InvalidOperationException("WAV render buffer exceeds remaining source data");
                    }

                    m_dataCurrentPosition = 0;
                }

                // Example: at position 900 of 1000 aligned bytes, with 400 bytes wanted, 100 bytes
                // are copied first. In looped play the next 300 then come from offset 0.
                var count = Math.Min(frameAlignedLength - m_dataCurrentPosition, destination.Length - offset);
                m_data.AsSpan(m_dataOffset + m_dataCurrentPosition, count).CopyTo(destination.Slice(offset, count));
                m_dataCurrentPosition += count;
                offset += count;
            }
        }

        private void ReleaseStream(WasapiRenderStream stream)
        {
            lock (m_stateLock)
            {
                // The field is cleared only while it still refers to this stream, so releasing an
                // old stream never drops a newer one. The passed stream is disposed either way.
                if (ReferenceEquals(m_renderStream, stream))
                {
                    m_renderStream = null;
                }

                stream?.Dispose();
            }
        }

        private void DisposePartial()
        {
            // The graph is stopped before its nodes are disposed, and it is disposed itself last.
            m_graph?.Stop();

            m_frameInputNode?.Dispose();
            m_frameInputNode = null;

            m_deviceOutputNode?.Dispose();
            m_deviceOutputNode = null;

            m_graph?.Dispose();
            m_graph = null;
        }

        public void Stop()
        {
            if (m_data == null)
            {
                return;
            }

            StopOnPlatform();

            m_logger.LogDebug("Wav player stopped playing");
        }

        private async Task PlayOnPlatformAsync()
        {
            if (UseWasapi)
            {
                await PlayWasapiAsync().ConfigureAwait(false);
                return;
            }

            if (Interlocked.Exchange(ref m_playing, 1) != 0)
            {
                return;
            }

            var generation = m_playGeneration;
            if (!await InitializeAsync().ConfigureAwait(false))
            {
                lock (m_stateLock)
                {
                    if (generation == m_playGeneration)
                    {
                        m_playing = 0;
                    }
                }
                return;
            }

            lock (m_stateLock)
            {
                if (generation != m_playGeneration)
                {
                    return;
                }

                m_shouldResetPosition = true;
                m_frameInputNode?.Start();
            }
        }

        private void StopOnPlatform()
        {
            if (UseWasapi)
            {
                StopWasapi();
                return;
            }

            lock (m_stateLock)
            {
                // Bumping the generation makes any setup still in flight dispose its graph and
                // skip starting the node.
                m_playGeneration++;
                m_frameInputNode?.Stop();
                DisposePartial();
                // Cleared under the same lock as the generation bump, so a following PlayAsync can
                // begin a fresh graph.
                m_playing = 0;
            }
        }

        private void Dispose(bool disposing)
        {
            if (UseWasapi)
            {
                // The WASAPI stream is released only on explicit Dispose. Graph fields are unused
                // in this mode.
                if (disposing)
                {
                    StopWasapi();
                }

                return;
            }

            // Stop returns early when there is no data. DisposePartial then still runs and clears
            // any graph fields.
            Stop();
            DisposePartial();
        }
    }
}
