using System.ComponentModel;
using System.Runtime.InteropServices;
using GalteVan.Communicator.Behaviors;
using GalteVan.Communicator.BusinessLogic.Extensions;
using GalteVan.Communicator.BusinessLogic.Helpers;
using GalteVan.Communicator.BusinessLogic.Logging;
using GalteVan.Communicator.BusinessLogic.Models.Settings;
#if WINDOWS
using GalteVan.Communicator.Platforms.Windows;
using WinApi = GalteVan.Communicator.Platforms.Windows.WinApi;
#endif
using GalteVan.Communicator.VirtualWindows;
#if WINDOWS
using WinRT.Interop;
#endif

namespace GalteVan.Communicator.Pages;

/// <summary>
/// Defines properties of a window page.
/// </summary>
public class WindowPage : ContentPage
{
	private ModalWindow? m_window;
	private DraggableWindowBehavior? m_draggableWindowBehavior;
	private AdjustWindowToContentBehavior? m_adjustWindowToContentBehavior;
	private bool m_isOpeningWindow;
	private const int DEFAULT_OFFSET_FOR_MINIMIZED_WINDOW = -32000;
	private WindowActivationGuard? m_activationGuard;

	/// <summary>
	/// Initializes a new instance of the <see cref="WindowPage"/> class.
	/// </summary>
	public WindowPage()
	{
		IsTitleBarIconVisible = true;
		InitChild(this);
	}

	/// <summary>
	/// A MAUI event raised when the page moved.
	/// </summary>
	public event EventHandler? Moved;

	/// <summary>
	/// A MAUI event raised when the window size is changed.
	/// </summary>
	public event EventHandler? SizeMeasurement;

	/// <summary>
	/// Raised when the window activation state is changed.
	/// </summary>
	protected event Action<bool>? WindowActivationChanged;

	/// <inheritdoc cref="Window.IsOpened"/>
	public bool IsOpened
	{
		get => (bool)GetValue(IsOpenedProperty);
		set => SetValue(IsOpenedProperty, value);
	}

	/// <summary>
	/// Gets or sets a value indicating that a window should be opened in the center of the current window.
	/// </summary>
	public bool OpenInCenterOfCurrentWindow
	{
		get => (bool)GetValue(OpenInCenterOfCurrentWindowProperty);
		set => SetValue(OpenInCenterOfCurrentWindowProperty, value);
	}

	/// <inheritdoc cref="ModalWindow.IsTitleBarVisible"/>
	public bool IsTitleBarVisible
	{
		get => (bool)GetValue(IsTitleBarVisibleProperty);
		set
		{
			SetValue(IsTitleBarVisibleProperty, value);
			if (IsOpened && m_window != null)
			{
				m_window.IsTitleBarVisible = value;
			}
		}
	}

	/// <summary>
	/// Gets or sets a value indicating whether to show a window icon on the title bar.
	/// </summary>
	public bool IsTitleBarIconVisible
	{
		get => (bool)GetValue(IsTitleBarIconVisibleProperty);
		set => SetValue(IsTitleBarIconVisibleProperty, value);
	}

	/// <summary>
	/// Gets or sets a value indicating whether to make the title text bold.
	/// </summary>
	public bool IsTitleBarBold
	{
		get => (bool)GetValue(IsTitleBarBoldProperty);
		set => SetValue(IsTitleBarBoldProperty, value);
	}

	/// <inheritdoc cref="ModalWindow.IsResizable"/>
	public bool IsResizable
	{
		get => (bool)GetValue(IsResizableProperty);
		set
		{
			SetValue(IsResizableProperty, value);
			if (IsOpened && m_window != null)
			{
				m_window.IsResizable = value;
			}
		}
	}

	/// <inheritdoc cref="ModalWindow.IsMaximizable"/>
	public bool IsMaximizable
	{
		get => (bool)GetValue(IsMaximizableProperty);
		set
		{
			SetValue(IsMaximizableProperty, value);
			if (IsOpened && m_window != null)
			{
				m_window.IsMaximizable = value;
			}
		}
	}

