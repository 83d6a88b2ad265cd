using System.ComponentModel;

using GalteVan.Communicator.BusinessLogic.Logging;
using GalteVan.Communicator.BusinessLogic.Models.Settings;
using GalteVan.Communicator.Pages;
#if WINDOWS
using GalteVan.Communicator.Platforms.Windows.WinApi;
#endif

using Microsoft.Maui.Controls;
using Microsoft.Maui.Platform;

#if WINDOWS
using Point = Windows.Graphics.PointInt32;
#endif

namespace GalteVan.Communicator.Behaviors;

/// <summary>
/// The behavior making the application window draggable by pressing on the element it was attached to
/// while not resizing the window.
/// </summary>
internal class DraggableWindowBehavior : Behavior<WindowPage>
{
	/// <summary>
	/// Called when a dragging is finished.
	/// </summary>
	public event System.EventHandler DraggingFinished;

	/// <inheritdoc />
	protected override void OnAttachedTo(WindowPage page)
	{
		try
		{
			base.OnAttachedTo(page);
			m_page = page;

			// The page's window may not exist yet, in which case hooking is deferred until the
			// Window property is set.
			m_window = m_page.Window;
			if (m_window is null)
				// The windows object of the page is set after the method is called.
				// So we must subscribe to the property change event to set the event handler later
				m_page.PropertyChanged += OnPagePropertyChanged;
			else
				OnWindowSet();
		}
		catch (System.Exception ex)
		{
			UILogger.LogError(ex, $"Failed to attach to a {nameof(WindowPage)} in {nameof(DraggableWindowBehavior)}");
		}
	}

	private void OnPagePropertyChanged(object sender, PropertyChangedEventArgs e)
	{
		try
		{
			if (e.PropertyName == nameof(Window))
			{
				m_window = m_page.Window;
				if (m_window is not null)
				{
					// The handler is removed as soon as a window appears, so the window events are
					// hooked only once.
					m_page.PropertyChanged -= OnPagePropertyChanged;
					OnWindowSet();
				}
			}
		}
		catch (System.Exception ex)
		{
			UILogger.LogError(ex, $"Failed on {nameof(WindowPage)} property change in {nameof(DraggableWindowBehavior)}");
		}
	}

	/// <inheritdoc />
	protected override void OnDetachingFrom(WindowPage page)
	{
		try
		{
			base.OnDetachingFrom(page);
			m_page   = null;
			m_window = null;
		}
		catch (System.Exception ex)
		{
			UILogger.LogError(ex, $"Failed to detach from {nameof(WindowPage)} in {nameof(DraggableWindowBehavior)}");
		}
	}

	private void Initialize()
	{
#if WINDOWS
		// The delegates are stored so the same instances can be passed to RemoveHandler; new
		// delegates would not match.
		m_pointerMovedHandler    = OnPointerMoved;
		m_pointerPressedHandler  = OnPointerPressed;
		m_pointerReleasedHandler = OnPointerReleased;
#endif

		SetEventHandlers();
	}

	private void OnHandlerChanged()
	{
		// Handlers are removed from the old platform window before being added to the new one, so
		// none are left on stale content.
		RemoveEventHandlers();

		// We can get another handler if switch on another Window/Layout/AppWindow or
		// change settings that require window/layout changed.
		SetEventHandlers();
	}

