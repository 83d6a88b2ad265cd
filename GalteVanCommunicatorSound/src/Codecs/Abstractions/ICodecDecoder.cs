namespace GalteVan.Communicator.Sound.Codecs.Abstractions;

/// <summary>
/// Decodes codec frames into PCM.
/// </summary>
public interface ICodecDecoder : IDisposable
{
    /// <summary>
    /// The largest PCM that one <see cref="Decode"/> writes.
    /// </summary>
    int MaxDataBytes { get; }

    int Decode(ReadOnlySpan<byte> data, Span<byte> pcm);
}
