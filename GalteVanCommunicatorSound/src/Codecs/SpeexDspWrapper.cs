using System;
using System.Runtime.InteropServices;

namespace GalteVan.Communicator.Sound.Codecs
{
    /// <summary>
    /// Bindings for the 64-bit SpeexDSP library (preprocessor and echo canceller), using Cdecl.
    /// These functions live in speexdsp, not in the Speex codec library.
    /// </summary>
    internal static class SpeexDspWrapper
    {
        [DllImport(Constants.SpeexDspDllName, EntryPoint = Constants.SpeexInitPreprocessStateName, CallingConvention = CallingConvention.Cdecl)]
        public static extern SpeexDspSafeHandle InitPreprocessState(int frameSize, int sampleRate);

        [DllImport(Constants.SpeexDspDllName, EntryPoint = Constants.SpeexDestroyPreprocessStateName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void DestroyPreprocessState(IntPtr state);

        [DllImport(Constants.SpeexDspDllName, EntryPoint = Constants.SpeexControlPreprocessName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int ControlPreprocess(IntPtr state, int request, IntPtr ptr);

        [DllImport(Constants.SpeexDspDllName, EntryPoint = Constants.SpeexRunPreprocessName, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe int RunPreprocess(IntPtr state, short* frame);

        [DllImport(Constants.SpeexDspDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr speex_echo_state_init(int frameSize, int filterLength);

        [DllImport(Constants.SpeexDspDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void speex_echo_state_destroy(IntPtr state);

        [DllImport(Constants.SpeexDspDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int speex_echo_ctl(IntPtr state, SpeexDspEchoStateEnum request, IntPtr ptr);

        [DllImport(Constants.SpeexDspDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void speex_echo_cancellation(IntPtr state, IntPtr rec, IntPtr play, IntPtr output);
    }
}
