namespace GalteVan.Communicator.Sound.Codecs;

/// <summary>
/// The Speex band modes. The values are the mode ids that speex_lib_get_mode takes
/// (SPEEX_MODEID_NB, SPEEX_MODEID_WB, SPEEX_MODEID_UWB), so they must not change.
/// </summary>
public enum EnSpeexMode
{
    NarrowBand = 0,
    WideBand = 1,
    UltraWideBand = 2
}
