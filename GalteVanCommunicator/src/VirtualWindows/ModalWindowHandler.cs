#if WINDOWS
using CoreWindowsWindow = Microsoft.UI.Xaml.Window;
using GalteVan.Communicator.Platforms.Windows;
using GalteVan.Communicator.Platforms.Windows.WinApi;
using GalteVan.Communicator.BusinessLogic.Extensions;
using Microsoft.Maui.Platform;
using Microsoft.UI.Windowing;
using BindableProperty = Microsoft.Maui.Controls.BindableProperty;
using Microsoft.Maui;
using GalteVan.Communicator.BusinessLogic.Logging;

namespace GalteVan.Communicator.VirtualWindows
{
    public class ModalWindowHandler : BaseWindowHandler
    {
        private nint m_parentWindowHandle;
        private bool m_restoreActivationAfterOpen;

        protected override CoreWindowsWindow CreatePlatformElement()
        {
            var windowsWindow = base.CreatePlatformElement();
            var windowHandle = WinRT.Interop.WindowNative.GetWindowHandle(windowsWindow);

            // VirtualView may not be a ModalWindow, yet the code after this block dereferences
            // window without a null check.
            var window = VirtualView as ModalWindow;
            if (window != null)
            {
                window.Created += OnWindowCreated;
            }

            // Zero marks that no parent was disabled, so OnWindowClosed leaves every window alone.
            m_parentWindowHandle = IntPtr.Zero;

            if (window.IsModal && windowHandle != IntPtr.Zero)
            {
                var parent = WinRT.Interop.WindowNative.GetWindowHandle((Microsoft.Maui.Controls.Application.Current.GetMainWindow()?.Handler?.PlatformView as CoreWindowsWindow));
                // Setting GWL_HWNDPARENT makes the main window the owner, so the modal stays above
                // it.
                User32.SetWindowLongPtr(windowHandle, User32.GWL_HWNDPARENT, parent);
                if (windowsWindow.AppWindow.Presenter is Microsoft.UI.Windowing.OverlappedPresenter overlappedPresenter)
                {
                    // Failures when setting the presenter modal are ignored; the parent is still
                    // disabled below, which blocks input to it.
                    try
                    {
                        overlappedPresenter.IsModal = true;
                    }
                    catch
                    {
                    }
                }
                m_parentWindowHandle = parent;
                // The parent stays disabled until this window closes, and OnWindowClosed
                // re-enables it.
                User32.EnableWindow(parent, false);
                windowsWindow.Closed += OnWindowClosed;
            }

            if (!window.IsTitleBarVisible)
            {
                long style = User32.GetWindowLong(windowHandle, User32.GWL_STYLE);
                // Clears the caption bits from the Win32 style; UpdateView later hides the border
                // and title bar through the presenter as well.
                style &= ~User32.WS_CAPTION;
                User32.SetWindowLong(windowHandle, User32.GWL_STYLE, style);
            }

            // NOACTIVATE stops the window taking focus as it opens; it is skipped when the window
            // opens minimized.
            if (!window.FocusOnOpen && !window.MinimizeOnOpen && windowHandle != IntPtr.Zero)
            {
                long exStyle = User32.GetWindowLongPtr(windowHandle, User32.GWL_EXSTYLE).ToInt64();
                // The flag is set only when this code added the style, so
                // RestoreActivationAfterOpen never strips a style that was already there.
                if ((exStyle & User32.WS_EX_NOACTIVATE) == 0)
                {
                    User32.SetWindowLongPtr(windowHandle, User32.GWL_EXSTYLE, new IntPtr(exStyle | User32.WS_EX_NOACTIVATE));
                    m_restoreActivationAfterOpen = true;
                }
            }

            return windowsWindow;
        }

        internal void RestoreActivationAfterOpen()
        {
            if (!m_restoreActivationAfterOpen)
            {
                return;
            }

            try
            {
                // If there is no platform view, the flag is still cleared, so later calls do
                // nothing.
                if (PlatformView != null)
                {
                    var handle = WinRT.Interop.WindowNative.GetWindowHandle(PlatformView);
                    long exStyle = User32.GetWindowLongPtr(handle, User32.GWL_EXSTYLE).ToInt64();
                    User32.SetWindowLongPtr(handle, User32.GWL_EXSTYLE, new IntPtr(exStyle & ~User32.WS_EX_NOACTIVATE));
                }
                m_restoreActivationAfterOpen = false;
            }
            catch (Exception ex)
            {
                UILogger.LogError(ex, "Failed to restore window activation after opening");
            }
        }

        private void OnWindowCreated(object sender, EventArgs e)
        {
            try
            {
                var window = VirtualView as ModalWindow;
                var windowsWindow = PlatformView as CoreWindowsWindow;
                if (window != null && windowsWindow != null)
                {
                    UpdateView(windowsWindow, window);
                }
            }
            catch (Exception ex)
            {
                UILogger.LogError(ex, "Failed on window created");
            }
        }

        private void OnWindowClosed(object sender, Microsoft.UI.Xaml.WindowEventArgs args)
        {
            try
            {
                if (m_parentWindowHandle != IntPtr.Zero)
                {
                    // Undoes the EnableWindow(false) from CreatePlatformElement so the parent
                    // accepts input again.
                    User32.EnableWindow(m_parentWindowHandle, true);
                }
            }
            catch (Exception ex)
            {
                UILogger.LogError(ex, "Failed on window closed");
            }
        }

        private static void UpdateView(CoreWindowsWindow platformView, ModalWindow window)
        {
            if (platformView == null)
            {
                return;
            }

            var appWindow = platformView.GetAppWindow();
            if (appWindow == null)
            {
                return;
            }

            var presenter = appWindow.Presenter as OverlappedPresenter;
            if (presenter == null)
            {
                return;
            }

            // Copies the bindable settings onto the presenter once the window is created; nothing
            // reapplies later changes.
            appWindow.IsShownInSwitchers = window.IsShownInSwitchers;
            presenter.IsResizable = window.IsResizable;
            presenter.IsAlwaysOnTop = window.IsAlwaysOnTop;
            presenter.IsMaximizable = window.IsMaximizable;
            presenter.IsMinimizable = window.IsMinimizable;

            if (window.IsTitleBarVisible)
            {
                presenter.SetBorderAndTitleBar(true, true);
            }
            else
            {
                presenter.SetBorderAndTitleBar(false, false);
            }
        }
    }
}
#endif