	/// <inheritdoc cref="ModalWindow.IsMinimizable"/>
	public bool IsMinimizable
	{
		get => (bool)GetValue(IsMinimizableProperty);
		set
		{
			SetValue(IsMinimizableProperty, value);
			if (IsOpened && m_window != null)
			{
				m_window.IsMinimizable = value;
			}
		}
	}

	/// <inheritdoc cref="ModalWindow.IsShownInSwitchers"/>
	public bool IsShownInSwitchers
	{
		get => (bool)GetValue(IsShownInSwitchersProperty);
		set
		{
			SetValue(IsShownInSwitchersProperty, value);
			if (IsOpened && m_window != null)
			{
				m_window.IsShownInSwitchers = value;
			}
		}
	}

	/// <inheritdoc cref="ModalWindow.IsAlwaysOnTop"/>
	public bool IsAlwaysOnTop
	{
		get => (bool)GetValue(IsAlwaysOnTopProperty);
		set
		{
			SetValue(IsAlwaysOnTopProperty, value);
			if (IsOpened && m_window != null)
			{
				m_window.IsAlwaysOnTop = value;
			}
		}
	}

	/// <inheritdoc cref="ModalWindow.Size"/>
	public WindowSize WindowSize
	{
		get => (WindowSize)GetValue(WindowSizeProperty);
		set
		{
			SetValue(WindowSizeProperty, value);
			if (IsOpened && m_window != null)
			{
				m_window.Size = value;
			}
		}
	}

	/// <summary>
	/// Gets or sets the window position.
	/// </summary>
	public WindowPosition WindowPosition
	{
		get => (WindowPosition)GetValue(WindowPositionProperty);
		set
		{
			SetValue(WindowPositionProperty, value);
			if (IsOpened && m_window != null)
			{
				m_window.Position = value;
			}
		}
	}

	/// <inheritdoc cref="ModalWindow.MaximumSize"/>
	public WindowSize WindowMaximumSize
	{
		get => (WindowSize)GetValue(WindowMaximumSizeProperty);
		set
		{
			SetValue(WindowMaximumSizeProperty, value);
			if (IsOpened && m_window != null)
			{
				m_window.MaximumSize = value;
			}
		}
	}

	/// <inheritdoc cref="ModalWindow.MinimumSize"/>
	public WindowSize WindowMinimumSize
	{
		get => (WindowSize)GetValue(WindowMinimumSizeProperty);
		set
		{
			SetValue(WindowMinimumSizeProperty, value);
			if (IsOpened && m_window != null)
			{
				m_window.MinimumSize = value;
			}
		}
	}

	/// <summary>
	/// Gets or sets a value indicating whether to allow the window to be draggable.
	///	When <c>true</c>, the user can move the window with a mouse;
	///	when <c>false</c>, the window is movable by dragging the title bar only.
	/// </summary>
	public bool IsDraggable
	{
		get => (bool)GetValue(IsDraggableProperty);
		set => SetValue(IsDraggableProperty, value);
	}

	/// <summary>
	/// Gets or sets a value indicating whether to adjust the window size to the content size.
	/// </summary>
	public bool AdjustWindowToContent
	{
		get => (bool)GetValue(AdjustWindowToContentProperty);
		set => SetValue(AdjustWindowToContentProperty, value);
	}

	/// <summary>
	/// Gets or sets a value that indicates whether new window appears in front of all other windows on the user's desktop when the app is not in the foreground.
	/// </summary>
	public bool FocusOnOpen
	{
		get => (bool)GetValue(FocusOnOpenProperty);
		set
		{
			SetValue(FocusOnOpenProperty, value);
			// Unlike most settings, this one is sent to any existing window even when it is
			// closed.
			if (m_window is not null)
			{
				m_window.FocusOnOpen = value;
			}
		}
	}

	/// <summary>
	/// Gets or sets a value that indicates whether new window is minimized on the opening.
	/// </summary>
	public bool MinimizeOnOpen
	{
		get => (bool)GetValue(MinimizeOnOpenProperty);
		set => SetValue(MinimizeOnOpenProperty, value);
	}

	/// <summary>
	/// Gets or sets a value indicating whether the window is modal.
	/// A modal window disables all interactions with its parent window until it is closed.
	/// </summary>
	public bool IsModal
	{
		get => (bool)GetValue(IsModalProperty);
		set
		{
			SetValue(IsModalProperty, value);
			if (m_window is not null)
			{
				m_window.IsModal = value;
			}
		}
	}

