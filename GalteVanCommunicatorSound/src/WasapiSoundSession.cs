/*
 * Builds WASAPI players and recorders from options and a device selection that are fixed when the
 * session is constructed. Creation runs synchronously and each result is returned in an
 * already-completed task. The player gets only the speaker id. The recorder gets both the
 * microphone and speaker ids, and it passes the speaker id on to its capture stream.
 */
using Microsoft.Extensions.Logging;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using GalteVan.Communicator.Sound.Abstractions;
using GalteVan.Communicator.Sound.Media;
using GalteVan.Communicator.Sound.Platforms.Windows;
using GalteVan.Communicator.Sound.Platforms.Windows.Mmdeviceapi;

namespace GalteVan.Communicator.Sound;

/// <summary>
/// Sound session for WASAPI. Creates players and recorders for the selected devices.
/// Changing the communication device is not supported by this backend.
/// </summary>
internal sealed class WasapiSoundSession : ISoundSession
{
    private readonly SoundOptions m_options;
    private readonly SelectedDevices m_selectedDevices;
    private readonly ILoggerFactory m_loggerFactory;

    public WasapiSoundSession(ILoggerFactory loggerFactory, SoundOptions options, SelectedDevices selectedDevices)
    {
        m_loggerFactory = loggerFactory;
        m_options = options;
        m_selectedDevices = selectedDevices;
    }

    public Task<ISoundPlayer> CreatePlayer()
    {
        var player = new WasapiSoundPlayer(
            m_options,
            m_selectedDevices.SpeakerId,
            m_loggerFactory?.CreateLogger<WasapiSoundPlayer>());
        return Task.FromResult<ISoundPlayer>(player);
    }

    public Task<ISoundRecorder> CreateRecorder()
    {
        var recorder = new WasapiSoundRecorder(
            m_options,
            m_selectedDevices.MicrophoneId,
            m_selectedDevices.SpeakerId,
            m_loggerFactory?.CreateLogger<WasapiSoundRecorder>());
        return Task.FromResult<ISoundRecorder>(recorder);
    }

    /// <summary>
    /// Always returns false without touching any device, so the ids given at construction stay in
    /// use.
    /// </summary>
    public bool SetCommunicationDevice(string deviceId) => false;

    /// <summary>
    /// The session does not keep the players or recorders it creates, so disposing it releases none
    /// of them. The caller owns each one.
    /// </summary>
    public void Dispose()
    {
    }
}
