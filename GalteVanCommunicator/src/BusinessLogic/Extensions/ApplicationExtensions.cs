/*
 * Returns the first entry in Application.Windows that is a MainWindow, or null when there are no
 * windows or none of them matches.
 */
using Microsoft.Maui.Controls;
using GalteVan.Communicator.VirtualWindows;

namespace GalteVan.Communicator.BusinessLogic.Extensions;

public static class ApplicationExtensions
{
	public static MainWindow GetMainWindow(this Application application)
	{
		IReadOnlyList<Window> windows = application.Windows;
		if (windows == null || windows.Count == 0)
		{
			return null;
		}
		for (Int32 index = 0; index < windows.Count; index++)
		{
			if (windows[index] is MainWindow mainWindow)
			{
				return mainWindow;
			}
		}
		return null;
	}
}
