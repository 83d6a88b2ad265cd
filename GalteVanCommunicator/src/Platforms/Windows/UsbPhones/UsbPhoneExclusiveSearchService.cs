/*
 * Finds USB phones by querying Windows for HID interfaces that match each requested usage page and
 * usage id, opening each enabled match read-write, and classifying it through
 * UsbHelper.GetPhoneType. Interfaces that share a device container id are merged into one
 * UsbPhoneInfo, so one physical phone yields one entry holding its telephony-page HID and its
 * other HID. The result list is shared by every selector in the call, and a device that throws is
 * logged and skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.BusinessLogic.UsbPhones;
using Windows.Devices.Enumeration;
using Windows.Devices.HumanInterfaceDevice;
using Windows.Storage;

namespace GalteVan.Communicator.Platforms.Windows.UsbPhones
{
	public class UsbPhoneExclusiveSearchService
	{
		private readonly ILogger<UsbPhoneExclusiveSearchService> m_logger;

		public UsbPhoneExclusiveSearchService(ILogger<UsbPhoneExclusiveSearchService> logger)
		{
			m_logger = logger;
		}

		/// <summary>
		/// Selectors and their devices are awaited one after another, so only one step touches the
		/// shared list at a time; a selector that produces no query string or finds no devices is
		/// skipped, and the list is empty when nothing matches.
		/// </summary>
		public async Task<List<UsbPhoneInfo>> SearchPhonesAsync(IEnumerable<UsbPhoneHid> deviceSelectors)
		{
			var devices = new List<UsbPhoneInfo>();

			foreach(var deviceSelector in deviceSelectors)
			{
				var selector = HidDevice.GetDeviceSelector(deviceSelector.UsagePage, deviceSelector.UsageId);
				if(string.IsNullOrEmpty(selector))
					continue;

				var hidDevices = await DeviceInformation.FindAllAsync(selector, [ "System.Devices.HardwareIds" ]);
				if(hidDevices == null || hidDevices.Count <= 0)
					continue;

				foreach(var device in hidDevices)
					await ProcessDeviceAsync(devices, device).ConfigureAwait(false);
			}

			return devices;
		}

		private async Task ProcessDeviceAsync(List<UsbPhoneInfo> devices, DeviceInformation device)
		{
			if(device == null || !device.IsEnabled)
				return;

			try
			{
				// The using declaration disposes the opened handle when the method returns, since
				// only the values copied into hid are kept.
				using var hidDevice = await HidDevice.FromIdAsync(device.Id, FileAccessMode.ReadWrite);
				if(hidDevice == null)
					return;

				var hid = new UsbPhoneHid
				{
					Id = device.Id,
					VendorId = hidDevice.VendorId,
					ProductId = hidDevice.ProductId,
					UsagePage = hidDevice.UsagePage,
					UsageId = hidDevice.UsageId
				};

				// An interface on this page is dropped both when CreateOutputReport returns null
				// and when it throws a COMException.
				if(hidDevice.UsagePage == 0xFF99)
				{
					// Не все FF99 имеют OutputReport
					try
					{
						if(hidDevice.CreateOutputReport() == null)
							return;
					}
					catch(COMException)
					{
						return;
					}
				}

				var type = UsbHelper.GetPhoneType(hid);
				if(type == UsbPhoneType.None)
					return;

				// A device without a container id, or with one that does not parse as a Guid, is
				// opened and classified but then dropped.
				if(device.Properties.TryGetValue("System.Devices.ContainerId", out var containerIdObj))
				{
					string containerIdStr = containerIdObj?.ToString() ?? string.Empty;
					if(Guid.TryParse(containerIdStr, out var containerId))
					{
						// Example: a phone exposing a telephony-page interface and a vendor
						// interface under one container id gets a single entry, whose Type and
						// Name come from whichever interface was processed first.
						var info = devices.FirstOrDefault(p => p.ContainerId == containerId);
						if(info == null)
						{
							info = new UsbPhoneInfo
							{
								Type			= type,
								Name			= device.Name,
								ContainerId		= containerId
							};
							
							devices.Add(info);
						}
						
						// A later interface on the same kind of page overwrites the one stored
						// earlier.
						if(hid.UsagePage == /*0x000B*/(ushort)UsbHelper.HID_USAGE_PAGE.HID_USAGE_PAGE_TELEPHONY)
							info.TelephonyHid = hid;
						else
							info.VendorHid = hid;
						
						m_logger?.LogInformation($"Found HID-device for USB phone '{info.Name}' [{info.ContainerId}]: ID='{hid.Id}', UP={hid.UsagePage}, UI={hid.UsageId}");	
					}
				}
			}
			catch(Exception e)
			{
				m_logger?.LogError(e, "Failed to process USB device '" + device.Id + "'");
			}
		}
	}
}
