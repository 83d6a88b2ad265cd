using System;
using Microsoft.Win32.SafeHandles;

namespace GalteVan.Communicator.Sound.Codecs
{
    /// <summary>
    /// Holds the native speexdsp preprocessor state.
    /// </summary>
    public class SpeexDspSafeHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// Create a new instance of this class.
        /// </summary>
        public SpeexDspSafeHandle() : base(true) { }

        /// <summary>
        /// Gets the native pointer.
        /// </summary>
        public IntPtr Ptr => handle;

        /// <summary>
        /// Method to destroy the preprocessor state.
        /// </summary>
        /// <returns></returns>
        protected override bool ReleaseHandle()
        {
            // The preprocessor state is freed through the speexdsp wrapper when the handle is
            // released.
            SpeexDspWrapper.DestroyPreprocessState(handle);
            return true;
        }
    }
}
