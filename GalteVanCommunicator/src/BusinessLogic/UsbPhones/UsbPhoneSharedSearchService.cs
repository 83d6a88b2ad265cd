using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.BusinessLogic.UsbPhones;
using Windows.Devices.Enumeration;
using Windows.Devices.HumanInterfaceDevice;
using Windows.Storage;

namespace GalteVan.Communicator.Platforms.Windows.UsbPhones;

/// <summary>
/// Finds USB phone HID interfaces for shared mode and groups them by physical device through their container id.
/// Unlike UsbPhoneExclusiveSearchService it opens each interface for reading only, so a phone that another
/// program holds is still found; its commands then go through HidHandleCommandService.
/// </summary>
public class UsbPhoneSharedSearchService
{
	private readonly ILogger<UsbPhoneSharedSearchService> m_logger;

	public UsbPhoneSharedSearchService(ILogger<UsbPhoneSharedSearchService> logger)
	{
		m_logger = logger;
	}

	public async Task<List<UsbPhoneInfo>> SearchPhonesAsync(IEnumerable<UsbPhoneHid> deviceSelectors)
	{
		var devices = new List<UsbPhoneInfo>();
		foreach (var deviceSelector in deviceSelectors)
		{
			var selector = HidDevice.GetDeviceSelector(deviceSelector.UsagePage, deviceSelector.UsageId);
			if (string.IsNullOrEmpty(selector))
				continue;

			var hidDevices = await DeviceInformation.FindAllAsync(selector, [ "System.Devices.HardwareIds" ]);
			if (hidDevices == null || hidDevices.Count <= 0)
				continue;

			foreach (var device in hidDevices)
				await ProcessDeviceAsync(devices, device).ConfigureAwait(false);
		}
		return devices;
	}

	private async Task ProcessDeviceAsync(List<UsbPhoneInfo> devices, DeviceInformation device)
	{
		if (device == null || !device.IsEnabled)
			return;

		try
		{
			using var hidDevice = await HidDevice.FromIdAsync(device.Id, FileAccessMode.Read);
			if (hidDevice == null)
				return;

			var hid = new UsbPhoneHid
			{
				Id = device.Id,
				VendorId = hidDevice.VendorId,
				ProductId = hidDevice.ProductId,
				UsagePage = hidDevice.UsagePage,
				UsageId = hidDevice.UsageId
			};

			// Not every vendor interface takes output reports, and the phone's commands need them.
			if (hidDevice.UsagePage == 0xFF99)
			{
				try
				{
					if (hidDevice.CreateOutputReport() == null)
						return;
				}
				catch (COMException)
				{
					return;
				}
			}

			var type = UsbHelper.GetPhoneType(hid);
			if (type is UsbPhoneType.None or UsbPhoneType.Unknown)
				return;

			if (!device.Properties.TryGetValue("System.Devices.ContainerId", out var containerIdObj)
				|| !Guid.TryParse(containerIdObj?.ToString(), out var containerId))
				return;

			var info = devices.FirstOrDefault(p => p.ContainerId == containerId);
			if (info == null)
			{
				info = new UsbPhoneInfo
				{
					Type = type,
					Name = device.Name,
					ContainerId = containerId
				};
				devices.Add(info);
			}

			if (hid.UsagePage == (ushort)UsbHelper.HID_USAGE_PAGE.HID_USAGE_PAGE_TELEPHONY)
				info.TelephonyHid = hid;
			else
				info.VendorHid = hid;

			m_logger?.LogInformation($"Found shared HID-device for USB phone '{info.Name}' [{info.ContainerId}]: ID='{hid.Id}', UP={hid.UsagePage}, UI={hid.UsageId}");
		}
		catch (Exception e)
		{
			m_logger?.LogError(e, "Failed to process USB device '" + device.Id + "'");
		}
	}
}
