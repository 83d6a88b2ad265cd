using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using GalteVan.Communicator.BusinessLogic.Extensions;
using GalteVan.Communicator.BusinessLogic.Models.Settings;
#if WINDOWS
using GalteVan.Communicator.Platforms.Windows;
using WinApi = GalteVan.Communicator.Platforms.Windows.WinApi;
#endif
using GalteVan.Communicator.VirtualWindows;
#if WINDOWS
using WinRT.Interop;
#endif

namespace GalteVan.Communicator.BusinessLogic.Helpers;

public static class PositionHelper
{
	private const Int32 TOP_WINDOW_OFFSET = 4;

	private const Int32 LEFT_WINDOW_MIN_HEIGHT = 200;

	private const Int32 LEFT_WINDOW_MIN_WIDTH = 200;

	private const Int32 ALLOWABLE_POSITION_OFFSET = 10;

	/// <summary>
	/// Returns the saved position when it lies within the combined screen bounds plus a 10-pixel
	/// margin; otherwise places the window above the main window, right-aligned to the main
	/// window's monitor with a gap of TOP_WINDOW_OFFSET.
	/// </summary>
	public static WindowPosition GetTopWindowPosition(WindowSize virtualSize, WindowPosition? newPosition)
	{
		Double? x = newPosition?.X;
		Double? y = newPosition?.Y;
		DisplayInfo info = DisplayHelper.GetInfo();
		if (x.HasValue && y.HasValue
			&& !(x.Value < info.TotalBound.Left - ALLOWABLE_POSITION_OFFSET)
			&& !(x.Value > info.TotalBound.Right + ALLOWABLE_POSITION_OFFSET)
			&& !(y.Value < info.TotalBound.Top - ALLOWABLE_POSITION_OFFSET)
			&& !(y.Value > info.TotalBound.Bottom + ALLOWABLE_POSITION_OFFSET))
		{
			return new WindowPosition(x.Value, y.Value);
		}
		MainWindow mainWindow = Application.Current.GetMainWindow();
		Single displayDensity = mainWindow.DisplayDensity;
		// Size and offset are scaled by density so the result is in pixels. Example: a right edge
		// of 1920, width 300, offset 4 and density 1.5 give x = 1920 - 304 * 1.5 = 1464.
		x = (Int32)info.GetMonitorInfo((Point)mainWindow.Position).Bounds.Right - (virtualSize.GetWidth(displayDensity) + TOP_WINDOW_OFFSET) * displayDensity;
		y = (Int32)mainWindow.Position.Y - (virtualSize.GetHeight(displayDensity) + TOP_WINDOW_OFFSET) * displayDensity;
		return new WindowPosition(x.Value, y.Value);
	}

	/// <summary>
	/// Keeps the saved size and position only when the whole window, not just its corner, fits
	/// inside the screens with a 10-pixel margin.
	/// </summary>
	public static (WindowSize, WindowPosition) GetLeftWindowPosition(Double defaultVirtualWidth, WindowSize? newSize, WindowPosition? newPosition)
	{
		DisplayInfo info = DisplayHelper.GetInfo();
		if (newSize.HasValue && newPosition.HasValue)
		{
			WindowPosition position = newPosition.Value;
			WindowSize size = newSize.Value;
			Rect totalBound = info.TotalBound;
			if (!(position.X < totalBound.Left - ALLOWABLE_POSITION_OFFSET)
				&& !(position.X + size.GetWidth(info.GetDensity(newPosition.Value)) > totalBound.Right + ALLOWABLE_POSITION_OFFSET)
				&& !(position.Y < totalBound.Top - ALLOWABLE_POSITION_OFFSET)
				&& !(position.Y + size.GetHeight(info.GetDensity(newPosition.Value)) > totalBound.Bottom + ALLOWABLE_POSITION_OFFSET))
			{
				return (newSize.Value, newPosition.Value);
			}
		}
		MainWindow mainWindow = Application.Current.GetMainWindow();
		Single displayDensity = mainWindow.DisplayDensity;
		// Converts the default width to pixels. Example: 320 at density 1.25 gives 400.
		Int32 intDefaultVirtualWidth = (Int32)Math.Round(defaultVirtualWidth * (Double)displayDensity);
		WindowSize leftWindowSize = new WindowSize(intDefaultVirtualWidth, mainWindow.Size.GetHeight(displayDensity), displayDensity, (Int32?)newPosition?.X ?? 0, (Int32?)newPosition?.Y ?? 0);
		WindowPosition leftWindowPosition = new WindowPosition(mainWindow.Position.X - (Double)intDefaultVirtualWidth, mainWindow.Position.Y);
		// The fallback placement is checked with no margin; if it leaves the screens, the window
		// goes to 0,0 with the same size.
		if (!(leftWindowPosition.X < info.TotalBound.Left) && !(leftWindowPosition.X + (Double)leftWindowSize.GetWidth(displayDensity) > info.TotalBound.Right) && !(leftWindowPosition.Y < info.TotalBound.Top) && !(leftWindowPosition.Y + (Double)leftWindowSize.GetHeight(displayDensity) > info.TotalBound.Bottom))
		{
			return (leftWindowSize, leftWindowPosition);
		}
		leftWindowPosition = new WindowPosition(0.0, 0.0);
		return (leftWindowSize, leftWindowPosition);
	}

