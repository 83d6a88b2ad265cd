using System.Runtime.InteropServices;

namespace GalteVan.Communicator.Platforms.Windows.WinApi;

/// <summary>
/// The comctl32.dll default processing of a subclassed window's message.
/// </summary>
public static class Comctl32
{
	[DllImport("comctl32.dll")]
	public static extern nint DefSubclassProc(nint hWnd, uint uMsg, nint wParam, nint lParam);
}
