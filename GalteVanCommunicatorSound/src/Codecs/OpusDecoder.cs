/*
 * Wraps a native libopus decoder handle to turn Opus packets into interleaved 16-bit PCM. Create
 * checks the rate and channel count, creates the native decoder and passes the handle to the
 * private constructor, so Create is the only way to get an instance. Decode pins both spans and
 * sizes its request from the output buffer through FrameCount. It then turns the returned
 * per-channel sample count back into bytes. After disposal, Decode throws ObjectDisposedException.
 */
using System;

using GalteVan.Communicator.Sound.Codecs.Abstractions;

namespace GalteVan.Communicator.Sound.Codecs;

internal class OpusDecoder : ICodecDecoder
{
    private OpusDecoderSafeHandle m_decoder;
    private bool m_disposed;

    public int MaxDataBytes => 4000;

    private OpusDecoder(OpusDecoderSafeHandle decoder, int outputSamplingRate, int outputChannels)
    {
        m_decoder = decoder;
        OutputSamplingRate = outputSamplingRate;
        OutputChannels = outputChannels;
    }

    ~OpusDecoder()
    {
        Dispose(disposing: false);
    }

    /// <summary>
    /// Gets OutputSamplingRate
    /// </summary>
    public int OutputSamplingRate { get; private set; }

    /// <summary>
    /// Gets OutputChannels
    /// </summary>
    public int OutputChannels { get; private set; }

    public bool ForwardErrorCorrection { get; set; }

    public static OpusDecoder Create(int outputSampleRate, int outputChannels)
    {
        // Only these five output rates are accepted; any other value throws before the native call
        // is made.
        switch (outputSampleRate)
        {
            case 8000:
            case 12000:
            case 16000:
            case 24000:
            case 48000:
                break;
            default:
                throw new ArgumentOutOfRangeException("inputSamplingRate");
        }

        if (outputChannels != 1 && outputChannels != 2)
        {
            throw new ArgumentOutOfRangeException("inputChannels");
        }

        nint errorCode;
        var decoder = OpusWrapper.opus_decoder_create(outputSampleRate, outputChannels, out errorCode);
        // Any nonzero error code written by the native create call is treated as failure.
        if (errorCode != IntPtr.Zero)
        {
            throw new Exception("Exception occurred while creating decoder");
        }

        return new OpusDecoder(decoder, outputSampleRate, outputChannels);
    }

    /// <summary>
    /// Decode
    /// </summary>
    /// <param name="inputOpusData">Encoded Byte buffer</param>
    /// <returns>Number of raw pcm bytes written</returns>
    public int Decode(ReadOnlySpan<byte> inputOpusData, Span<byte> decoded)
    {
        if (m_disposed)
        {
            throw new ObjectDisposedException(nameof(OpusDecoder));
        }

        // The whole output buffer is offered to the decoder: for stereo, a 3840-byte buffer gives
        // 3840 / 4 = 960 samples per channel.
        var frameCount = FrameCount(decoded.Length);
        int opusOutput = 0;

        unsafe
        {
            fixed (byte* pinnedBuffer = &inputOpusData.GetPinnableReference(), pcmBuffer = &decoded.GetPinnableReference())
            {
                // An empty span means no packet arrived, so libopus is called with a null packet
                // and produces concealment audio. It uses forward error correction only when
                // ForwardErrorCorrection is set.
                if (!inputOpusData.IsEmpty)
                {
                    opusOutput = OpusWrapper.opus_decode(m_decoder, pinnedBuffer, inputOpusData.Length, (short*)pcmBuffer, frameCount, 0);
                }
                else
                {
                    opusOutput = OpusWrapper.opus_decode(m_decoder, null, 0, (short*)pcmBuffer, frameCount, ForwardErrorCorrection ? 1 : 0);
                }
            }
        }

        // A negative result is a libopus error code, which the message names through the Errors
        // enum.
        if (opusOutput < 0)
        {
            throw new Exception("Decoding failed - " + ((Errors)opusOutput).ToString());
        }

        // Converts samples per channel back to bytes: 960 stereo samples give 960 * 2 * 2 = 3840
        // bytes.
        return opusOutput * 2 * OutputChannels;
    }

    /// <summary>
    /// Obtains the number of blocks (frames) for certain buffer
    /// </summary>
    public int FrameCount(int bufferSize)
    {
        int bitsPerSample = 16;
        // Two bytes per 16-bit sample times the channel count; integer division drops any
        // remainder smaller than one frame.
        int frameSize = bitsPerSample / 8 * OutputChannels;
        return bufferSize / frameSize;
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    private void Dispose(bool disposing)
    {
        if (m_disposed)
        {
            return;
        }

        if (m_decoder is not null)
        {
            // Only the explicit Dispose path disposes the handle; the finalizer path just drops
            // the reference.
            if (disposing)
            {
                m_decoder.Dispose();
            }
            m_decoder = null;
        }

        m_disposed = true;
    }
}
