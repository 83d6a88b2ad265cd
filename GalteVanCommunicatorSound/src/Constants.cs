/*
 * Holds the native library file names for the Opus and Speex libraries and the exported Speex
 * preprocess function names as constants, so they can be looked up by name.
 */
namespace GalteVan.Communicator.Sound
{
    internal class Constants
    {
        public const string OpusDllName = "opus.dll";
        public const string SpeexDllName = "speex64.dll";
        public const string SpeexDspDllName = "speexdsp64.dll";
        public const string SpeexInitPreprocessStateName = "speex_preprocess_state_init";
        public const string SpeexDestroyPreprocessStateName = "speex_preprocess_state_destroy";
        public const string SpeexControlPreprocessName = "speex_preprocess_ctl";
        public const string SpeexRunPreprocessName = "speex_preprocess_run";
    }
}
