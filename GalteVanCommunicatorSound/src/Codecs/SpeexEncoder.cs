using System;
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.Sound.Codecs.Abstractions;

namespace GalteVan.Communicator.Sound.Codecs
{
    /// <summary>
    /// Defines the speex encoder class that
    /// is used to compress the speech.
    /// </summary>
    public class SpeexEncoder : ICodecEncoder
    {
        /// <summary>
        /// Speex encoder instance.
        /// </summary>
        private SpeexEncoderSafeHandle? m_encoder;

        /// <summary>
        /// Flag to ensure Dispose() is only called once.
        /// </summary>
        private bool m_disposed;

        /// <summary>
        /// Frame size in bytes.
        /// </summary>
        /// <remarks>
        /// This is 2x as big as it was in Speex C as this is a measure in bytes not samples.
        /// </remarks>
        private int m_frameSizeInBytes;

        /// <summary>
        /// Holds the instance of the speex bits.
        /// Speex bits handles holding the processed speex bits.
        /// </summary>
        private SpeexBits m_bits;

        /// <summary>
        /// Holds the speex preprocessor used for denoise and AGC.
        /// </summary>
        private SpeexPreprocess? m_speexPreprocess;

        /// <summary>
        /// Holds the echo data used by the echo cancellation.
        /// </summary>
        private byte[]? m_echoBuffer;

        /// <summary>
        /// Holds the length used by the echo cancellation buffer.
        /// This is a fifth of a second of audio; storing more
        /// would make the echo be seen as lag.
        /// </summary>
        private int m_echoLengthInBytes;

        /// <summary>
        /// Holds the echo write position in the buffer.
        /// </summary>
        private int m_echoOffset;

        /// <summary>
        /// Holds the echo cancellation instance.
        /// </summary>
        private SpeexEchoCancellation? m_echoCancellation;

        /// <summary>
        /// Number of input channels
        /// </summary>
        private int m_inputChannels = 1;

        private readonly ILogger m_logger;

        /// <summary>
        /// The same logger is handed down to the echo canceller.
        /// </summary>
        public SpeexEncoder(ILogger logger)
        {
            m_logger = logger;
        }

        /// <summary>
        /// Gets the state of the echo cancellation flag.
        /// </summary>
        public bool Aec { get; private set; }

        /// <summary>
        /// Gets the state of the Denoise flag.
        /// </summary>
        public bool Denoise { get; private set; }