	/// <summary>
	/// Raised when the window is almost ready to open.
	/// You can use this event to adjust the window position, size and other properties.
	/// </summary>
	public event WindowPageOpeningHandler? Opening;

	/// <inheritdoc cref="Window.GetSize"/>
	public WindowSize GetSize()
	{
		// Before any window exists, the stored page values are returned.
		return m_window?.Size ?? WindowSize;
	}

	/// <inheritdoc cref="Window.GetPosition"/>
	public WindowPosition GetPosition()
	{
		return m_window?.Position ?? WindowPosition;
	}

	/// <inheritdoc cref="ModalWindow.CanSavePosition"/>
	public bool CanSavePosition => m_window?.CanSavePosition ?? false;

	/// <summary>
	/// Sets the window position to the specified center.
	/// </summary>
	/// <param name="center">Center coordinates.</param>
	/// <param name="density">Screen density.</param>
	public void SetCenter(WindowPosition center, double density)
	{
		// The window size is converted with the given density before clamping. Example: center X
		// 500 and width 400 give left 300. If the display area starts at 400, left becomes 400.
		var windowSize = WindowSize;
		var width = windowSize.GetWidth(density);
		var height = windowSize.GetHeight(density);
		var left = center.X - width / 2;
		var displayInfo = DisplayHelper.GetInfo();
		// Each axis is clamped to the combined bounds of all displays, not to a single display.
		// The left and top checks come first, so a window larger than the area keeps its left or
		// top edge on the area.
		if (left < displayInfo.TotalBound.Left)
		{
			left = displayInfo.TotalBound.Left;
		}
		else if (left + width > displayInfo.TotalBound.Right)
		{
			left = displayInfo.TotalBound.Right - width;
		}
		var top = center.Y - height / 2;
		if (top < displayInfo.TotalBound.Top)
		{
			top = displayInfo.TotalBound.Top;
		}
		else if (top + height > displayInfo.TotalBound.Bottom)
		{
			top = displayInfo.TotalBound.Bottom - height;
		}
		// This goes through the WindowPosition setter, so an open window is moved as well.
		WindowPosition = new WindowPosition(left, top);
	}

	/// <inheritdoc />
	protected override void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
	{
		base.OnPropertyChanged(propertyName);
		// Title is sent to the window only after the window exists. Open copies it in when it
		// creates the window.
		if (propertyName == nameof(Title) && m_window != null)
		{
			m_window.Title = Title;
		}
	}

	private void OpenWindow()
	{
		// The real position is kept here so it can be put back after the off-screen opening.
		var viewPosition = m_window!.Position;
		// A window that opens minimized is first placed far off screen, so it is never seen at its
		// real position before it is minimized.
		if (m_window.MinimizeOnOpen)
		{
			var offset = DEFAULT_OFFSET_FOR_MINIMIZED_WINDOW;
			var displayInfo = DisplayHelper.GetInfo();
			// When the combined display area reaches within 10000 of the offset, the offset is
			// pushed 10000 beyond the smaller of its left and top edges, so the window still opens
			// outside every display. Example: bounds with left -35000 and top 0 give offset
			// -45000.
			if (offset > displayInfo.TotalBound.Left + 10000 || offset > displayInfo.TotalBound.Top + 10000)
			{
				offset = (int)Math.Min(displayInfo.TotalBound.Left, displayInfo.TotalBound.Top) - 10000;
			}
			m_window.Position = new WindowPosition(offset, offset);
		}
		try
		{
			// Any guard left from an earlier opening is disposed first, so at most one guard
			// exists at a time.
			m_activationGuard?.Dispose();
			// The guard exists only while the window must open without taking activation. It is
			// null when the window takes focus or opens minimized, because the minimized path
			// deactivates the window itself further down.
			m_activationGuard = m_window.FocusOnOpen || m_window.MinimizeOnOpen ? null : new WindowActivationGuard(m_window);
			Microsoft.Maui.Controls.Application.Current!.OpenWindow(m_window);
		}
		catch (Exception ex)
		{
			// On failure the guard is dropped and the method returns early, so the minimize and
			// deactivate steps below never run for a window that did not open.
			m_activationGuard?.Dispose();
			m_activationGuard = null;
			UILogger.LogError(ex, "Failed to open window");
			return;
		}
		finally
		{
#if WINDOWS
			(m_window.Handler as ModalWindowHandler)?.RestoreActivationAfterOpen();
#endif
		}

		if (m_window.MinimizeOnOpen)
		{
			// Hiding before the real position is restored keeps the window from showing at that
			// position for a moment before it is minimized.
#if WINDOWS
			var platformWindow = m_window.Handler?.PlatformView as Microsoft.UI.Xaml.Window;
			platformWindow?.AppWindow.Hide();
#endif
			m_window.Position = viewPosition;
#if WINDOWS
			(platformWindow?.AppWindow.Presenter as Microsoft.UI.Windowing.OverlappedPresenter)?.Minimize();
#endif
		}

		// A window that opens minimized, or that should not take focus, is marked inactive even if
		// opening activated it.
		if (m_window.MinimizeOnOpen || !m_window.FocusOnOpen)
		{
			m_window.SetIsActive(false);
		}
	}

