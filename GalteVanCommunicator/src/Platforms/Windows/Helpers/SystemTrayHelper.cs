using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.Platforms.Windows.WinApi;

namespace GalteVan.Communicator.Platforms.Windows.Helpers;

/// <summary>
/// The main window's icon in the taskbar's notification area, known to the shell by its guid, and its menu. The
/// shell calls back with WM_APP (0x8000), the event in the low word of lParam (notify icon version 4:
/// WM_CONTEXTMENU, WM_LBUTTONUP), which WindowMessageReceiver handles.
/// </summary>
public static class SystemTrayHelper
{
	private const int MENU_RESTORE = 1;
	private const int MENU_QUIT = 2;

	private const uint WM_APP = 0x8000;
	private const uint WM_NULL = 0x0000;

	private const uint NIM_ADD = 0x0;
	private const uint NIM_MODIFY = 0x1;
	private const uint NIM_DELETE = 0x2;
	private const uint NIM_SETVERSION = 0x4;
	private const uint NIF_MESSAGE = 0x01;
	private const uint NIF_ICON = 0x02;
	private const uint NIF_TIP = 0x04;
	private const uint NIF_GUID = 0x20;
	private const uint NIF_SHOWTIP = 0x80;
	private const uint NOTIFYICON_VERSION_4 = 4;

	private const uint MF_STRING = 0x0;
	private const uint TPM_RIGHTBUTTON = 0x0002;
	private const uint TPM_NONOTIFY = 0x0080;
	private const uint TPM_RETURNCMD = 0x0100;

	private const uint IMAGE_ICON = 1;
	private const uint LR_SHARED = 0x8000;
	private const int SM_CXSMICON = 49;
	private const int SM_CYSMICON = 50;
	/// <summary>
	/// The resource id of the executable's own icon, and of the system's default application icon.
	/// </summary>
	private const nint IDI_APPLICATION = 32512;

	private const string TOOLTIP = "GalteVan";

	/// <summary>
	/// The icons added, by window: they are added again when the taskbar is created anew or the system resumes.
	/// </summary>
	private static readonly Dictionary<nint, Guid> m_icons = new();

	/// <summary>
	/// The message that the shell broadcasts when the taskbar is created (after Explorer restarts); the icons are
	/// gone then.
	/// </summary>
	public static uint TaskbarCreatedMessageId { get; } = User32.RegisterWindowMessage("TaskbarCreated");

	public static void AddToTray(nint windowHandle, Guid trayId, ILogger logger)
	{
		lock (m_icons)
		{
			m_icons[windowHandle] = trayId;
			if (!AddIcon(windowHandle, trayId))
				logger?.LogError($"Failed to add the tray icon {trayId}: error {Marshal.GetLastPInvokeError()}");
		}
	}

	public static void RemoveFromTray(nint windowHandle)
	{
		lock (m_icons)
		{
			if (!m_icons.Remove(windowHandle, out Guid trayId))
				return;

			NOTIFYICONDATA data = CreateData(windowHandle, trayId, NIF_GUID);
			Shell_NotifyIconW(NIM_DELETE, ref data);
		}
	}

	public static void OnTaskbarCreated(ILogger logger)
	{
		RestoreTrayIcons(logger, "taskbar created");
	}

	/// <summary>
	/// Shows each icon again: the shell keeps an icon that it still knows (modified), else it is added.
	/// </summary>
	public static void RestoreTrayIcons(ILogger logger, string reason)
	{
		lock (m_icons)
		{
			foreach (var (windowHandle, trayId) in m_icons)
			{
				NOTIFYICONDATA data = CreateData(windowHandle, trayId, NIF_GUID | NIF_MESSAGE | NIF_ICON | NIF_TIP | NIF_SHOWTIP);
				if (Shell_NotifyIconW(NIM_MODIFY, ref data) || AddIcon(windowHandle, trayId))
					logger?.LogInformation($"Tray icon {trayId} restored ({reason})");
				else
					logger?.LogError($"Failed to restore the tray icon {trayId} ({reason}): error {Marshal.GetLastPInvokeError()}");
			}
		}
	}

