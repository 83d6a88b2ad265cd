using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.BusinessLogic.UsbPhones;

namespace GalteVan.Communicator.Platforms.Windows.UsbPhones.Devices;

/// <summary>
/// Sends the feature and output reports of a USB phone in shared mode: the phone's HID interface is opened as a
/// handle that shares reading and writing with other programs, while the phone reads its input reports through a
/// HidDevice opened for reading only.
/// </summary>
public class HidHandleCommandService : IDisposable
{
	private const uint GENERIC_READ = 0x80000000;
	private const uint GENERIC_WRITE = 0x40000000;
	private const uint FILE_SHARE_READ = 0x00000001;
	private const uint FILE_SHARE_WRITE = 0x00000002;
	private const uint OPEN_EXISTING = 3;
	private const nint INVALID_HANDLE_VALUE = -1;

	private readonly ILogger<HidHandleCommandService> m_logger;
	private readonly object m_sync = new();
	private nint m_handle = INVALID_HANDLE_VALUE;
	private string? m_deviceId;

	public HidHandleCommandService(ILogger<HidHandleCommandService> logger)
	{
		m_logger = logger;
	}

	/// <summary>
	/// Opens the interface that takes the phone's commands: the vendor one when the phone has it, else the
	/// telephony one (as the phone reads its feature reports). A handle still open is closed first.
	/// </summary>
	public bool OpenHidHandle(UsbPhoneInfo info)
	{
		var hid = info?.VendorHid ?? info?.TelephonyHid;
		lock (m_sync)
		{
			CloseHandle();
			if (hid == null)
			{
				m_logger?.LogError($"No HID-device to open for USB phone '{info?.Name}'");
				return false;
			}
			var handle = HidNativeMethods.CreateFile(hid.Id, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, 0, OPEN_EXISTING, 0, 0);
			if (handle == INVALID_HANDLE_VALUE)
			{
				m_logger?.LogError($"Failed to open HID handle '{hid.Id}': error {Marshal.GetLastPInvokeError()}");
				return false;
			}
			m_handle = handle;
			m_deviceId = hid.Id;
		}
		m_logger?.LogInformation($"Opened HID handle '{hid.Id}'");
		return true;
	}

	public void HidClose()
	{
		lock (m_sync)
		{
			CloseHandle();
		}
	}

	/// <summary>
	/// Throws when no handle is open or the device refuses the report, so that the phone reconnects.
	/// </summary>
	public void SendCommand(HidCommand command)
	{
		lock (m_sync)
		{
			if (m_handle == INVALID_HANDLE_VALUE)
				throw new InvalidOperationException("HID handle is not open");
			var sent = command.CommandType == HidCommandType.Feature
				? HidNativeMethods.HidD_SetFeature(m_handle, command.Data, command.Data.Length)
				: HidNativeMethods.HidD_SetOutputReport(m_handle, command.Data, command.Data.Length);
			if (!sent)
				throw new Win32Exception(Marshal.GetLastPInvokeError(), $"Failed to send HID {command.CommandType} report to '{m_deviceId}'");
		}
	}

	public void Dispose()
	{
		HidClose();
	}

	private void CloseHandle()
	{
		if (m_handle == INVALID_HANDLE_VALUE)
			return;
		HidNativeMethods.CloseHandle(m_handle);
		m_handle = INVALID_HANDLE_VALUE;
		m_logger?.LogInformation($"Closed HID handle '{m_deviceId}'");
	}
}

#if WINDOWS
/// <summary>
/// The Win32 calls of HidHandleCommandService.
/// </summary>
internal static class HidNativeMethods
{
	[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
	public static extern nint CreateFile(string fileName, uint desiredAccess, uint shareMode, nint securityAttributes,
		uint creationDisposition, uint flagsAndAttributes, nint templateFile);

	[DllImport("kernel32.dll", SetLastError = true)]
	[return: MarshalAs(UnmanagedType.Bool)]
	public static extern bool CloseHandle(nint handle);

	[DllImport("hid.dll", SetLastError = true)]
	[return: MarshalAs(UnmanagedType.U1)]
	public static extern bool HidD_SetFeature(nint hidDeviceObject, byte[] reportBuffer, int reportBufferLength);

	[DllImport("hid.dll", SetLastError = true)]
	[return: MarshalAs(UnmanagedType.U1)]
	public static extern bool HidD_SetOutputReport(nint hidDeviceObject, byte[] reportBuffer, int reportBufferLength);
}
#endif
