/*
 * Safe handles owning the native Opus decoder and encoder states; zero or -1 counts as invalid,
 * and release calls the matching destroy function, always reporting success.
 */
using Microsoft.Win32.SafeHandles;
using System;

namespace GalteVan.Communicator.Sound.Codecs
{
    internal class OpusDecoderSafeHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        public OpusDecoderSafeHandle() : base(true) { }
        public nint Ptr => handle;
        /// <summary>
        /// Runs once, only for a valid handle.
        /// </summary>
        protected override bool ReleaseHandle()
        {
            OpusWrapper.opus_decoder_destroy(handle);
            return true;
        }
    }

    internal class OpusEncoderSafeHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        public OpusEncoderSafeHandle() : base(true) { }
        public nint Ptr => handle;
        protected override bool ReleaseHandle()
        {
            OpusWrapper.opus_encoder_destroy(handle);
            return true;
        }
    }
}
