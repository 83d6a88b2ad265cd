using Microsoft.Extensions.Logging;

namespace GalteVan.Communicator.VirtualWindows;

/// <summary>
/// Keeps a window that opens from taking the focus: an activation that comes while it opens (before the
/// dispatcher's next turn) goes back to the window that was active before. Disposing ends the guard.
/// </summary>
public sealed class WindowActivationGuard : IDisposable
{
	private readonly ModalWindow m_window;
	private readonly BaseWindow? m_previousWindow;
	private bool m_isOpening = true;

	public WindowActivationGuard(ModalWindow window)
	{
		m_window = window;
		m_previousWindow = Application.Current?.Windows.OfType<BaseWindow>().FirstOrDefault(w => w != window && w.IsActive);
		m_window.Activated += OnWindowActivated;
		m_window.Dispatcher?.Dispatch(() => m_isOpening = false);
	}

	public void Dispose()
	{
		m_window.Activated -= OnWindowActivated;
	}

	private void OnWindowActivated(object? sender, EventArgs e)
	{
		if (!m_isOpening || m_previousWindow is null)
			return;

		m_window.Logger?.LogDebug("Activation of an opening window is given back to '{0}'", m_previousWindow.Title);
		Application.Current?.ActivateWindow(m_previousWindow);
	}
}