	private void OnWindowDestroying()
	{
		RemoveEventHandlers();
	}

#if WINDOWS
	private void OnPointerReleased(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
	{
		try
		{
			((Microsoft.UI.Xaml.UIElement)sender).ReleasePointerCaptures();

			// The move handler exists only between press and release, so moves without a pressed
			// button cost nothing.
			m_platformWindow.Content.RemoveHandler(Microsoft.UI.Xaml.UIElement.PointerMovedEvent, m_pointerMovedHandler);

			// DraggingFinished is raised only when at least one move happened, so a plain click
			// raises nothing.
			if (m_positionWasChanged)
			{
				m_positionWasChanged = false;

				DraggingFinished?.Invoke(m_page, System.EventArgs.Empty);
			}
		}
		catch (System.Exception ex)
		{
			UILogger.LogError(ex, $"Failed on pointer released in {nameof(DraggableWindowBehavior)}");
		}
	}

	private void OnPointerPressed(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
	{
		try
		{
			// Only the left button starts a drag; capturing the pointer keeps move and release
			// events coming when the cursor leaves the element.
			if (e.GetCurrentPoint((Microsoft.UI.Xaml.UIElement)sender).Properties.IsLeftButtonPressed)
			{
				((Microsoft.UI.Xaml.UIElement)sender).CapturePointer(e.Pointer);

				// Start memorizing a cursor position
				User32.GetCursorPos(out Point point);
				// Screen coordinates from GetCursorPos are used, so deltas stay correct while the
				// window itself moves under the cursor.
				m_previousPoint = point;

				// handledEventsToo makes the drag work even when child elements mark pointer
				// events handled.
				m_platformWindow.Content.AddHandler(Microsoft.UI.Xaml.UIElement.PointerMovedEvent, m_pointerMovedHandler, handledEventsToo: true);
			}
		}
		catch (System.Exception ex)
		{
			UILogger.LogError(ex, $"Failed on pointer pressed in {nameof(DraggableWindowBehavior)}");
		}
	}

	private void OnPointerMoved(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
	{
		try
		{
			if (e.GetCurrentPoint((Microsoft.UI.Xaml.UIElement)sender).Properties.IsLeftButtonPressed)
			{
				User32.GetCursorPos(out Point currentPoint);

				Microsoft.Maui.IWindow window      = m_platformWindow.GetWindow();
				float                  scale       = window.RequestDisplayDensity();
				// The window position is scaled to physical pixels to match the cursor's units; at
				// scale 1.5, window X 100 and a cursor delta of 6 gives 156.
				double                 x           = window.X * scale + currentPoint.X - m_previousPoint.X;
				double                 y           = window.Y * scale + currentPoint.Y - m_previousPoint.Y;

				SetPosition(new Microsoft.Maui.Graphics.Point(x, y));

				// Each move applies only the delta since the last move, so the offset between
				// cursor and window is kept.
				m_previousPoint      = currentPoint;
				m_positionWasChanged = true;

				// Marking the move handled keeps elements under the pointer from reacting while
				// dragging.
				e.Handled = true;
			}
		}
		catch (System.Exception ex)
		{
			UILogger.LogError(ex, $"Failed on pointer moved in {nameof(DraggableWindowBehavior)}");
		}
	}
#endif

	private void SetPosition(Microsoft.Maui.Graphics.Point point)
	{
		try
		{
			m_page.WindowPosition = (WindowPosition)point;
		}
		catch (System.Exception ex)
		{
			UILogger.LogError(ex, $"Failed to set window position to {point} in {nameof(DraggableWindowBehavior)}");
		}
	}

	private void OnHandlerChanged(object sender, System.EventArgs e)
	{
		try
		{
			OnHandlerChanged();
		}
		catch (System.Exception ex)
		{
			UILogger.LogError(ex, $"Failed on hander change in {nameof(DraggableWindowBehavior)}");
		}
	}

	private void OnWindowDestroying(object sender, System.EventArgs e)
	{
		try
		{
			OnWindowDestroying();
		}
		catch (System.Exception ex)
		{
			UILogger.LogError(ex, $"Failed on window destroying in {nameof(DraggableWindowBehavior)}");
		}
	}

	private void OnWindowSet()
	{
		try
		{
			m_window.Destroying  += OnWindowDestroying;
			m_window.HandlerChanged += OnHandlerChanged;
			Initialize();
		}
		catch (System.Exception ex)
		{
			UILogger.LogError(ex, $"Failed on window set in {nameof(DraggableWindowBehavior)}");
		}
	}

	private void RemoveEventHandlers()
	{
#if WINDOWS
		if (m_platformWindow is not null)
		{
			m_platformWindow.Content?.RemoveHandler(Microsoft.UI.Xaml.UIElement.PointerPressedEvent, m_pointerPressedHandler);
			m_platformWindow.Content?.RemoveHandler(Microsoft.UI.Xaml.UIElement.PointerReleasedEvent, m_pointerReleasedHandler);
		}
		// Clearing the platform window stops release handling from reaching a destroyed or
		// replaced window.
		m_platformWindow = null;
#endif
	}

	private void SetEventHandlers()
	{
#if WINDOWS
		// The window can be null if set when a page is changed
		// and will be set later when the window property changes.
		if (m_window is null || m_window.Handler is null)
			return;

		// Only a WinUI window gets handlers; any other platform view leaves dragging inactive.
		m_platformWindow = m_window.Handler?.PlatformView as Microsoft.UI.Xaml.Window;

		if (m_platformWindow is not null)
		{
			// Press and release stay hooked for the window's lifetime, while move is added per
			// drag.
			m_platformWindow.Content.AddHandler(Microsoft.UI.Xaml.UIElement.PointerPressedEvent, m_pointerPressedHandler, handledEventsToo: true);
			m_platformWindow.Content.AddHandler(Microsoft.UI.Xaml.UIElement.PointerReleasedEvent, m_pointerReleasedHandler, handledEventsToo: true);
		}
#endif
	}

	private WindowPage            m_page;
	private Window m_window;

#if WINDOWS
	private Microsoft.UI.Xaml.Input.PointerEventHandler m_pointerMovedHandler;
	private Microsoft.UI.Xaml.Input.PointerEventHandler m_pointerPressedHandler;
	private Microsoft.UI.Xaml.Input.PointerEventHandler m_pointerReleasedHandler;
	private Microsoft.UI.Xaml.Window                    m_platformWindow;
	private Point                                       m_previousPoint;
	private bool                                        m_positionWasChanged;
#endif
}