        /// <summary>
        /// Method to initialize the Speex encoder.
        /// </summary>
        /// <param name="enSpeexMode">The speex mode to work in.</param>
        /// <param name="denoise">Flag to enable noise cancellation.</param>
        /// <param name="aec">Flag to enable echo cancellation.</param>
        /// <param name="bytesPerSecond">
        /// Bytes per second. Used by the echo to create a buffer
        /// that is used to match against.
        /// </param>
        /// <returns>TRUE if initialized, FALSE if otherwise.</returns>
        public unsafe bool Initialize(EnSpeexMode enSpeexMode, bool denoise, bool aec, int bytesPerSecond)
        {
            // The flags are set before setup, and Aec is turned back off if the echo canceller
            // fails to initialise.
            Aec = aec;
            Denoise = denoise;

            m_bits = new SpeexBits();

            // initialize the bits
            SpeexWrapper.speex_bits_init(ref m_bits);
            IntPtr ptr = SpeexWrapper.speex_lib_get_mode((int)enSpeexMode);

            if (ptr == IntPtr.Zero)
            {
                return false;
            }

            m_encoder = SpeexWrapper.speex_encoder_init(ptr);

            int requestFrameSize = 0;
            // Request 3 reads the frame size in samples, which the echo canceller and the
            // preprocessor also use.
            if (SpeexWrapper.speex_encoder_ctl(m_encoder.Ptr, 3, new IntPtr(&requestFrameSize)) != 0)
            {
                return false;
            }

            // Set encoder characteristics
            int requestVAD = 1;
            // A failure here is only logged, and initialisation carries on.
            if (SpeexWrapper.speex_encoder_ctl(m_encoder.Ptr, 30, new IntPtr(&requestVAD)) != 0)
            {
                m_logger.LogError("Failed to turn on voice activity detection for Speex");
            }

            int requestDTX = 1;
            if (SpeexWrapper.speex_encoder_ctl(m_encoder.Ptr, 34, new IntPtr(&requestDTX)) != 0)
            {
                m_logger.LogError("Failed to turn on discontinuous transmission for Speex");
            }

            m_frameSizeInBytes = requestFrameSize * 2;

            // Setup echo cancellation
            if (aec)
            {
                m_echoCancellation = new SpeexEchoCancellation(m_logger);

                // A fifth of a second of audio.
                m_echoLengthInBytes = bytesPerSecond / 5;

                // Filter length in samples (2 bytes per sample).
                int filterLength = m_echoLengthInBytes / 2;

                // Seconds = bytesPerSecond (i.e. 32,000 per second) * 2 second storage.
                // Store 2 seconds of data.
                m_echoBuffer = System.Buffers.ArrayPool<byte>.Shared.Rent(bytesPerSecond * 2);
                m_echoOffset = 0;

                // Initialize the state
                if (!m_echoCancellation.Initialize(requestFrameSize, filterLength, enSpeexMode.ToSamplingRate()))
                {
                    this.Aec = false;
                    m_echoCancellation.Dispose();
                    m_echoCancellation = null;
                }
            }

            // Setup denoise processing
            if (denoise)
            {
                m_speexPreprocess = new SpeexPreprocess();
                // The preprocessor must be initialised before denoise or AGC is enabled, because
                // both use its handle.
                m_speexPreprocess.Initialize(requestFrameSize, enSpeexMode.ToSamplingRate());

                // Sets the state of preprocessing of audio, such as denoise, AGC etc.
                m_speexPreprocess.EnableDenoise(true);

                // sets the state for Automatic Gain Control
                // Boosts the sound of the audio to a certain decibel level.
                m_speexPreprocess.EnableAGC(true);
            }

            return true;
        }

        /// <summary>
        /// Method to setup the echo cancellation with the data it needs to process.
        /// </summary>
        /// <param name="data">Array holding normalized audio data.</param>
        public unsafe void AddEcho(Span<byte> data)
        {
            // The lock on the buffer serialises writers, and it throws when AEC was not enabled
            // because the buffer is then null.
            lock (m_echoBuffer!)
            {
                // do nout
                if (data.Length == 0)
                {
                    return;
                }

                // Seeking over
                if (data.Length > m_echoLengthInBytes)
                {
                    // log
                    m_logger.LogWarning($"Echo data is {data.Length} bytes and is greater than {m_echoLengthInBytes}");

                    // strip the difference
                    data = data.Slice(data.Length - m_echoLengthInBytes);
                }

                // Writing across the buffer
                if (m_echoOffset + data.Length > m_echoBuffer.Length)
                {
                    fixed (byte* pEcho = m_echoBuffer)
                    {
                        Buffer.MemoryCopy(pEcho + m_echoOffset - m_echoLengthInBytes, pEcho, m_echoBuffer.Length, m_echoLengthInBytes);
                        m_echoOffset = m_echoLengthInBytes;
                    }
                }

                // Send audio to be echoed
                data.CopyTo(m_echoBuffer.AsSpan(m_echoOffset));
                m_echoOffset += data.Length;
            }
        }

