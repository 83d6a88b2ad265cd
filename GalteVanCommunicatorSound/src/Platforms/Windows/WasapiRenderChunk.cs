namespace GalteVan.Communicator.Sound.Platforms.Windows;

/// <summary>
/// The answer of a render source's plan callback: how many frames the stream asks the fill callback
/// for next, and whether they are the last ones. After a final chunk the stream stops planning, lets
/// the endpoint play out what is queued, and then completes.
/// </summary>
internal readonly struct WasapiRenderChunk
{
    private WasapiRenderChunk(uint frames, bool isFinal)
    {
        Frames = frames;
        IsFinal = isFinal;
    }

    /// <summary>Frames to write now; 0 writes nothing this time.</summary>
    public uint Frames { get; }

    /// <summary>True when the source has nothing after these frames.</summary>
    public bool IsFinal { get; }

    /// <summary>More data follows; e.g. Continue(0) when the source has nothing queued yet.</summary>
    public static WasapiRenderChunk Continue(uint frames) => new(frames, false);

    /// <summary>These are the source's last frames.</summary>
    public static WasapiRenderChunk Final(uint frames) => new(frames, true);
}
