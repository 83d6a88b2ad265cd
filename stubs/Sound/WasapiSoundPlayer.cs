// Stand-in for the Windows sound devices (AudioGraph/WASAPI): the WASAPI player on net10.0. It is
// the file speaker of the AudioGraph stand-in (WavFileSoundPlayer) under the name SoundManager
// looks for, with the NotifyDataAvailable that SoundManager calls after each write.
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.Sound.Media;

namespace GalteVan.Communicator.Sound;

internal sealed class WasapiSoundPlayer : WavFileSoundPlayer
{
    public WasapiSoundPlayer(SoundOptions options, string? deviceId, ILogger? logger) : base(options, deviceId, logger)
    {
    }

    /// <summary>
    /// WASAPI's render thread waits for data and is woken here; the file speaker reads its inputs
    /// on its own 20 ms clock, so there is no one to wake.
    /// </summary>
    internal void NotifyDataAvailable()
    {
    }
}
