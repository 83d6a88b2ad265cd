// Stand-in for the Windows sound devices (AudioGraph/WASAPI): one input of the file speaker on
// net10.0, in place of an AudioGraph frame input node. It holds the buffer that the call writes
// decoded PCM to, and while playing gives the speaker's clock what the buffer has.
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.Sound.Abstractions;
using GalteVan.Communicator.Sound.Buffers;

namespace GalteVan.Communicator.Sound;

internal class WavFileAudioInput : ISoundAudioInput
{
    private readonly ILogger? m_logger;
    private IInputErrorProcessor? m_errorProcessor;
    private volatile bool m_isPlaying;

    public WavFileAudioInput(IMediaBuffer buffer, ILogger? logger)
    {
        Buffer = buffer;
        m_logger = logger;
    }

    public IMediaBuffer Buffer { get; }

    /// <summary>
    /// As the AudioGraph input, old buffered audio is dropped so playback starts from fresh data.
    /// </summary>
    public ActionResult Play()
    {
        Buffer.Clear();
        m_isPlaying = true;
        return ActionResult.Ok;
    }

    public ActionResult Stop()
    {
        m_isPlaying = false;
        return ActionResult.Ok;
    }

    public void SetErrorProcessor(IInputErrorProcessor errorProcessor)
    {
        m_errorProcessor = errorProcessor;
    }

    /// <summary>
    /// Reads up to <paramref name="destination"/>'s length of buffered PCM; nothing while stopped.
    /// </summary>
    public int Read(Span<byte> destination)
    {
        if (!m_isPlaying)
        {
            return 0;
        }

        try
        {
            var read = Buffer.Read(destination);
            m_errorProcessor?.Success();
            return read;
        }
        catch (Exception exc)
        {
            m_logger?.LogError(exc, "Failed to read audio data from buffer");
            m_errorProcessor?.Failure(exc, "Failed to read audio data from buffer", isFatal: false);
            return 0;
        }
    }

    public void Dispose()
    {
        m_isPlaying = false;
    }
}