	private void Open()
	{
		var mainWindow = Microsoft.Maui.Controls.Application.Current!.GetMainWindow();
		var e = new WindowPageOpeningEventArgs
		{
			Size = WindowSize,
			Position = WindowPosition,
		};
		// Handlers may change the size and position in the event args. Only those values reach
		// InitializeBounds, not the page properties.
		Opening?.Invoke(this, e);

		// The ModalWindow is created once and reused by later openings, so its event handlers are
		// attached only once.
		if (m_window == null)
		{
			m_window = new ModalWindow(this, mainWindow.Handler?.MauiContext?.Services?.GetService<Microsoft.Extensions.Logging.ILogger<ModalWindow>>());
			m_window.PropertyChanged += OnWindowPropertyChanged;
			m_window.Destroying += OnWindowDestroying;
			m_window.SizeChanged += OnWindowSizeChanged;
			m_window.IsActiveChanged += OnWindowIsActiveChanged;
		}
		// Display info is cleared so the centering and clamping below read the current display
		// layout again.
		DisplayHelper.Info = null;

		// IsResizable is set before InitializeBounds and the remaining settings after it. Keep
		// this order when adding settings.
		m_window.IsResizable = IsResizable;
		m_window.InitializeBounds(e.Position, e.Size, "modal window");

		// Centering overwrites WindowPosition but runs after InitializeBounds, and it takes effect
		// only through the WindowPosition setter while the window is open.
		TrySetPositionInCenter();

		m_window.MinimumSize = WindowMinimumSize;
		m_window.MaximumSize = WindowMaximumSize;
		m_window.Title = Title;
		m_window.IsTitleBarVisible = IsTitleBarVisible;
		m_window.IsMaximizable = IsMaximizable;
		m_window.IsMinimizable = IsMinimizable;
		m_window.IsShownInSwitchers = IsShownInSwitchers;
		m_window.IsAlwaysOnTop = IsAlwaysOnTop;
		m_window.FocusOnOpen = FocusOnOpen;
		m_window.MinimizeOnOpen = MinimizeOnOpen;
		m_window.IsModal = IsModal;
		// The position after InitializeBounds and centering is written back before opening, so the
		// page matches what the window will use.
		WindowPosition = m_window.Position;
		// The flag stays set while the window opens, so OnWindowIsActiveChanged does not report
		// activation changes during that time. A single activation event is raised after opening
		// instead. The finally block clears the flag even if opening throws.
		m_isOpeningWindow = true;
		try
		{
			OpenWindow();
		}
		finally
		{
			m_isOpeningWindow = false;
		}
		// This is the single activation report for the opening. It uses the state as it stands
		// after any deactivation in OpenWindow.
		WindowActivationChanged?.Invoke(m_window.IsActive);
		// Opening may have moved the window, for example back from the off-screen offset, so the
		// page takes the final position.
		WindowPosition = m_window.Position;
	}

	private void Close()
	{
		if (m_window == null)
		{
			return;
		}

		// The window object is kept, so the next Open reuses it.
		Microsoft.Maui.Controls.Application.Current!.CloseWindow(m_window);
	}

