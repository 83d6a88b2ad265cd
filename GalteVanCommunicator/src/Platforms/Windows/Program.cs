/*
 * Lets only one copy of this executable run its WinUI app. Main first asks CheckRunProcess whether
 * another process with the same name and executable path exists. If one does, CheckRunProcess has
 * User32 walk the top-level windows through the EnumWindows callback, which stores the handle in
 * m_openWindowHandle. Main then passes the first non-blank argument to that handle and returns
 * without starting WinUI.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using GalteVan.Communicator.BusinessLogic.Services;
using GalteVan.Communicator.Platforms.Windows.VirtualWindows;
using GalteVan.Communicator.Platforms.Windows.WinApi;

namespace GalteVan.Communicator.Platforms.Windows;

public static class Program
{
    /// <summary>
    /// Sequential layout lets the callback read this struct back through the raw lParam pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct EnumWindowsParams
    {
        public nint ProcessId;
    }

    /// <summary>
    /// Allocated once on first use and reused by every callback.
    /// </summary>
    private static char[] m_windowTitleBuffer;
    /// <summary>
    /// Written only by the EnumWindows callback when a window matches; it stays zero until then.
    /// </summary>
    private static nint m_openWindowHandle;

    [DllImport("Microsoft.ui.xaml.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
    private static extern void XamlCheckProcessRequirements();

    [STAThread]
    static void Main(string[] args)
    {
        if (CheckRunProcess())
        {
            if (args.Length > 0 && !string.IsNullOrWhiteSpace(args[0]))
                WindowMessageHelper.SendArgument(m_openWindowHandle, args[0]);

            return;
        }

        // COM wrappers must be set up before Application.Start.
        WinRT.ComWrappersSupport.InitializeComWrappers();
        Microsoft.UI.Xaml.Application.Start((p) =>
        {
            // Runs on the new UI thread and installs its dispatcher context before App is created,
            // so awaited work resumes on that thread.
            var context = new Microsoft.UI.Dispatching.DispatcherQueueSynchronizationContext(Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread());
            SynchronizationContext.SetSynchronizationContext(context);
            new GalteVan.Communicator.WinUI.App();
        });
    }

    private unsafe static bool CheckRunProcess()
    {
        try
        {
            using (Process currentProcess = Process.GetCurrentProcess())
            {
                Process[] processes = Process.GetProcessesByName(currentProcess.ProcessName);
                if (processes != null && processes.Length > 0)
                {
                    foreach (Process process in processes)
                    {
                        // A process with the same name but another executable path is ignored, as
                        // is this process itself.
                        if (process.Id != currentProcess.Id && process.MainModule.FileName == currentProcess.MainModule.FileName)
                        {
                            EnumWindowsParams enumWindowsParams = new EnumWindowsParams() { ProcessId = process.Id };
                            // Passing a pointer to a local is sound here because EnumWindows
                            // returns only after every callback has run.
                            User32.EnumWindows(EnumWindows, &enumWindowsParams);
                            return true;
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure is logged and treated as "no other instance", so the app starts
            // normally.
            CrashService.SaveUnhandledException(ex);
        }

        return false;
    }

    /// <summary>
    /// Returning true moves on to the next window, and returning false ends the enumeration.
    /// </summary>
    private unsafe static bool EnumWindows(nint hwnd, void* lParam)
    {
        EnumWindowsParams enumWindowsParams = *(EnumWindowsParams*)lParam;

        int windowProcessId = 0;
        User32.GetWindowThreadProcessId(hwnd, ref windowProcessId);
        if (windowProcessId != enumWindowsParams.ProcessId)
            return true;

        if (m_windowTitleBuffer == null)
            m_windowTitleBuffer = new char[100];

        fixed (char* pStr = m_windowTitleBuffer)
        {
            int length = User32.GetWindowTextW(hwnd, pStr, m_windowTitleBuffer.Length);
            if (length == 0)
                return true; //  Если длина 0, продолжаем с другими окнами

            string title = new string(pStr, 0, length);
            // Only a window titled exactly GalteVan counts as the app window.
            if (title != "GalteVan")
                return true; //  Не наше окно - продолжаем
        }

        m_openWindowHandle = hwnd;

        // Brings the found window back into view and stops the search.
        User32.ShowWindow(hwnd, User32.SW_NORMAL);
        return false;
    }
}
