using System.Runtime.InteropServices;

namespace GalteVan.Communicator.Platforms.Windows.WinApi;

/// <summary>
/// The dxva2.dll calls that reach a monitor through DDC/CI (its power mode).
/// </summary>
public static class Dxva2
{
	[DllImport("dxva2.dll", SetLastError = true)]
	public static extern bool GetNumberOfPhysicalMonitorsFromHMONITOR(nint hMonitor, out uint pdwNumberOfPhysicalMonitors);

	[DllImport("dxva2.dll", SetLastError = true)]
	public static extern bool GetPhysicalMonitorsFromHMONITOR(nint hMonitor, uint dwPhysicalMonitorArraySize, [Out] PHYSICAL_MONITOR[] pPhysicalMonitorArray);

	/// <summary>
	/// Reads a VCP feature: its code type, current and maximum values.
	/// </summary>
	[DllImport("dxva2.dll", SetLastError = true)]
	public static extern bool GetVCPFeatureAndVCPFeatureReply(nint hMonitor, byte bVCPCode, out uint pvct, out uint pdwCurrentValue, out uint pdwMaximumValue);

	[DllImport("dxva2.dll", SetLastError = true)]
	public static extern bool DestroyPhysicalMonitors(uint dwPhysicalMonitorArraySize, PHYSICAL_MONITOR[] pPhysicalMonitorArray);
}
