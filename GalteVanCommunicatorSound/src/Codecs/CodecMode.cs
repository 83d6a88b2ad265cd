namespace GalteVan.Communicator.Sound.Codecs
{
    /// <summary>
    /// The Opus application of an encoder; the values are OPUS_APPLICATION_* of opus_defines.h.
    /// </summary>
    public enum CodecMode
    {
        VoIP = 2048,
        Audio = 2049,
        RestrictedLowDelay = 2051
    }
}
