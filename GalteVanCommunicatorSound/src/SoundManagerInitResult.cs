namespace GalteVan.Communicator.Sound;

/// <summary>
/// Result of <see cref="SoundManager.InitAsync"/>.
/// </summary>
public enum SoundManagerInitResult
{
    Ok = 0,
    AlreadyInitialized = 1,
    Failed = 2,
    MicrophoneNotFound = 3,
    MicrophoneFailed = 4,
    SpeakerNotFound = 5,
    SpeakerFailed = 6,
    OK = Ok
}
