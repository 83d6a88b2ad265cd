/*
 * Holds nullable ids for the chosen microphone, speaker and ringing devices.
 */
namespace GalteVan.Communicator.BusinessLogic.Models
{
    public class SelectedDevicesInfo
    {
        public string? MicrophoneId { get; init; }
        public string? SpeakerId { get; init; }
        public string? RingingId { get; init; }

        /// <summary>
        /// Returns SpeakerId unchanged, null included.
        /// </summary>
        public string GetSoundDeviceId() =>
            SpeakerId;
    }
}
