using System.Runtime.InteropServices;

namespace GalteVan.Communicator.Platforms.Windows.WinApi;

/// <summary>
/// The shcore.dll call that reads a monitor's DPI.
/// </summary>
public static class Shcore
{
	[DllImport("shcore.dll")]
	public static extern int GetDpiForMonitor(nint hmonitor, MonitorDpiType dpiType, out int dpiX, out int dpiY);
}