	private void InitChild(Element child)
	{
		// Only visual elements are tracked. Every element in the visual tree gets handlers, so
		// that any child size change raises SizeMeasurement.
		if (child is not VisualElement element)
		{
			return;
		}

		// Handlers are added for children that join later and removed again for children that
		// leave, so removed subtrees stop raising events.
		element.SizeChanged += OnChildSizeChanged;
		element.ChildAdded += OnChildAdded;
		element.ChildRemoved += OnChildRemoved;
		var children = ((IVisualTreeElement)element).GetVisualChildren();
		if (children == null)
		{
			return;
		}

		foreach (var c in children)
		{
			if (c is Element e)
			{
				InitChild(e);
			}
		}
	}

	private void DeinitChild(Element child)
	{
		if (child is not VisualElement element)
		{
			return;
		}

		element.SizeChanged -= OnChildSizeChanged;
		element.ChildAdded -= OnChildAdded;
		element.ChildRemoved -= OnChildRemoved;
		var children = ((IVisualTreeElement)element).GetVisualChildren();
		if (children == null)
		{
			return;
		}

		foreach (var c in children)
		{
			if (c is Element e)
			{
				DeinitChild(e);
			}
		}
	}

	private void OnChildAdded(object? sender, ElementEventArgs e)
	{
		InitChild(e.Element);
	}

	private void OnChildRemoved(object? sender, ElementEventArgs e)
	{
		DeinitChild(e.Element);
	}

	private void OnChildSizeChanged(object? sender, EventArgs e)
	{
		SizeMeasurement?.Invoke(sender, e);
	}

	private void OnWindowDestroying(object? sender, EventArgs e)
	{
		// SetValue runs OnIsOpenedPropertyChanged, which calls Close on a window that is already
		// being destroyed. Close must therefore tolerate that case.
		SetValue(IsOpenedProperty, false);
	}

	private void OnWindowIsActiveChanged(bool isActive)
	{
		if (m_isOpeningWindow)
		{
			return;
		}
		WindowActivationChanged?.Invoke(isActive);
	}

