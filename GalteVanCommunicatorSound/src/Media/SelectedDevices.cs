/*
 * Holds the chosen microphone and speaker ids; GetSoundDeviceId returns the speaker id.
 */
namespace GalteVan.Communicator.Sound.Media;

public readonly struct SelectedDevices
{
    public string? MicrophoneId { get; init; }

    public string? SpeakerId { get; init; }

    public string? GetSoundDeviceId() => SpeakerId;
}
