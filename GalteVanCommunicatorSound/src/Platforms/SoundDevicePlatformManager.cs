/*
 * Enumerates Windows audio capture and render endpoints into MediaDeviceInfo lists and marks the
 * system default of each kind. Every call queries the devices afresh, and no state is kept between
 * calls. Communication devices are reported as an empty list, and Dispose releases nothing.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;
using Windows.Media.Devices;
using GalteVan.Communicator.Sound.Media;

namespace GalteVan.Communicator.Sound.Platforms
{
	internal class SoundDevicePlatformManager : IDisposable
	{
		public bool CanChangeDevices => true;

		public Task<IReadOnlyList<MediaDeviceInfo>> GetCommunicationDevicesAsync()
		{
			// Always completes at once with an empty list.
			return Task.FromResult<IReadOnlyList<MediaDeviceInfo>>(Array.Empty<MediaDeviceInfo>());
		}

		public async Task<IReadOnlyList<MediaDeviceInfo>> GetMicrophonesAsync()
		{
			// A device counts as default if enumeration flags it or if its id matches the default
			// capture id for the Default role.
			var defaultDeviceId = MediaDevice.GetDefaultAudioCaptureId(AudioDeviceRole.Default);
			var devices = await DeviceInformation.FindAllAsync(DeviceClass.AudioCapture).AsTask().ConfigureAwait(false);
			if (devices == null || devices.Count == 0)
			{
				// A null or empty enumeration yields an empty list, not null.
				return [];
			}

			var result = new List<MediaDeviceInfo>(devices.Count);
			foreach (var device in devices)
			{
				result.Add(new MediaDeviceInfo
				{
					Id = device.Id,
					Name = device.Name,
					IsDefault = device.IsDefault || device.Id == defaultDeviceId
				});
			}

			return result;
		}

		public async Task<IReadOnlyList<MediaDeviceInfo>> GetSpeakersAsync()
		{
			var defaultDeviceId = MediaDevice.GetDefaultAudioRenderId(AudioDeviceRole.Default);
			var devices = await DeviceInformation.FindAllAsync(DeviceClass.AudioRender).AsTask().ConfigureAwait(false);
			if (devices == null || devices.Count == 0)
			{
				return [];
			}

			var result = new List<MediaDeviceInfo>(devices.Count);
			foreach (var device in devices)
			{
				// Unlike microphones, disabled speakers are left out.
				if (device.IsEnabled)
				{
					result.Add(new MediaDeviceInfo
					{
						Id = device.Id,
						Name = device.Name,
						IsDefault = device.IsDefault || device.Id == defaultDeviceId
					});
				}
			}

			return result;
		}

		public void Dispose()
		{
		}
	}
}
