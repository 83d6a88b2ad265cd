namespace GalteVan.Communicator.Sound.Abstractions;

/// <summary>
/// The sound devices of one call: creates its recorder and its player.
/// </summary>
public interface ISoundSession : IDisposable
{
    Task<ISoundRecorder?> CreateRecorder();

    Task<ISoundPlayer?> CreatePlayer();

    bool SetCommunicationDevice(string deviceId);
}