	private void OnWindowPropertyChanged(object? sender, PropertyChangedEventArgs e)
	{
		if (m_window == null)
		{
			return;
		}

		if (e.PropertyName == nameof(ModalWindow.Position))
		{
			// Moved is raised only when the position actually changed, and it is posted to the
			// main thread rather than raised inline.
			if (WindowPosition.X != m_window.Position.X || WindowPosition.Y != m_window.Position.Y)
			{
				// SetValue is used instead of the setter so the position is not sent back to the
				// window.
				SetValue(WindowPositionProperty, m_window.Position);
				if (Moved != null)
				{
					Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() => Moved(sender, EventArgs.Empty));
				}
			}
		}
	}

	private void OnWindowSizeChanged(object? sender, EventArgs e)
	{
		if (m_window == null)
		{
			return;
		}

		// The setter sends the size back to the window while it is open.
		WindowSize = m_window.Size;
	}

	private void TrySetPositionInCenter()
	{
		if (!OpenInCenterOfCurrentWindow)
		{
			return;
		}

		var mainWindow = Microsoft.Maui.Controls.Application.Current!.GetMainWindow();
		var center = mainWindow.GetCenter();
		SetCenter(center, mainWindow.DisplayDensity);
	}

	private static void OnIsOpenedPropertyChanged(BindableObject bindable, object? oldValue, object? newValue)
	{
		if (bindable is not WindowPage page)
		{
			return;
		}

		if (page.IsOpened)
		{
			page.Open();
		}
		else
		{
			page.Close();
		}
	}

	private static void OnIsDraggablePropertyChanged(BindableObject bindable, object? oldValue, object? newValue)
	{
		if (bindable is not WindowPage page)
		{
			return;
		}

		// The behavior is created once and added again each time the value becomes true. The
		// DraggingFinished handler is therefore attached only once.
		if ((bool)newValue!)
		{
			if (page.m_draggableWindowBehavior == null)
			{
				page.m_draggableWindowBehavior = new();
				page.m_draggableWindowBehavior.DraggingFinished += OnBehaviorDraggingFinished;
			}
			page.Behaviors.Add(page.m_draggableWindowBehavior);
		}
		else if (page.m_draggableWindowBehavior != null)
		{
			page.Behaviors.Remove(page.m_draggableWindowBehavior);
		}
	}

	private static void OnAdjustWindowToContentPropertyChanged(BindableObject bindable, object? oldValue, object? newValue)
	{
		if (bindable is not WindowPage page)
		{
			return;
		}

		if ((bool)newValue!)
		{
			page.m_adjustWindowToContentBehavior ??= new();
			page.Behaviors.Add(page.m_adjustWindowToContentBehavior);
		}
		else if (page.m_adjustWindowToContentBehavior != null)
		{
			page.Behaviors.Remove(page.m_adjustWindowToContentBehavior);
		}
	}

	private static void OnBehaviorDraggingFinished(object? sender, EventArgs e)
	{
		// Only a WindowPage sender raises Moved, and it is posted to the main thread.
		if (sender is not WindowPage page)
		{
			return;
		}

		if (page.Moved != null)
		{
			Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() => page.Moved(sender, EventArgs.Empty));
		}
	}

	/// <summary>
	/// Brings the window to the front and gives it the keyboard focus.
	/// </summary>
	protected void BringToFront()
	{
		try
		{
			// Dropping the guard before activating lets the window take activation.
			m_activationGuard?.Dispose();
			m_activationGuard = null;
#if WINDOWS
			if (m_window?.Handler?.PlatformView is Microsoft.UI.Xaml.Window window)
			{
				window.Activate();
			}
#else
			if (m_window is not null)
				Microsoft.Maui.Controls.Application.Current?.ActivateWindow(m_window);
#endif
		}
		catch (Exception ex)
		{
			UILogger.LogError(ex, "Failed to bring window to front");
		}
	}

	/// <summary>
	/// Flashes the window.
	/// </summary>
	protected void FlashWindow()
	{
		try
		{
			// An active window is not flashed. FLASHW_TIMERNOFG keeps the taskbar button flashing
			// until the window comes to the foreground.
			if (m_window?.IsActive == true)
			{
				return;
			}
#if WINDOWS
			var hWnd = WindowNative.GetWindowHandle(m_window!.Handler.PlatformView);
			var info = new WinApi.FLASHWINFO
			{
				cbSize = Convert.ToUInt32(Marshal.SizeOf<WinApi.FLASHWINFO>()),
				hwnd = hWnd,
				dwFlags = WinApi.FlashwFlags.FLASHW_TRAY | WinApi.FlashwFlags.FLASHW_TIMERNOFG
			};
			WinApi.User32.FlashWindowEx(ref info);
#endif
		}
		catch (Exception ex)
		{
			UILogger.LogError(ex, "Failed to flash window");
		}
	}

	/// <summary>
	/// Defines the <see cref="IsOpened"/> property.
	/// </summary>
	public static readonly BindableProperty IsOpenedProperty =
		BindableProperty.Create(nameof(IsOpened), typeof(bool), typeof(WindowPage), false, BindingMode.TwoWay, propertyChanged: OnIsOpenedPropertyChanged);
	/// <summary>
	/// Defines the <see cref="OpenInCenterOfCurrentWindow"/> property.
	/// </summary>
	public static readonly BindableProperty OpenInCenterOfCurrentWindowProperty =
		BindableProperty.Create(nameof(OpenInCenterOfCurrentWindow), typeof(bool), typeof(WindowPage), false);
	/// <summary>
	/// Defines the <see cref="IsTitleBarVisible"/> property.
	/// </summary>
	public static readonly BindableProperty IsTitleBarVisibleProperty =
		BindableProperty.Create(nameof(IsTitleBarVisible), typeof(bool), typeof(WindowPage), true);
	/// <summary>
	/// Defines the <see cref="IsTitleBarIconVisible"/> property.
	/// </summary>
	public static readonly BindableProperty IsTitleBarIconVisibleProperty =
		BindableProperty.Create(nameof(IsTitleBarIconVisible), typeof(bool), typeof(WindowPage), true);
	/// <summary>
	/// Defines the <see cref="IsTitleBarBold"/> property.
	/// </summary>
	public static readonly BindableProperty IsTitleBarBoldProperty =
		BindableProperty.Create(nameof(IsTitleBarBold), typeof(bool), typeof(WindowPage), false);
	/// <summary>
	/// Defines the <see cref="IsResizable"/> property.
	/// </summary>
	public static readonly BindableProperty IsResizableProperty =
		BindableProperty.Create(nameof(IsResizable), typeof(bool), typeof(WindowPage), true);
	/// <summary>
	/// Defines the <see cref="IsMaximizable"/> property.
	/// </summary>
	public static readonly BindableProperty IsMaximizableProperty =
		BindableProperty.Create(nameof(IsMaximizable), typeof(bool), typeof(WindowPage), true);
	/// <summary>
	/// Defines the <see cref="IsMinimizable"/> property.
	/// </summary>
	public static readonly BindableProperty IsMinimizableProperty =
		BindableProperty.Create(nameof(IsMinimizable), typeof(bool), typeof(WindowPage), true);
	/// <summary>
	/// Defines the <see cref="IsShownInSwitchers"/> property.
	/// </summary>
	public static readonly BindableProperty IsShownInSwitchersProperty =
		BindableProperty.Create(nameof(IsShownInSwitchers), typeof(bool), typeof(WindowPage), true);
	/// <summary>
	/// Defines the <see cref="IsAlwaysOnTop"/> property.
	/// </summary>
	public static readonly BindableProperty IsAlwaysOnTopProperty =
		BindableProperty.Create(nameof(IsAlwaysOnTop), typeof(bool), typeof(WindowPage), false);
	/// <summary>
	/// Defines the <see cref="WindowSize"/> property.
	/// </summary>
	public static readonly BindableProperty WindowSizeProperty =
		BindableProperty.Create(nameof(WindowSize), typeof(WindowSize), typeof(WindowPage), null);
	/// <summary>
	/// Defines the <see cref="WindowPosition"/> property.
	/// </summary>
	public static readonly BindableProperty WindowPositionProperty =
		BindableProperty.Create(nameof(WindowPosition), typeof(WindowPosition), typeof(WindowPage), null);
	/// <summary>
	/// Defines the <see cref="WindowMaximumSize"/> property.
	/// </summary>
	public static readonly BindableProperty WindowMaximumSizeProperty =
		BindableProperty.Create(nameof(WindowMaximumSize), typeof(WindowSize), typeof(WindowPage), WindowSize.Infinity);
	/// <summary>
	/// Defines the <see cref="WindowMinimumSize"/> property.
	/// </summary>
	public static readonly BindableProperty WindowMinimumSizeProperty =
		BindableProperty.Create(nameof(WindowMinimumSize), typeof(WindowSize), typeof(WindowPage), WindowSize.Zero);
	/// <summary>
	/// Defines the <see cref="IsDraggable"/> property.
	/// </summary>
	public static readonly BindableProperty IsDraggableProperty =
		BindableProperty.Create(nameof(IsDraggable), typeof(bool), typeof(WindowPage), false, propertyChanged: OnIsDraggablePropertyChanged);
	/// <summary>
	/// Defines the <see cref="AdjustWindowToContent"/> property.
	/// </summary>
	public static readonly BindableProperty AdjustWindowToContentProperty =
		BindableProperty.Create(nameof(AdjustWindowToContent), typeof(bool), typeof(WindowPage), false, propertyChanged: OnAdjustWindowToContentPropertyChanged);
	/// <summary>
	/// Defines the <see cref="FocusOnOpen"/> property.
	/// </summary>
	public static readonly BindableProperty FocusOnOpenProperty =
		BindableProperty.Create(nameof(FocusOnOpen), typeof(bool), typeof(WindowPage), true);
	/// <summary>
	/// Defines the <see cref="IsModal"/> property.
	/// </summary>
	public static readonly BindableProperty IsModalProperty =
		BindableProperty.Create(nameof(IsModal), typeof(bool), typeof(WindowPage), false);
	/// <summary>
	/// Defines the <see cref="MinimizeOnOpen"/> property.
	/// </summary>
	public static readonly BindableProperty MinimizeOnOpenProperty =
		BindableProperty.Create(nameof(MinimizeOnOpen), typeof(bool), typeof(ModalWindow), false);
}
