using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using GalteVan.Communicator.Sound.Media;
using GalteVan.Communicator.Sound.Platforms;

namespace GalteVan.Communicator.Sound
{
    /// <summary>
    /// Cross-platform service for managing and discovering sound devices (microphones and speakers).
    /// Provides functionality to enumerate available audio input and output devices.
    /// </summary>
    public class SoundDeviceManager : IDisposable
    {
        /// <summary>
        /// All enumeration is delegated to the platform-specific manager, which this class owns and
        /// disposes.
        /// </summary>
        private readonly SoundDevicePlatformManager m_deviceManager;
    
        /// <summary>
        /// Initializes a new instance of the <see cref="SoundDeviceManager"/> class.
        /// </summary>
        public SoundDeviceManager()
        {
            m_deviceManager = new SoundDevicePlatformManager();
        }

        /// <summary>
        /// Gets a value indicating whether the underlying platform supports changing communication devices.
        /// </summary>
        public bool CanChangeDevices => m_deviceManager.CanChangeDevices;

        /// <summary>
        /// Retrieves all available microphone (input) devices asynchronously.
        /// </summary>
        /// <returns>A task that represents the asynchronous operation. The task result contains a read-only list of <see cref="MediaDeviceInfo"/> objects representing available microphone devices.</returns>
        public Task<IReadOnlyList<MediaDeviceInfo>> GetMicrophonesAsync()
            => m_deviceManager.GetMicrophonesAsync();

        /// <summary>
        /// Retrieves all available speaker (output) devices asynchronously.
        /// </summary>
        /// <returns>A task that represents the asynchronous operation. The task result contains a read-only list of <see cref="MediaDeviceInfo"/> objects representing available speaker devices.</returns>
        public Task<IReadOnlyList<MediaDeviceInfo>> GetSpeakersAsync()
            => m_deviceManager.GetSpeakersAsync();

        /// <summary>
        /// Releases the resources used by the <see cref="SoundDeviceManager"/>.
        /// </summary>
        public void Dispose()
        {
            m_deviceManager?.Dispose();
        }

        /// <summary>
        /// Gets the specified media device from the collection if it exists, otherwise returns the default device, or null if no devices are available.
        /// </summary>
        /// <param name="mediaDeviceInfos">The collection of available media devices to search in.</param>
        /// <param name="selectedDeviceId">The device ID to look for. If null or not found, returns the default device.</param>
        /// <returns>The matching media device information, the default device, or null if the collection is empty.</returns>
        public MediaDeviceInfo GetSelectedOrDefault(IEnumerable<MediaDeviceInfo> mediaDeviceInfos, string selectedDeviceId)
        {
            if (!string.IsNullOrEmpty(selectedDeviceId))
            {
                // Ids are compared by exact ordinal string equality; the first match wins if ids
                // repeat.
                var existingDevice = mediaDeviceInfos.Where(d => d.Id == selectedDeviceId).FirstOrDefault();
                if (existingDevice != null)
                {
                    return existingDevice;
                }
            }

            // Also reached when the id is null or empty, so no selection means the default device.
            return GetDefaultDevice(mediaDeviceInfos);
        }

        /// <summary>
        /// Each stored id is kept only if that device is still present; otherwise it is replaced by
        /// the default, or null when none of that kind exist.
        /// </summary>
        public async Task<SelectedDevices> GetSelectedOrDefaultsAsync(SelectedDevices selectedDevices)
        {
            string microphoneId = selectedDevices.MicrophoneId;
            string speakerId = selectedDevices.SpeakerId;

            var microphones = await GetMicrophonesAsync().ConfigureAwait(false);
            // A null stored id never matches a listed device, so it falls through to the default.
            if (microphones.Any(d => d.Id == selectedDevices.MicrophoneId))
            {
                microphoneId = selectedDevices.MicrophoneId;
            }
            else
            {   
                microphoneId = GetDefaultDevice(microphones)?.Id;
            }

            // Speakers are enumerated after microphones, so the two lists are not captured at the
            // same moment.
            var speakers = await GetSpeakersAsync().ConfigureAwait(false);
            if (speakers.Any(d => d.Id == selectedDevices.SpeakerId))
            {
                speakerId = selectedDevices.SpeakerId;
            }
            else
            {
                speakerId = GetDefaultDevice(speakers)?.Id;
            }

            return new SelectedDevices
            {
                MicrophoneId = microphoneId,
                SpeakerId = speakerId
            };
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private MediaDeviceInfo GetDefaultDevice(IEnumerable<MediaDeviceInfo> mediaDeviceInfos)
        {
            // Prefers the device flagged default, then the first listed; returns null for an empty
            // collection.
            var device = mediaDeviceInfos.Where(d => d.IsDefault).FirstOrDefault();
            if (device == null)
            {
                device = mediaDeviceInfos.FirstOrDefault();
            }

            return device;
        }
    }
}
