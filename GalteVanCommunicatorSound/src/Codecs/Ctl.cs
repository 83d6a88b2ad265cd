namespace GalteVan.Communicator.Sound.Codecs
{
    /// <summary>
    /// Requests of opus_encoder_ctl; the values are the OPUS_*_REQUEST ids of opus_defines.h.
    /// </summary>
    public enum Ctl
    {
        SetBitrateRequest = 4002,
        GetBitrateRequest = 4003,
        SetInbandFECRequest = 4012,
        GetInbandFECRequest = 4013
    }
}
