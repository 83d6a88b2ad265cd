namespace GalteVan.Communicator.Sound.Buffers
{
    /// <summary>
    /// A byte queue of PCM between a producer and a consumer.
    /// </summary>
    public interface IMediaBuffer : IDisposable
    {
        int Count { get; }

        void Append(ReadOnlySpan<byte> data);

        int Read(Span<byte> buffer);

        bool ReadExactly(Span<byte> buffer, CancellationToken cancellationToken = default);

        void Clear();
    }
}
