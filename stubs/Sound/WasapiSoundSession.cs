// Stand-in for the Windows sound devices (AudioGraph/WASAPI): the WASAPI session on net10.0, used
// when the settings ask for WASAPI. There is no WASAPI here, so it gives the same file devices as
// the AudioGraph stand-in: the recorder of a SoundSession and a WasapiSoundPlayer writing to the
// speaker's WAV file.
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.Sound.Abstractions;
using GalteVan.Communicator.Sound.Media;

namespace GalteVan.Communicator.Sound;

internal sealed class WasapiSoundSession : ISoundSession
{
    private readonly SoundSession m_session;
    private readonly SoundOptions m_options;
    private readonly SelectedDevices m_selectedDevices;
    private readonly ILoggerFactory? m_loggerFactory;

    public WasapiSoundSession(ILoggerFactory? loggerFactory, SoundOptions options, SelectedDevices selectedDevices)
    {
        m_loggerFactory = loggerFactory;
        m_options = options;
        m_selectedDevices = selectedDevices;
        m_session = new SoundSession(loggerFactory, options, selectedDevices);
    }

    public Task<ISoundPlayer?> CreatePlayer()
    {
        return Task.FromResult<ISoundPlayer?>(new WasapiSoundPlayer(
            m_options,
            m_selectedDevices.SpeakerId,
            m_loggerFactory?.CreateLogger<WasapiSoundPlayer>()));
    }

    public Task<ISoundRecorder?> CreateRecorder()
    {
        return m_session.CreateRecorder();
    }

    /// <summary>
    /// Always false, as with WASAPI.
    /// </summary>
    public bool SetCommunicationDevice(string deviceId) => false;

    public void Dispose()
    {
        m_session.Dispose();
    }
}