	/// <summary>
	/// Shows the icon's menu at the cursor and returns the chosen item: MENU_RESTORE, MENU_QUIT, or 0 when the menu
	/// was closed without a choice.
	/// </summary>
	public static int ShowContextMenu(nint windowHandle)
	{
		nint menu = CreatePopupMenu();
		try
		{
			AppendMenuW(menu, MF_STRING, MENU_RESTORE, "Open");
			AppendMenuW(menu, MF_STRING, MENU_QUIT, "Exit");
			GetCursorPos(out POINT point);
			// The menu closes on a click elsewhere only while its window is in the foreground; the message posted
			// after it lets the menu close at once when chosen again.
			User32.SetForegroundWindow(windowHandle);
			int id = TrackPopupMenuEx(menu, TPM_RETURNCMD | TPM_RIGHTBUTTON | TPM_NONOTIFY, point.X, point.Y, windowHandle, 0);
			User32.PostMessage(windowHandle, WM_NULL, 0, 0);
			return id;
		}
		finally
		{
			DestroyMenu(menu);
		}
	}

	private static bool AddIcon(nint windowHandle, Guid trayId)
	{
		NOTIFYICONDATA data = CreateData(windowHandle, trayId, NIF_GUID | NIF_MESSAGE | NIF_ICON | NIF_TIP | NIF_SHOWTIP);
		if (!Shell_NotifyIconW(NIM_ADD, ref data))
			return false;

		data.uVersion = NOTIFYICON_VERSION_4;
		return Shell_NotifyIconW(NIM_SETVERSION, ref data);
	}

	private static NOTIFYICONDATA CreateData(nint windowHandle, Guid trayId, uint flags)
	{
		return new NOTIFYICONDATA
		{
			cbSize = Marshal.SizeOf<NOTIFYICONDATA>(),
			hWnd = windowHandle,
			uFlags = flags,
			uCallbackMessage = WM_APP,
			hIcon = (flags & NIF_ICON) != 0 ? LoadSmallIcon() : 0,
			szTip = TOOLTIP,
			guidItem = trayId,
		};
	}

	/// <summary>
	/// The executable's icon in the small icon size, else the system's application icon; shared icons are not
	/// destroyed.
	/// </summary>
	private static nint LoadSmallIcon()
	{
		int width = GetSystemMetrics(SM_CXSMICON);
		int height = GetSystemMetrics(SM_CYSMICON);
		nint icon = LoadImageW(GetModuleHandleW(null), IDI_APPLICATION, IMAGE_ICON, width, height, LR_SHARED);
		return icon != 0 ? icon : LoadImageW(0, IDI_APPLICATION, IMAGE_ICON, width, height, LR_SHARED);
	}

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	private struct NOTIFYICONDATA
	{
		public int cbSize;
		public nint hWnd;
		public uint uID;
		public uint uFlags;
		public uint uCallbackMessage;
		public nint hIcon;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
		public string szTip;
		public uint dwState;
		public uint dwStateMask;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string szInfo;
		public uint uVersion;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
		public string szInfoTitle;
		public uint dwInfoFlags;
		public Guid guidItem;
		public nint hBalloonIcon;
	}

	[DllImport("shell32.dll", SetLastError = true)]
	private static extern bool Shell_NotifyIconW(uint dwMessage, ref NOTIFYICONDATA lpData);

	[DllImport("user32.dll")]
	private static extern nint CreatePopupMenu();

	[DllImport("user32.dll", CharSet = CharSet.Unicode)]
	private static extern bool AppendMenuW(nint hMenu, uint uFlags, nuint uIDNewItem, string lpNewItem);

	[DllImport("user32.dll")]
	private static extern int TrackPopupMenuEx(nint hMenu, uint uFlags, int x, int y, nint hwnd, nint lptpm);

	[DllImport("user32.dll")]
	private static extern bool DestroyMenu(nint hMenu);

	[DllImport("user32.dll")]
	private static extern bool GetCursorPos(out POINT lpPoint);

	[DllImport("user32.dll")]
	private static extern int GetSystemMetrics(int nIndex);

	[DllImport("user32.dll", SetLastError = true)]
	private static extern nint LoadImageW(nint hInst, nint name, uint type, int cx, int cy, uint fuLoad);

	[DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
	private static extern nint GetModuleHandleW(string? lpModuleName);
}