	/// <summary>
	/// Adds up offsets and translations from the element through its parents, subtracting scroll
	/// offsets. On reaching a window, the total is scaled by that window's density and shifted to
	/// the screen origin of its client area plus the title bar height.
	/// </summary>
	public static Rect GetBounds(Element element)
	{
		Double x = 0.0;
		Double y = 0.0;
		Double width = 0.0;
		Double height = 0.0;
		if (element is VisualElement visualElement)
		{
			// Only the element's own width and height are kept; they stay unscaled, so callers
			// multiply by density themselves.
			x = visualElement.X + visualElement.TranslationX;
			y = visualElement.Y + visualElement.TranslationY;
			width = visualElement.Width;
			height = visualElement.Height;
		}
		for (Element parent = element.Parent; parent != null; parent = parent.Parent)
		{
			if (parent is VisualElement parentVisualElement)
			{
				x += parentVisualElement.X + parentVisualElement.TranslationX;
				y += parentVisualElement.Y + parentVisualElement.TranslationY;
			}
			if (parent is ScrollView scrollView)
			{
				x -= scrollView.ScrollX;
				y -= scrollView.ScrollY;
			}
#if WINDOWS
			if (!(parent is Window window) || !(window.Handler?.PlatformView is MauiWinUIWindow nativeWindow))
			{
				continue;
			}
			IntPtr windowHandle = WindowNative.GetWindowHandle(window.Handler.PlatformView);
			WinApi.User32.GetClientRect(windowHandle, out var lpClientRect);
			WinApi.POINT lpPoint = new WinApi.POINT
			{
				X = lpClientRect.Left,
				Y = lpClientRect.Top
			};
			WinApi.User32.ClientToScreen(windowHandle, ref lpPoint);
			Double density = DisplayHelper.GetInfo().GetDensity(new Point(lpPoint.X, lpPoint.Y));
			x *= density;
			y *= density;
			x += (Double)lpPoint.X;
			// When AppWindow is null, the nullable sum is null and GetValueOrDefault gives 0, so y
			// gains neither the client origin nor the title bar height.
			y += (lpPoint.Y + nativeWindow.AppWindow?.TitleBar.Height).GetValueOrDefault();
#endif
		}
		return new Rect(x, y, width, height);
	}

	/// <summary>
	/// Right and bottom edges are exclusive. Width and height are scaled by the density at the
	/// element's top-left, because GetBounds leaves them unscaled.
	/// </summary>
	public static Boolean IsMouseOverElement(Element element)
	{
#if WINDOWS
		Rect bounds = GetBounds(element);
		WinApi.User32.GetCursorPos(out var point);
		Double density = DisplayHelper.GetInfo().GetDensity(new Point(bounds.X, bounds.Y));
		if ((Double)point.X >= bounds.X && (Double)point.Y >= bounds.Y && (Double)point.X < bounds.X + bounds.Width * density)
		{
			return (Double)point.Y < bounds.Y + bounds.Height * density;
		}
		return false;
#else
		// Off Windows the pointer position is not tracked, so no element is under the mouse.
		return false;
#endif
	}
}
