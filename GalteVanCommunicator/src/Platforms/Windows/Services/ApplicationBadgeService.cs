using GalteVan.Communicator.Platforms.Windows.WinApi;

namespace GalteVan.Communicator.Platforms.Windows.Services;

/// <summary>
/// The application's badge on its Windows taskbar button.
/// </summary>
public static class ApplicationBadgeService
{
	/// <summary>
	/// The message that the shell sends a window when its taskbar button is created; a badge set before that is
	/// set again (IApplicationBadgeService.Refresh).
	/// </summary>
	public static uint TaskbarButtonCreatedMessageId { get; } = User32.RegisterWindowMessage("TaskbarButtonCreated");
}
