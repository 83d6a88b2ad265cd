// Stand-in for the Windows sound devices (AudioGraph/WASAPI): the sound session of a call on
// net10.0. In place of the AudioGraph session it creates a recorder that reads the microphone WAV
// file (the microphone device id is its path) and a player that writes what it plays to a WAV file
// beside the speaker path (the speaker device id), both paced like a sound card.
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.Sound.Abstractions;
using GalteVan.Communicator.Sound.Media;

namespace GalteVan.Communicator.Sound;

internal class SoundSession : ISoundSession
{
    private readonly SoundOptions m_options;
    private readonly SelectedDevices m_selectedDevices;
    private readonly ILoggerFactory? m_loggerFactory;

    public SoundSession(ILoggerFactory? loggerFactory, SoundOptions options, SelectedDevices selectedDevices)
    {
        m_loggerFactory = loggerFactory;
        m_options = options;
        m_selectedDevices = selectedDevices;
    }

    public Task<ISoundPlayer?> CreatePlayer()
    {
        return Task.FromResult<ISoundPlayer?>(new WavFileSoundPlayer(
            m_options,
            m_selectedDevices.SpeakerId,
            m_loggerFactory?.CreateLogger<WavFileSoundPlayer>()));
    }

    public Task<ISoundRecorder?> CreateRecorder()
    {
        return Task.FromResult<ISoundRecorder?>(new WavFileSoundRecorder(
            m_options,
            m_selectedDevices.MicrophoneId,
            m_loggerFactory?.CreateLogger<WavFileSoundRecorder>()));
    }

    /// <summary>
    /// Files have no communication role to switch, as with the AudioGraph session.
    /// </summary>
    public bool SetCommunicationDevice(string deviceId)
    {
        return false;
    }

    /// <summary>
    /// The recorder and the player own their files; the session holds nothing.
    /// </summary>
    public void Dispose()
    {
    }
}
