namespace GalteVan.Communicator.Sound.Codecs
{
    /// <summary>
    /// Opus return codes, the values of opus_defines.h; a negative native result is cast to this
    /// for its message.
    /// </summary>
    public enum Errors
    {
        OK = 0,
        BadArg = -1,
        BufferTooSmall = -2,
        InternalError = -3,
        InvalidPacket = -4,
        Unimplemented = -5,
        InvalidState = -6,
        AllocFail = -7
    }
}