        /// <summary>
        ///     <para>
        /// The Encode() method compresses the PCM frame by frame into one Speex packet.
        ///     </para>
        ///     <para>
        /// The PCM is cut into frames of the mode's frame size (640 samples, 1280 bytes, for
        /// ultra-wideband); a trailing part shorter than a frame is not encoded. Each frame has
        /// its echo cancelled and is preprocessed in place when those are on.
        ///     </para>
        /// </summary>
        /// <param name="pcm">16-bit mono PCM, a whole number of frames.</param>
        /// <param name="output">Receives the encoded bits.</param>
        /// <returns>The number of bytes written to <paramref name="output"/>.</returns>
        public unsafe int Encode(Span<byte> pcm, byte[] output)
        {
            if (m_disposed)
            {
                throw new ObjectDisposedException(nameof(SpeexEncoder));
            }

            // The bits gather every frame of this call, so they start empty.
            SpeexWrapper.speex_bits_reset(ref m_bits);

            for (int offset = 0; m_frameSizeInBytes > 0 && offset + m_frameSizeInBytes <= pcm.Length; offset += m_frameSizeInBytes)
            {
                var frame = pcm.Slice(offset, m_frameSizeInBytes);

                if (Aec && m_echoCancellation != null)
                {
                    CancelEcho(frame);
                }

                m_speexPreprocess?.ProcessFrame(frame);

                fixed (byte* pFrame = &frame.GetPinnableReference())
                {
                    SpeexWrapper.speex_encode_int(m_encoder!.Ptr, (short*)pFrame, ref m_bits);
                }
            }

            fixed (byte* pOutput = output)
            {
                return SpeexWrapper.speex_bits_write(ref m_bits, pOutput, output.Length);
            }
        }

        /// <summary>
        /// Removes from the recorded frame the echo of the last echo length of played audio handed
        /// in through AddEcho. Until that much has been played the frame is left as it is.
        /// </summary>
        private void CancelEcho(Span<byte> frame)
        {
            lock (m_echoBuffer!)
            {
                if (m_echoOffset < m_echoLengthInBytes)
                {
                    return;
                }

                var play = m_echoBuffer.AsSpan(m_echoOffset - m_echoLengthInBytes, m_echoLengthInBytes);
                var cancelled = System.Buffers.ArrayPool<byte>.Shared.Rent(frame.Length);
                try
                {
                    var output = cancelled.AsSpan(0, frame.Length);
                    if (m_echoCancellation!.Process(frame, play, output))
                    {
                        output.CopyTo(frame);
                    }
                }
                finally
                {
                    System.Buffers.ArrayPool<byte>.Shared.Return(cancelled);
                }
            }
        }

        /// <summary>
        /// Method to control the level of complexity on the encoder.
        /// </summary>
        /// <param name="complexity">Between 0 - 10</param>
        public unsafe void SetComplexity(int complexity)
        {
            if (complexity is < 0 or > 10)
            {
                throw new ArgumentOutOfRangeException(nameof(complexity), "Must be in range 0-10");
            }

            // Request 16 sets complexity, and the return code is ignored.
            SpeexWrapper.speex_encoder_ctl(m_encoder!.Ptr, 16, new IntPtr(&complexity));
        }

        /// <summary>
        /// Method to set the quality of the speex object.
        /// </summary>
        /// <param name="quality">Between 0 - 10</param>
        public unsafe void SetQuality(int quality)
        {
            if (quality is < 0 or > 10)
            {
                throw new ArgumentOutOfRangeException(nameof(quality), "Must be in range 0-10");
            }

            // Sets the quality level of the encoding.
            SpeexWrapper.speex_encoder_ctl(m_encoder!.Ptr, 4, new IntPtr(&quality));
        }

        /// <summary>
        /// Input size in bytes.
        /// </summary>
        /// <param name="pcmSamplesLength"></param>
        /// <returns></returns>
        public int FrameCount(int pcmSamplesLength)
        {
            // This is 2 bytes per 16-bit sample, multiplied by the channel count, which is fixed
            // at 1 here.
            int size = 16 / 8 * m_inputChannels; // bytes per sample
            return pcmSamplesLength / size;
        }

        /// <summary>
        /// Method to dispose of the codec resources and its sub resources.
        /// </summary>
        public void Dispose()
        {
            // Sub-objects are disposed and cleared to null, so a repeated call is a no-op for
            // them.
            m_disposed = true;

            m_echoCancellation?.Dispose();
            m_echoCancellation = null;

            if (m_echoBuffer != null)
            {
                // The rented echo buffer goes back to the shared pool and must not be used after
                // this point.
                System.Buffers.ArrayPool<byte>.Shared.Return(m_echoBuffer);
                m_echoBuffer = null;
            }

            m_speexPreprocess?.Dispose();
            m_speexPreprocess = null;

            m_encoder?.Dispose();
            m_encoder = null;
        }
    }
}
