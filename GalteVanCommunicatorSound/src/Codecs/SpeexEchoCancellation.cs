using Microsoft.Extensions.Logging;

namespace GalteVan.Communicator.Sound.Codecs;

/// <summary>
/// Owns a raw native echo state pointer with no SafeHandle and no finalizer, so Dispose must be
/// called to free it.
/// </summary>
public class SpeexEchoCancellation : IDisposable
{
    private readonly ILogger m_logger;

    private IntPtr m_state = IntPtr.Zero;
    private int m_frameSizeInBytes;
    private int m_filterSizeInBytes;

    public SpeexEchoCancellation(ILogger logger)
    {
        m_logger = logger;
    }

    /// <summary>
    /// Method to initialize the echo cancellation
    /// stage of the pre-processor.
    /// </summary>
    /// <param name="frameSize">The default frame size for transmitting audio.</param>
    /// <param name="filterSize">The filter length required.</param>
    /// <param name="sampleRate">Sample rate passed by the codec or desired output.</param>
    /// <returns>TRUE if initialized, FALSE if otherwise.</returns>
    public unsafe bool Initialize(int frameSize, int filterSize, int sampleRate)
    {
        // frame sizes are internally stored in bytes; so double the frame size.
        m_frameSizeInBytes = frameSize * sizeof(short); // 2 = SpeexWrapper.SAMPLE_LENGTH (for 16bit audio)
        // The filter length becomes a byte count, and Process requires the playback span to be
        // exactly this long.
        m_filterSizeInBytes = filterSize * sizeof(short); // 2 = SpeexWrapper.SAMPLE_LENGTH

        try
        {
            // The native state takes the frame and filter sizes in samples, not bytes.
            m_state = SpeexDspWrapper.speex_echo_state_init(frameSize, filterSize);

            if (this.m_state == IntPtr.Zero)
            {
                return false;
            }

            // Sets the sampling rate of the echo canceller.
            SpeexDspWrapper.speex_echo_ctl(
                this.m_state,
                SpeexDspEchoStateEnum.SPEEX_ECHO_SET_SAMPLING_RATE,
                new IntPtr(&sampleRate));

            return true;
        }
        catch (Exception exc)
        {
            // Native load or marshalling failures are logged and reported as false, not thrown.
            m_logger.LogError(exc, "Failed to initialize echo cancellation");
            return false;
        }
    }

    /// <summary>
    /// Method to dispose of the resources
    /// initialized by the echo cancellation.
    /// </summary>
    public void Dispose()
    {
        try
        {
            // Destroy the echo state.
            if (m_state != IntPtr.Zero)
            {
                SpeexDspWrapper.speex_echo_state_destroy(m_state);
                m_state = IntPtr.Zero;
            }
        }
        catch (Exception exc)
        {
            m_logger.LogError(exc, "Failed to dispose echo cancellation");
        }
    }

    /// <summary>
    /// Method to cancel any echo transmitted by a
    /// recording device.
    /// </summary>
    /// <param name="rec">Recorded audio.</param>
    /// <param name="play">Playback audio.</param>
    /// <param name="output">Array holding the echo cancelled output.</param>
    /// <returns>TRUE if processed, FALSE if not.</returns>
    public unsafe bool Process(Span<byte> rec, Span<byte> play, Span<byte> output)
    {
        // Returns false when Initialize has not run or has failed.
        if (this.m_state == IntPtr.Zero)
        {
            return false;
        }

        // Stop us from overflowing the out buffer.
        if (rec.Length != m_frameSizeInBytes || play.Length != m_filterSizeInBytes || rec.Length != output.Length)
        {
            return false;
        }

        // record length is frame size in bytes.
        // play length is filter size.

        fixed (byte* pRec = &rec.GetPinnableReference(), pPlay = &play.GetPinnableReference(), pOut = &output.GetPinnableReference())
        {
            // All three spans are pinned for the native call, which writes a full frame into the
            // output span.
            SpeexDspWrapper.speex_echo_cancellation(this.m_state, (IntPtr)pRec, (IntPtr)pPlay, (IntPtr)pOut);
        }

        return true;
    }
}
