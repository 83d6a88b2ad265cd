using System.Runtime.InteropServices;

namespace GalteVan.Communicator.Platforms.Windows.WinApi;

[StructLayout(LayoutKind.Sequential)]
public struct RECT
{
	public int Left;
	public int Top;
	public int Right;
	public int Bottom;
}

[StructLayout(LayoutKind.Sequential)]
public struct POINT
{
	public int X;
	public int Y;
}

/// <summary>
/// cbSize is set to the struct's size before GetMonitorInfo.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct MONITORINFO
{
	public int cbSize;
	public RECT rcMonitor;
	public RECT rcWork;
	public MonitorFlag dwFlags;
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
public struct PHYSICAL_MONITOR
{
	public nint hPhysicalMonitor;
	[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
	public string szPhysicalMonitorDescription;
}

[StructLayout(LayoutKind.Sequential)]
public struct FLASHWINFO
{
	public uint cbSize;
	public nint hwnd;
	public FlashwFlags dwFlags;
	public uint uCount;
	public uint dwTimeout;
}

[StructLayout(LayoutKind.Sequential)]
public struct COPYDATASTRUCT
{
	public nint dwData;
	public int cbData;
	public nint lpData;
}

[StructLayout(LayoutKind.Sequential)]
public struct MINMAXINFO
{
	public POINT ptReserved;
	public POINT ptMaxSize;
	public POINT ptMaxPosition;
	public POINT ptMinTrackSize;
	public POINT ptMaxTrackSize;
}

[Flags]
public enum MonitorFlag : uint
{
	MONITORINFOF_PRIMARY = 1
}

public enum MonitorDpiType
{
	MDT_EFFECTIVE_DPI = 0
}

[Flags]
public enum FlashwFlags : uint
{
	FLASHW_TRAY = 0x2,
	FLASHW_TIMERNOFG = 0xC
}

public enum WindowMessage : uint
{
	WM_MOVE = 0x0003,
	WM_COPYDATA = 0x004A,
	WM_DISPLAYCHANGE = 0x007E,
	WM_DPICHANGED = 0x02E0
}

public enum WindowLongPtrIndex
{
	GWL_WNDPROC = -4
}

public delegate bool MonitorEnumProc(nint hMonitor, nint hdcMonitor, ref RECT lprcMonitor, nint dwData);

public delegate nint WindowProc(nint hWnd, uint msg, nint wParam, nint lParam);

public unsafe delegate bool EnumWindowsProc(nint hWnd, void* lParam);
