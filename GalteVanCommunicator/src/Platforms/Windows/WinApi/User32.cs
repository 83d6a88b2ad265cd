using System.Runtime.InteropServices;
#if WINDOWS
using Windows.Graphics;
#endif

namespace GalteVan.Communicator.Platforms.Windows.WinApi;

/// <summary>
/// The user32.dll calls of the Windows host: window styles, owners and procedures, monitors, the cursor, taskbar
/// flashing, window enumeration and messages.
/// </summary>
public static unsafe class User32
{
	public const int GWL_HWNDPARENT = -8;
	public const int GWL_STYLE = -16;
	public const int GWL_EXSTYLE = -20;

	public const long WS_CAPTION = 0x00C00000;
	public const long WS_EX_NOACTIVATE = 0x08000000;

	public const int SW_NORMAL = 1;

#if WINDOWS
	/// <summary>
	/// The cursor's position in screen pixels; PointInt32 has the layout of the Win32 POINT.
	/// </summary>
	[DllImport("user32.dll", SetLastError = true)]
	public static extern bool GetCursorPos(out PointInt32 lpPoint);
#endif

	[DllImport("user32.dll", SetLastError = true)]
	public static extern bool GetClientRect(nint hWnd, out RECT lpRect);

	[DllImport("user32.dll")]
	public static extern bool ClientToScreen(nint hWnd, ref POINT lpPoint);

	[DllImport("user32.dll", EntryPoint = "GetMonitorInfoW")]
	public static extern bool GetMonitorInfo(nint hMonitor, ref MONITORINFO lpmi);

	[DllImport("user32.dll")]
	public static extern bool EnumDisplayMonitors(nint hdc, nint lprcClip, MonitorEnumProc lpfnEnum, nint dwData);

	[DllImport("user32.dll")]
	public static extern bool FlashWindowEx(ref FLASHWINFO pwfi);

	[DllImport("user32.dll", EntryPoint = "GetWindowLongW", SetLastError = true)]
	public static extern int GetWindowLong(nint hWnd, int nIndex);

	/// <summary>
	/// Sets a 32-bit window value (GWL_STYLE); the long that callers compute from GetWindowLong keeps its bits in
	/// the low half.
	/// </summary>
	public static int SetWindowLong(nint hWnd, int nIndex, long dwNewLong)
	{
		return SetWindowLongW(hWnd, nIndex, unchecked((int)dwNewLong));
	}

	[DllImport("user32.dll", SetLastError = true)]
	private static extern int SetWindowLongW(nint hWnd, int nIndex, int dwNewLong);

	[DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW", SetLastError = true)]
	public static extern nint GetWindowLongPtr(nint hWnd, int nIndex);

	[DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW", SetLastError = true)]
	public static extern nint SetWindowLongPtr(nint hWnd, int nIndex, nint dwNewLong);

	/// <summary>
	/// Replaces the window procedure and returns the previous one. The caller keeps the delegate reachable for as
	/// long as the window uses it.
	/// </summary>
	[DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW", SetLastError = true)]
	public static extern nint SetWindowLongPtrProc(nint hWnd, WindowLongPtrIndex nIndex, WindowProc dwNewLong);

	[DllImport("user32.dll", EntryPoint = "CallWindowProcW")]
	public static extern nint CallWindowProc(nint lpPrevWndFunc, nint hWnd, uint msg, nint wParam, nint lParam);

	[DllImport("user32.dll")]
	public static extern bool EnableWindow(nint hWnd, bool bEnable);

	[DllImport("user32.dll")]
	public static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, void* lParam);

	[DllImport("user32.dll")]
	public static extern uint GetWindowThreadProcessId(nint hWnd, ref int lpdwProcessId);

	[DllImport("user32.dll")]
	public static extern int GetWindowTextW(nint hWnd, char* lpString, int nMaxCount);

	[DllImport("user32.dll")]
	public static extern bool ShowWindow(nint hWnd, int nCmdShow);

	[DllImport("user32.dll")]
	public static extern bool SetForegroundWindow(nint hWnd);

	[DllImport("user32.dll", EntryPoint = "SendMessageW")]
	public static extern nint SendMessage(nint hWnd, uint msg, nint wParam, ref COPYDATASTRUCT lParam);

	[DllImport("user32.dll", EntryPoint = "PostMessageW")]
	public static extern bool PostMessage(nint hWnd, uint msg, nint wParam, nint lParam);

	/// <summary>
	/// The id of a message that the shell broadcasts by name ("TaskbarCreated", "TaskbarButtonCreated").
	/// </summary>
	[DllImport("user32.dll", EntryPoint = "RegisterWindowMessageW", CharSet = CharSet.Unicode)]
	public static extern uint RegisterWindowMessage(string lpString);
}
