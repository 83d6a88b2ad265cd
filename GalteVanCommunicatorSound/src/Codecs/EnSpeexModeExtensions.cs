/*
 * Maps each Speex band mode to its sampling rate in hertz and back, so WideBand gives 16000 and
 * 16000 gives WideBand; any other mode or rate throws NotImplementedException.
 */
using System;

namespace GalteVan.Communicator.Sound.Codecs;

public static class EnSpeexModeExtensions
{
    public static int ToSamplingRate(this EnSpeexMode enSpeexMode)
    {
        return enSpeexMode switch
        {
            EnSpeexMode.NarrowBand => 8000,
            EnSpeexMode.WideBand => 16000,
            EnSpeexMode.UltraWideBand => 32000,
            _ => throw new NotImplementedException($"Speex sample rate {enSpeexMode}")
        };
    }

    /// <summary>
    /// Only the three exact rates match; 44100, for example, throws.
    /// </summary>
    public static EnSpeexMode ToSpeexMode(this int samplingRate)
    {
        return samplingRate switch
        {
            8000 => EnSpeexMode.NarrowBand,
            16000 => EnSpeexMode.WideBand,
            32000 => EnSpeexMode.UltraWideBand,
            _ => throw new NotImplementedException($"Speex sample rate {samplingRate}")
        };
    }
}
