/*
 * Declares the cdecl entry points of speex64.dll used by the Speex encoder and decoder, and the
 * safe handles that own their native states. A caller gets a mode pointer and creates a state from
 * it, then sets up a SpeexBits. For each packet it resets the bits and either encodes frames into
 * them and writes them out, or loads bytes into them and decodes. Ctl calls read or change
 * settings through an int pointer.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace GalteVan.Communicator.Sound.Codecs
{
    public class SpeexWrapper
    {
        /// <summary>
        /// Length of each sample ( 16 bits )
        /// </summary>
        public const int SAMPLE_LENGTH = 2;

        /// <summary>
        /// Must run on a SpeexBits before any other call uses it; speex_bits_destroy frees what it
        /// set up.
        /// </summary>
        [DllImport("speex64.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void speex_bits_init(ref SpeexBits bits);

        [DllImport("speex64.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void speex_bits_reset(ref SpeexBits bits);

        [DllImport("speex64.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void speex_bits_destroy(ref SpeexBits bits);

        [DllImport("speex64.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern SpeexEncoderSafeHandle speex_encoder_init(nint mode);

        [DllImport("speex64.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void speex_encoder_destroy(nint state);

        [DllImport("speex64.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int speex_encoder_ctl(nint state, int request, nint ptr);

        /// <summary>
        /// Appends one frame of 16-bit samples to bits; several frames may gather before a single
        /// write.
        /// </summary>
        [DllImport("speex64.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe int speex_encode_int(nint state, short* inputFrame, ref SpeexBits bits);

        /// <summary>
        /// Copies the gathered bits into chars, at most maxNBytes, and returns the count written.
        /// </summary>
        [DllImport("speex64.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe int speex_bits_write(ref SpeexBits bits, byte* chars, int maxNBytes);

        [DllImport("speex64.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void speex_decoder_destroy(nint state);

        [DllImport("speex64.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern SpeexDecoderSafeHandle speex_decoder_init(nint mode);

        [DllImport("speex64.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int speex_decoder_ctl(nint state, int request, nint ptr);

        [DllImport("speex64.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe int speex_decode_int(nint state, ref SpeexBits bits, byte* output);

        [DllImport("speex64.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe void speex_bits_set_bit_buffer(ref SpeexBits bits, byte* buff, int bufSize);

        /// <summary>
        /// Callers in this code treat a zero pointer as an unknown mode.
        /// </summary>
        [DllImport("speex64.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr speex_lib_get_mode(int mode);
    }

    public class SpeexEncoderSafeHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        public SpeexEncoderSafeHandle() : base(true) { }

        public nint Ptr => handle;

        /// <summary>
        /// Releasing runs once per valid handle and always reports success.
        /// </summary>
        protected override bool ReleaseHandle()
        {
            SpeexWrapper.speex_encoder_destroy(handle);
            return true;
        }
    }

    public class SpeexDecoderSafeHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        public SpeexDecoderSafeHandle() : base(true) { }

        public nint Ptr => handle;

        protected override bool ReleaseHandle()
        {
            SpeexWrapper.speex_decoder_destroy(handle);
            return true;
        }
    }
}
