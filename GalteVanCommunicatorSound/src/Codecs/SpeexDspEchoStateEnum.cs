namespace GalteVan.Communicator.Sound.Codecs;

/// <summary>
/// Requests of speex_echo_ctl, with the values of speex_echo.h.
/// </summary>
public enum SpeexDspEchoStateEnum
{
    SPEEX_ECHO_SET_SAMPLING_RATE = 24
}
