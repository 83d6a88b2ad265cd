/*
 * Feeds PCM from a media buffer into an AudioGraph frame input node: on each quantum the node
 * requests samples, and the handler copies buffered bytes into a new AudioFrame and adds it to the
 * node. When the buffer holds enough, a frame of twice the requested size is supplied so the
 * node's queue stays ahead. Results go to an optional error processor as success or non-fatal
 * failure. Play clears the buffer and starts the node, and disposal unhooks the quantum handler.
 */
using Microsoft.Extensions.Logging;
using System;
using GalteVan.Communicator.Sound.Abstractions;
using GalteVan.Communicator.Sound.Buffers;
using GalteVan.Communicator.Sound.Media;
using GalteVan.Communicator.Sound.Platforms.Windows.Helpers;
using Windows.Foundation;
using Windows.Media;
using Windows.Media.Audio;
using WinRT;

namespace GalteVan.Communicator.Sound.Platforms.Windows
{
    class SoundAudioInput : ISoundAudioInput, IDisposable
    {
        private readonly SoundOptions m_options;
        private readonly ILogger m_logger;
        private IInputErrorProcessor m_errorProcessor;
        private int m_quantumCount;
        /// <summary>
        /// Sets how many quanta one frame may hold when enough data is buffered.
        /// </summary>
        private const int PlaybackFrameQuantumMultiplier = 2;

        public SoundAudioInput(SoundOptions options, IMediaBuffer buffer, AudioFrameInputNode node, ILogger logger)
        {
            m_options = options;
            m_logger = logger;
            Buffer = buffer;
            Node = node;

            m_quantumCount = 0;
            // The handler stays attached until Dispose, including while the node is stopped.
            Node.QuantumStarted += OnQuantumStarted;
        }

        /// <summary>
        /// Finalization only detaches the handler; the node itself is disposed only by an explicit
        /// Dispose.
        /// </summary>
        ~SoundAudioInput()
        {
            Dispose(false);
        }

        public IMediaBuffer Buffer { get; private set; }
        public AudioFrameInputNode Node { get; private set; }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // After the first call Node is null, so later calls only clear the properties again.
            if (Node != null)
            {
                Node.QuantumStarted -= OnQuantumStarted;
                if (disposing)
                    Node.Dispose();
            }
            Node = null;
            Buffer = null;
        }

        private void OnQuantumStarted(AudioFrameInputNode sender, FrameInputNodeQuantumStartedEventArgs args)
        {
            if (args == null)
                return;

            try
            {
                // Check samples to generate for provider
                uint requiredSamples = (uint)args.RequiredSamples;
                // The value is unsigned, so this rejects only zero.
                if (requiredSamples <= 0) return;
                var samplesToProvide = GetSamplesToProvide(requiredSamples);

                // Check audio data to provide
                var audioFrame = GenerateAudioData(samplesToProvide);
                // No frame is added when the buffer had no bytes, so that quantum gets nothing
                // from this input.
                if (audioFrame != null)
                {
                    Node.AddFrame(audioFrame);
                }
                m_errorProcessor?.Success();
            }
            catch (Exception exc)
            {
                m_logger?.LogError(exc, "Failed to read audio data from buffer");
                m_errorProcessor?.Failure(exc, "Failed to read audio data from buffer", isFatal: false);
            }
        }

        private uint GetSamplesToProvide(uint requiredSamples)
        {
            // AddFrame consumes output frame credits per AudioFrame, so when
            // enough data is buffered a frame of twice the required samples
            // is provided to keep the queue ahead of the render callback.
            ulong frameSamples = (ulong)requiredSamples * PlaybackFrameQuantumMultiplier;
            ulong frameBytes = frameSamples * m_options.SampleSize;
            // Example: 480 required samples becomes 960; with SampleSize 4 that needs 3840
            // buffered bytes, otherwise 480 is returned. ulong keeps the product from overflowing.
            if (frameSamples <= uint.MaxValue && (ulong)Buffer.Count >= frameBytes)
                return (uint)frameSamples;
            return requiredSamples;
        }

        private unsafe AudioFrame GenerateAudioData(uint samples)
        {
            int bufferSize = (int)(m_options.SampleSize * samples);
            if (bufferSize <= 0)
                return null;

            var frame = new AudioFrame((uint)bufferSize);
            using (var buffer = frame.LockBuffer(AudioBufferAccessMode.Write))
            using (var reference = buffer.CreateReference())
            {
                reference.As<IMemoryBufferByteAccess>().GetBuffer(out var dataInBytes, out var capacity);
                // Reads at most the frame's capacity; a partial read still returns the frame at
                // its full size.
                var recLength = Buffer.Read(new Span<byte>(dataInBytes, (int)capacity));
                if (recLength == 0)
                    return null;

                m_quantumCount++;
                m_logger?.LogDebug($"Audio to speaker {m_quantumCount}: requested {bufferSize} got {recLength} bytes, left {Buffer.Count} bytes");
                return frame;
            }
        }

        public ActionResult Play()
        {
            try
            {
                // Clearing before Start drops bytes left from an earlier session so they are not
                // played first.
                Buffer.Clear();
                Node.Start();
                return ActionResult.Ok;
            }
            catch (Exception exc)
            {
                m_logger?.LogError(exc, "Error starting play in sound audio input");
                return ActionResult.Failed;
            }
        }

        public ActionResult Stop()
        {
            try
            {
                Node.Stop();
                return ActionResult.Ok;
            }
            catch (Exception exc)
            {
                m_logger?.LogError(exc, "Error stopping play in sound audio input");
                return ActionResult.Failed;
            }
        }

        public void SetErrorProcessor(IInputErrorProcessor errorProcessor)
        {
            m_errorProcessor = errorProcessor;
        }
    }
}
