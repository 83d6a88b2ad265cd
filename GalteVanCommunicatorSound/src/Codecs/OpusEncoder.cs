/*
 * Wraps a native Opus encoder. Create checks the rate and channel count, then asks opus.dll for an
 * encoder state held in a safe handle. Encode drives that state with 16-bit PCM, and FrameCount
 * converts the byte count into samples per channel. Dispose, or the finalizer, releases the handle
 * once, after which Encode throws.
 */
using System;
using System.Runtime.InteropServices;

namespace GalteVan.Communicator.Sound.Codecs
{
    public class OpusEncoder : IDisposable
    {
        public const int MaxDataBytes = 4000; // The largest packet the codec can produce.

        private OpusEncoderSafeHandle? m_encoder;
        private bool m_disposed;

        /// <summary>
        /// Private so that every instance comes from Create, after the rate and channel checks have
        /// passed.
        /// </summary>
        private OpusEncoder(OpusEncoderSafeHandle encoder, int inputSamplingRate, int inputChannels, CodecMode application)
        {
            m_encoder = encoder;
            InputSamplingRate = inputSamplingRate;
            InputChannels = inputChannels;
            Application = application;
        }

        /// <summary>
        /// Runs only if Dispose was never called; it passes false so the safe handle, which has its
        /// own finalization, is not touched here.
        /// </summary>
        ~OpusEncoder()
        {
            this.Dispose(false);
        }

        public int InputSamplingRate
        {
            get;
            private set;
        }

        public int InputChannels
        {
            get;
            private set;
        }

        public CodecMode Application
        {
            get;
            private set;
        }

        public static OpusEncoder Create(int inputSamplingRate, int inputChannels, CodecMode application)
        {
            // Only these five rates pass; 44100, for example, throws before any native call is
            // made.
            if (!(inputSamplingRate is 8000 or 12000 or 16000 or 24000 or 48000))
            {
                throw new ArgumentOutOfRangeException(nameof(inputSamplingRate), inputSamplingRate, "Value out of range");
            }

            if (inputChannels != 1 && inputChannels != 2)
            {
                throw new ArgumentOutOfRangeException(nameof(inputChannels));
            }

            OpusEncoderSafeHandle ptr = OpusWrapper.opus_encoder_create(inputSamplingRate, inputChannels, (int)application, out nint error);

            if (error != IntPtr.Zero)
            {
                throw new Exception("Exception occurred while creating encoder");
            }

            return new OpusEncoder(ptr, inputSamplingRate, inputChannels, application);
        }

        public unsafe int Encode(ReadOnlySpan<byte> inputPcmSamples, Span<byte> encoded)
        {
            if (this.m_disposed)
            {
                throw new ObjectDisposedException(nameof(OpusEncoder));
            }

            // The native call wants samples per channel, not bytes: 1920 bytes of stereo PCM give
            // 1920 / 4 = 480.
            int frame_size = this.FrameCount(inputPcmSamples.Length);

            int encodedLength;

            // Both spans are pinned so the native code gets stable pointers; encoded.Length caps
            // how many bytes the library may write.
            fixed (byte* pinput_pcm = &inputPcmSamples.GetPinnableReference(), pencoded = &encoded.GetPinnableReference())
            {
                encodedLength = OpusWrapper.opus_encode(m_encoder!, (short*)pinput_pcm, frame_size, pencoded, encoded.Length);
            }

            // A negative result is a library error code, cast to Errors only for its name in the
            // message.
            if (encodedLength < 0)
            {
                throw new Exception("Encoding failed - " + ((Errors)encodedLength).ToString());
            }

            return encodedLength;
        }

        /// <summary>
        /// Input size in bytes.
        /// </summary>
        /// <param name="pcmSamplesLength"></param>
        /// <returns></returns>
        public int FrameCount(int pcmSamplesLength)
        {
            // 2 bytes per 16-bit sample times the channel count, 2 for mono and 4 for stereo; a
            // trailing partial block is dropped.
            int size = 16 / 8 * InputChannels; // bytes per block
            return pcmSamplesLength / size;
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The flag makes a second call a no-op; the handle is disposed only on the explicit path,
        /// while both paths drop the reference.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (this.m_disposed)
            {
                return;
            }

            if (m_encoder is not null)
            {
                if (disposing)
                {
                    m_encoder.Dispose();
                }
                m_encoder = null;
            }
            this.m_disposed = true;
        }
    }

    /// <summary>
    /// Groups the cdecl P/Invoke entry points of opus.dll; states travel as safe handles rather
    /// than raw pointers.
    /// </summary>
    internal class OpusWrapper
    {
        // It's in a wrapper class because of : https://msdn.microsoft.com/en-us/library/73fe8cyw.aspx
        [DllImport("opus.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern OpusEncoderSafeHandle opus_encoder_create(int Fs, int channels, int application, out nint error);

        [DllImport("opus.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void opus_encoder_destroy(nint encoder);

        [DllImport("opus.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern unsafe int opus_encode(OpusEncoderSafeHandle st, short* pcm, int frame_size, byte* data, int max_data_bytes);

        [DllImport("opus.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern OpusDecoderSafeHandle opus_decoder_create(int Fs, int channels, out nint error);

        [DllImport("opus.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void opus_decoder_destroy(nint decoder);

        [DllImport("opus.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern unsafe int opus_decode(OpusDecoderSafeHandle st, byte* data, int len, short* pcm, int frame_size, int decode_fec);

        /// <summary>
        /// Two overloads: this one passes a value for a set request, the next receives one through
        /// out for a get request.
        /// </summary>
        [DllImport("opus.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int opus_encoder_ctl(OpusEncoderSafeHandle st, Ctl request, int value);

        [DllImport("opus.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int opus_encoder_ctl(OpusEncoderSafeHandle st, Ctl request, out int value);
    }
}
