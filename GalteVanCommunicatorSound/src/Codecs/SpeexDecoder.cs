using System;
using GalteVan.Communicator.Sound.Codecs.Abstractions;

namespace GalteVan.Communicator.Sound.Codecs
{
    /// <summary>
    /// Defines the speex decoder class that
    /// is used to decompress the speech.
    /// </summary>
    public class SpeexDecoder : ICodecDecoder
    {
        /// <summary>
        /// Holds the speex decoder instance.
        /// </summary>
        private SpeexDecoderSafeHandle? m_decoder;

        /// <summary>
        /// Flag to ensure Dispose() is only called once.
        /// </summary>
        private bool m_disposed;

        /// <summary>
        /// Holds the frame size for the specified mode.
        /// </summary>
        private int m_frameSizeBytes;

        /// <summary>
        /// Holds the current speex bits to process.
        /// </summary>
        private SpeexBits m_bits;

        /// <summary>
        /// Gets the number of PCM bytes produced by decoding a single frame.
        /// </summary>
        /// <remarks>This will be 0 until the decoder has been initialized.</remarks>
        public int MaxDataBytes => m_frameSizeBytes;

        /// <summary>
        /// Method to initialize the speex decoder.
        /// </summary>
        /// <param name="enSpeexMode">Mode to operate speex in.</param>
        /// <returns>TRUE if initialized, FALSE if otherwise.</returns>
        public unsafe bool Initialize(EnSpeexMode enSpeexMode)
        {
            // Disposal is checked first, so a disposed decoder never calls into the native library
            // again.
            if (m_disposed)
            {
                throw new ObjectDisposedException(nameof(SpeexEncoder));
            }

            // The bits are initialised before the mode lookup, so they exist even when this method
            // returns false.
            SpeexWrapper.speex_bits_init(ref m_bits);

            IntPtr ptr = SpeexWrapper.speex_lib_get_mode((int)enSpeexMode);

            if (ptr == IntPtr.Zero)
            {
                return false;
            }

            m_decoder = SpeexWrapper.speex_decoder_init(ptr);

            if (m_decoder.IsInvalid || m_decoder.IsClosed)
            {
                return false;
            }

            // Gets the frame size for the level of quality we are working in
            int frameSize = 0;

            // Request 3 reads the frame size in samples into the local through a pointer to it.
            if (SpeexWrapper.speex_decoder_ctl(m_decoder.Ptr, 3, new IntPtr(&frameSize)) != 0)
            {
                return false;
            }

            // A frame size of zero would make every Decode report zero bytes, so it is treated as
            // a failed initialisation.
            if (frameSize == 0)
            {
                return false;
            }

            // The frame size is turned into bytes with 2 bytes per 16-bit sample. For example, 160
            // samples give 320 bytes.
            m_frameSizeBytes = frameSize * 2;
            return true;
        }

        /// <summary>
        ///     <para>
        /// The Decode() method will process a single encoded speex frame
        /// and output the uncompressed audio.
        ///     </para>
        ///     <para>
        /// You can find a reference as to what frame size is needed by using
        /// the MaxDataBytes property.
        ///     </para>
        /// <para>
        /// Make sure to pass an array that is aligned down to MaxDataBytes.
        /// e.g. 2048 bytes % MaxDataBytes (320) == 0
        /// </para>
        /// </summary>
        /// <param name="encodedData">The compressed speex stream.</param>
        /// <param name="decodedData">The uncompressed audio stream.</param>
        /// <returns>
        /// Number of bytes processed during decoding or 0 if the decoding failed.
        /// </returns>
        public unsafe int Decode(ReadOnlySpan<byte> encodedData, Span<byte> decodedData)
        {
            if (m_disposed)
            {
                throw new ObjectDisposedException(nameof(SpeexEncoder));
            }

            if (decodedData.Length < m_frameSizeBytes)
            {
                return 0;
            }

            // The encoded bytes are handed to the bits without a copy, so encodedData must stay
            // pinned until decoding finishes.
            fixed (byte* pin = &encodedData.GetPinnableReference(), pout = &decodedData.GetPinnableReference())
            {
                // Copy the buffer to the speex bits.
                SpeexWrapper.speex_bits_set_bit_buffer(ref m_bits, pin, encodedData.Length);

                // Process the decoder.
                if (SpeexWrapper.speex_decode_int(m_decoder!.Ptr, ref m_bits, pout) == 0)
                {
                    // A successful call always reports one full frame, whatever the length of the
                    // input.
                    return m_frameSizeBytes;
                }
            }

            // Failed to decode or done.
            return 0;
        }

        /// <summary>
        /// Method to destroy the speex decoder.
        /// </summary>
        public void Dispose()
        {
            // The bits are destroyed unconditionally, so Dispose relies on Initialize having
            // called speex_bits_init.
            if (m_disposed)
            {
                return;
            }

            m_disposed = true;
            SpeexWrapper.speex_bits_destroy(ref m_bits);
            m_decoder?.Dispose();
        }
    }
}
