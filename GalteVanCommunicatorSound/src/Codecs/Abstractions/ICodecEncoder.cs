namespace GalteVan.Communicator.Sound.Codecs.Abstractions;

/// <summary>
/// Encodes PCM into codec frames.
/// </summary>
public interface ICodecEncoder : IDisposable
{
    /// <summary>
    /// Whether echo cancellation is on: then the played PCM is handed in through <see cref="AddEcho"/>.
    /// </summary>
    bool Aec { get; }

    void AddEcho(Span<byte> pcm);

    int Encode(Span<byte> pcm, byte[] output);
}
