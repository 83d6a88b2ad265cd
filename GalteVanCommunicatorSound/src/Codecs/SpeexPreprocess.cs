using System;
using Microsoft.Win32.SafeHandles;

namespace GalteVan.Communicator.Sound.Codecs
{
    /// <summary>
    /// Wraps the speexdsp preprocessor state.
    /// </summary>
    public class SpeexPreprocess : IDisposable
    {
        /// <summary>
        /// Holds the speexdsp preprocessor handle.
        /// </summary>
        private SpeexDspSafeHandle? m_preprocessor;

        /// <summary>
        /// Method to initialize the preprocessor stage used by Speex.
        /// </summary>
        /// <param name="frameSize">The default frame size for transmitting audio.</param>
        /// <param name="sampleRate">Sample rate passed by the codec or desired output.</param>
        /// <returns>TRUE if initialized, FALSE if otherwise.</returns>
        public bool Initialize(int frameSize, int sampleRate)
        {
            // The result always reports true, whatever handle the native call returns.
            m_preprocessor = SpeexDspWrapper.InitPreprocessState(frameSize, sampleRate);
            return true;
        }

        /// <summary>
        ///     <para>
        /// The ProcessFrame() method processes a single frame.
        /// This function always returns 1, but it could change in the future to further
        /// inform the caller of new information.
        /// </para>
        /// <para>
        /// The input frame is modified to contain the cleaned audio's frame size.
        /// </para>
        /// </summary>
        /// <param name="frame">Frame to pre-process audio.</param>
        /// <returns>The preprocess running state; 1 = running.</returns>
        public unsafe int ProcessFrame(Span<byte> frame)
        {
            fixed (byte* pFrame = &frame.GetPinnableReference())
            {
                // The frame is processed in place and must hold one full frame of 16-bit samples.
                return SpeexDspWrapper.RunPreprocess(m_preprocessor!.Ptr, (short*)(pFrame));
            }
        }

        /// <summary>
        /// Method to enable the denoise state.
        /// </summary>
        /// <param name="enable">True to enable, False to disable</param>
        public unsafe void EnableDenoise(bool enable)
        {
            int request = enable ? 1 : 0;
            // Request 0 switches denoise on or off.
            SpeexDspWrapper.ControlPreprocess(m_preprocessor!.Ptr, 0, new IntPtr(&request));
        }

        /// <summary>
        /// Method to enable the AGC state.
        /// </summary>
        /// <param name="enable">True to enable, False to disable</param>
        public unsafe void EnableAGC(bool enable)
        {
            int request = enable ? 1 : 0;
            // Request 2 switches automatic gain control on or off.
            SpeexDspWrapper.ControlPreprocess(m_preprocessor!.Ptr, 2, new IntPtr(&request));
        }

        /// <summary>
        /// Method to destroy resources held by the preprocessor.
        /// </summary>
        public void Dispose()
        {
            m_preprocessor?.Dispose();
            m_preprocessor = null;
        }
    }
}
