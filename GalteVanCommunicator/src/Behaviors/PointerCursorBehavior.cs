using Microsoft.Maui.Controls;
using GalteVan.Communicator.BusinessLogic.Logging;
#if WINDOWS
using GalteVan.Communicator.Platforms.Windows.Extensions;
#endif

namespace GalteVan.Communicator.Behaviors;

/// <summary>
/// The behavior changing of the the cursor shape when the pointer is hover it and set it back when the pointer is moved away.
/// </summary>
internal class PointerCursorBehavior : Behavior<View>
{
	/// <inheritdoc />
	protected override void OnAttachedTo(View view)
	{
		try
		{
			base.OnAttachedTo(view);
			// HandlerChanged is followed so the hand cursor is applied again when the view gets a
			// new platform element.
			view.HandlerChanged += OnHandlerChanged;
			TrySetCursor(view);
		}
		catch (System.Exception ex)
		{
			UILogger.LogError(ex, $"Failed to attach to a view in {nameof(PointerCursorBehavior)}");
		}
	}

	/// <inheritdoc />
	protected override void OnDetachingFrom(View view)
	{
		try
		{
			view.HandlerChanged -= OnHandlerChanged;
			RestoreCursor();
			base.OnDetachingFrom(view);
		}
		catch (System.Exception ex)
		{
			UILogger.LogError(ex, $"Failed to detach from a view in {nameof(PointerCursorBehavior)}");
		}
	}

	private void OnHandlerChanged(object sender, System.EventArgs e)
	{
		try
		{
			if (sender is View view)
				TrySetCursor(view);
		}
		catch (System.Exception ex)
		{
			UILogger.LogError(ex, $"Failed on handler changed in {nameof(PointerCursorBehavior)}");
		}
	}

	private void TrySetCursor(View view)
	{
#if WINDOWS
		// Until the view has a WinUI element there is nothing to set, and the next handler change
		// retries.
		Microsoft.UI.Xaml.UIElement platformView = view?.Handler?.PlatformView as Microsoft.UI.Xaml.UIElement;
		if (platformView is null)
			return;

		// Repeating a call for the same element would save the hand cursor as the original, so it
		// returns early.
		if (m_platformView == platformView && m_cursorSet)
			return;

		// Any earlier element gets its original cursor back before a new one is tracked.
		RestoreCursor();

		m_platformView = platformView;

		// The cursor is saved before the change, so detach can restore exactly what was there.
		m_originalCursor = m_platformView.GetCursor();
		m_platformView.SetHandCursor();
		m_cursorSet      = true;
#endif
	}

	private void RestoreCursor()
	{
#if WINDOWS
		// Restoring runs at most once per set, since the state is cleared right after.
		if (!m_cursorSet || m_platformView is null)
			return;

		// Restore the cursor shape for the platform view that we change in the method TrySetCursor.
		m_platformView.SetCursor(m_originalCursor);

		m_platformView = null;
		m_originalCursor = null;
		m_cursorSet      = false;
#endif
	}

#if WINDOWS
	private Microsoft.UI.Xaml.UIElement  m_platformView;
	private Microsoft.UI.Input.InputCursor m_originalCursor;
	private bool                           m_cursorSet;
#endif
}
