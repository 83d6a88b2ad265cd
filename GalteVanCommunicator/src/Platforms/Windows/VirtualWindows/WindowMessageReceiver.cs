/*
 * Subclasses application windows and reacts to Win32 messages that MAUI does not surface as
 * events. SetWindowProc swaps in a static window procedure and records the window's previous
 * procedure in a static map keyed by handle. On power-broadcast messages that procedure restarts
 * or stops the USB phone, resets the history connection, informs the update monitor and restores
 * tray icons, then chains to the previous procedure. OnMessage handles platform message events
 * instead: tray icon clicks, taskbar recreation, size limits, DPI and display changes, and start
 * links sent through WM_COPYDATA. Services live in static fields set by the constructor, because
 * the static procedure has no instance to reach.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Platform;
using Microsoft.UI.Xaml;
using Window = Microsoft.UI.Xaml.Window;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Helpers;
using GalteVan.Communicator.BusinessLogic.Logging;
using GalteVan.Communicator.BusinessLogic.Services;
using GalteVan.Communicator.Platforms.Windows.Helpers;
using GalteVan.Communicator.Platforms.Windows.Services;
using GalteVan.Communicator.Platforms.Windows.WinApi;
using GalteVan.Communicator.VirtualWindows;

namespace GalteVan.Communicator.Platforms.Windows.VirtualWindows
{
	public class WindowMessageReceiver
	{
		public const int WM_USER_LINK = 1280;
		
		/// <summary>
		/// Written by SetWindowProc and read by WindowProc with no locking; an entry is replaced
		/// when the same handle is registered again.
		/// </summary>
		private static readonly Dictionary<nint, WindowInfo> m_windows = new(5);
		/// <summary>
		/// Keeping the delegate in a static field stops the garbage collector from freeing it while
		/// native code still calls through the pointer handed to SetWindowLongPtr.
		/// </summary>
		private static readonly WindowProc m_newWndProc = WindowProc;
		
		private readonly CallsService m_callsService;
		private readonly IApplicationBadgeService m_applicationBadgeService;
		
		private static Jobs m_jobs;
		private static DeviceService m_deviceService;
		private static HistoryService m_historyService;
		private static UpdateMonitorService m_updateMonitor;
		private static ILogger<WindowMessageReceiver> m_logger;
		/// <summary>
		/// Holds 0 or 1 and is switched with Interlocked.Exchange, so only one tray-icon restore
		/// runs at a time.
		/// </summary>
		private static int m_isRestoringTrayIcons;

		public WindowMessageReceiver(
			Jobs jobs,
			CallsService callsService,
			IApplicationBadgeService applicationBadgeService,
			DeviceService deviceService,
			HistoryService historyService,
			UpdateMonitorService updateMonitor,
			SystemNotificationService systemNotificationService,
			ILogger<WindowMessageReceiver> logger
		) {
			m_jobs = jobs;
			m_callsService = callsService;
			m_applicationBadgeService = applicationBadgeService;
			m_deviceService = deviceService;
			m_historyService = historyService;
			m_updateMonitor = updateMonitor;
			m_logger = logger;

			systemNotificationService.Initialize();
		}

		public void SetWindowProc(Window window)
		{
			var windowHandle = window.GetWindowHandle();
			
			// The returned pointer is the procedure WindowProc must forward messages to; without
			// it messages for this window would stop at the new procedure.
			var prevWinProc = User32.SetWindowLongPtrProc(windowHandle, WindowLongPtrIndex.GWL_WNDPROC, m_newWndProc);
			m_windows[windowHandle] = new WindowInfo(window, prevWinProc);
		}
		
		public void OnMessage(Window window, WindowsPlatformMessageEventArgs args)
		{
			try
			{
				// These two checks are separate ifs, so a taskbar message still falls through the
				// chain below without matching it.
				if(args.MessageId == SystemTrayHelper.TaskbarCreatedMessageId)
				{
					SystemTrayHelper.OnTaskbarCreated(m_logger);
					m_applicationBadgeService.Refresh();
				}
					
				if(args.MessageId == ApplicationBadgeService.TaskbarButtonCreatedMessageId)
					m_applicationBadgeService.Refresh();
				
				if(args.MessageId == /*WM_APP*/0x8000)
				{
					// The low word of lParam carries the tray mouse event, e.g. lParam 0x0202
					// shows the window and 0x7B opens the tray menu.
					var trayEvent = args.LParam & 0xffff;
					if(trayEvent == /*WM_CONTEXTMENU*/0x7B)
						ShowContextMenu(window);
					else if(trayEvent == /*WM_LBUTTONUP*/0x0202)
						ShowWindow(window);
				}
				else if(args.MessageId is 0x24/*36*/)	// WM_GETMINMAXINFO
				{
					var baseWindow = window?.GetWindow() as BaseWindow;
					if(baseWindow != null) {
						// lParam points to a MINMAXINFO owned by the system; the values are read,
						// tightened and written back in place.
						var info = Marshal.PtrToStructure<MINMAXINFO>(args.LParam);

						var dpi = baseWindow.DisplayDensity;
						
						// Example: if the window minimum comes to 600 px and the system minimum is
						// 136, 600 wins; a maximum of 5000 against a system maximum of 3840 is
						// clamped to 3840.
						var minX = Math.Max(baseWindow.MinimumSize.GetWidth(dpi), info.ptMinTrackSize.X);
						var minY = Math.Max(baseWindow.MinimumSize.GetHeight(dpi), info.ptMinTrackSize.Y);
						var maxX = Math.Clamp(baseWindow.MaximumSize.GetWidth(dpi), 0, info.ptMaxTrackSize.X);
						var maxY = Math.Clamp(baseWindow.MaximumSize.GetHeight(dpi), 0, info.ptMaxTrackSize.Y);
						
						info.ptMinTrackSize.X = minX;
						info.ptMinTrackSize.Y = minY;
						info.ptMaxTrackSize.X = maxX;
						info.ptMaxTrackSize.Y = maxY;
	
						Marshal.StructureToPtr(info, args.LParam, true);
					}
				}
				else if(args.MessageId == (uint)WindowMessage.WM_DISPLAYCHANGE)		// 0x7E
				{
					UILogger.LogInformation("Display change");
					// Clearing the cached display info makes it be rebuilt for the new display
					// layout.
					DisplayHelper.Info = null;
				}
				else if(args.MessageId == 0xC1E7)
				{
					UILogger.LogInformation("Message 0xC1E7 received");
				}
				else if(args.MessageId == /*0x2E0*/(uint)WindowMessage.WM_DPICHANGED)
				{
					UILogger.LogInformation("Dpi changed");
					DisplayHelper.Info = null;
					
					if(window?.GetWindow() is MainWindow mainWindow)
					{
						UILogger.LogInformation("Dpi changed for main window");
						mainWindow.IsDpiChanged = true;
					}
				}
				else if(args.MessageId == /*0x0003*/(uint)WindowMessage.WM_MOVE)
				{
					UILogger.LogInformation("Main window moved");
				}
				else if(args.MessageId == /*0x004A */(uint)WindowMessage.WM_COPYDATA)
				{
					var copyData = Marshal.PtrToStructure<COPYDATASTRUCT>(args.LParam); 
					// Only copy data tagged DATA_ARGUMENT is read as an ANSI start link; a
					// GalteVan link needs a positive user id, and the call is queued in m_jobs
					// rather than awaited.
					if(copyData.dwData == WindowMessageHelper.DATA_ARGUMENT)
					{
						var startLink = Marshal.PtrToStringAnsi(copyData.lpData);
						if(!string.IsNullOrEmpty(startLink))
						{
							var (type, userId, phone) = ApplicationStartParameters.Parse(startLink);
							if(type == ApplicationOpenLinkSchema.GalteVan)
							{
								if(userId > 0)
									m_jobs.Add("Call by link", m_callsService.StartCallAsync([userId]));
							}
							else if(type == ApplicationOpenLinkSchema.Telephone)
							{
								m_jobs.Add("Phone by link", m_callsService.StartCallAsync(phone));
							}
						}
					}
				}
			}
			catch(Exception e)
			{
				m_logger?.LogError(e, $"Failed to process message #{args.MessageId} ({args.LParam}, {args.WParam})");
			}
		}
		
		#region Поддержка хост-объекта Tray
		private readonly struct WindowInfo
		{
			public readonly Window Window;
			public readonly nint PrevWinProc;

			public WindowInfo(Window window, nint prevWinProc)
			{
				Window = window;
				PrevWinProc = prevWinProc;
			}
		}

		/// <summary>
		/// Menu item 1 restores the window, 2 quits the application, and any other result does
		/// nothing.
		/// </summary>
		private void ShowContextMenu(Window window)
		{
			var id = SystemTrayHelper.ShowContextMenu(window.GetWindowHandle());
			if(id == 1)
				ShowWindow(window);
			else if(id == 2)
				Microsoft.Maui.Controls.Application.Current.Quit();
		}

		/// <summary>
		/// IsRestoring stays set while the window is shown and RestoreFromSettings runs; a
		/// minimized window needs AppWindow.Show and Activate, while any other state is only
		/// brought to the foreground.
		/// </summary>
		internal static void ShowWindow(Window window)
		{
			DisplayHelper.Info = null;
			var mainWindow = window.GetWindow() as MainWindow;
			if(mainWindow != null)
			{
				UILogger.LogInformation("Restoring main window");
				mainWindow.IsRestoring = true;
			}
			
			if(window.AppWindow?.Presenter is Microsoft.UI.Windowing.OverlappedPresenter presenter && presenter.State == Microsoft.UI.Windowing.OverlappedPresenterState.Minimized)
			{
				window.AppWindow.Show();	// Решение нетривиальное.
				window.Activate();
			}
			else
			{
				User32.SetForegroundWindow(window.GetWindowHandle());
			}
			
			if(mainWindow != null)
			{
				mainWindow.RestoreFromSettings();
				mainWindow.IsRestoring = false;
				UILogger.LogInformation("Restored main window");
			}
		}
		
		/// <summary>
		/// Windows not found in the map fall back to DefSubclassProc. WM_ENABLE for the main window
		/// also goes to DefSubclassProc and never reaches the previous procedure. Every other
		/// message reaches the previous procedure, even when handling it throws.
		/// </summary>
		private static nint WindowProc(nint hWnd, uint messageId, nint wParam, nint lParam)
		{
			if(!m_windows.TryGetValue(hWnd, out var info))
			{
				m_logger?.LogError("Failed to receive previous window procedure");
				return Comctl32.DefSubclassProc(hWnd, messageId, wParam, lParam);
			}

			try
			{
				if(messageId == /*WM_ENABLE*/0x000A && info.Window.GetWindow() is MainWindow)
					return Comctl32.DefSubclassProc(hWnd, messageId, wParam, lParam);
					
				if(messageId == /*WM_POWERBROADCAST*/0x0218 && wParam == /*PBT_APMRESUMEAUTOMATIC*/18)
				{
					m_logger?.LogDebug("System wakes up: {}", lParam);
					
					// After an automatic resume the phone restart is queued as a job and tray
					// restoration runs on the thread pool, so the window procedure returns without
					// waiting.
					m_jobs?.Add("WindowMessageReceiver.TryStartUsbPhoneAsync", m_deviceService?.TryStartUsbPhoneAsync()); 
					m_historyService?.ResetConnection();

					m_jobs?.Add("WindowMessageReceiver.RestoreTrayIconsAfterResumeAsync", Task.Run(RestoreTrayIconsAfterResumeAsync)); 
				}
				if(messageId == /*WM_POWERBROADCAST*/0x0218 && wParam == /*PBT_APMRESUMESUSPEND*/7)
				{
					m_updateMonitor?.OnSystemPowerStateChanged(false);

				}
				if(messageId == /*WM_POWERBROADCAST*/0x0218 && wParam == /*PBT_APMSUSPEND*/4)
				{
					m_logger?.LogDebug("System is suspending: {}", lParam);

					m_updateMonitor?.OnSystemPowerStateChanged(true);

					if(m_deviceService != null)
						m_jobs.Add("WindowMessageReceiver.TryStopUsbPhone", Task.Run(m_deviceService.TryStopUsbPhone)); 
				}
			}
			catch(Exception e)
			{
				m_logger?.LogError(e, "Failed to process window message {MessageId} for window {WindowHandle}", messageId, hWnd);
			}
			
			return User32.CallWindowProc(info.PrevWinProc, hWnd, messageId, wParam, lParam);
		}

		private static async Task RestoreTrayIconsAfterResumeAsync()
		{
			// Exchange returns the old value, so a 1 means another restore is already running and
			// this call exits; the finally block clears the flag even after a failure.
			if(Interlocked.Exchange(ref m_isRestoringTrayIcons, 1) != 0)
				return;

			try
			{
				// Icons are restored twice, five seconds apart, in case the first attempt comes
				// before the shell is ready.
				SystemTrayHelper.RestoreTrayIcons(m_logger, "resume");
				await Task.Delay(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
				SystemTrayHelper.RestoreTrayIcons(m_logger, "resume retry");
			}
			catch(Exception ex)
			{
				m_logger?.LogError(ex, "Failed to restore system tray icons after resume");
			}
			finally
			{
				Interlocked.Exchange(ref m_isRestoringTrayIcons, 0);
			}
		}
		#endregion
	}
}
