#if WINDOWS
using Windows.Graphics;
#endif
using Microsoft.Extensions.Logging;
#if WINDOWS
using Microsoft.UI;
using Microsoft.UI.Windowing;
#endif
using Microsoft.Win32;
using GalteVan.Communicator.BusinessLogic.Extensions;
using GalteVan.Communicator.BusinessLogic.Helpers;
using GalteVan.Communicator.BusinessLogic.Logging;
using GalteVan.Communicator.BusinessLogic.Models.Settings;
using GalteVan.Communicator.BusinessLogic.Services;
using Window = Microsoft.Maui.Controls.Window;

#if WINDOWS
using UIWindow = Microsoft.UI.Xaml.Window;
#endif

namespace GalteVan.Communicator.VirtualWindows
{
    public partial class MainWindow : BaseWindow
    {
        #region Constants

        /// <summary>
        /// Minimum width for the main window, in the units the window size uses; Initialize applies
        /// it together with HEIGHT_MIN.
        /// </summary>
        private const int WIDTH_MIN = 270;
        /// <summary>
        /// Width is capped at this value while the maximum height is int.MaxValue, so only width
        /// has an upper bound.
        /// </summary>
        private const int WIDTH_MAX = 500;
        private const int HEIGHT_MIN = 600;
        /// <summary>
        /// Width of the main window when no size is saved.
        /// </summary>
        private const int WIDTH_DEFAULT = 320;

        #endregion

        #region Fields

        private SettingsService m_settingsService;

        public const string TITLE = "GalteVan";

        #endregion

        #region Properties

        public bool IsMinimized { get; set; }

        public WindowPosition DefaultPosition { get; set; }

        public WindowSize DefaultSize { get; set; }

        public bool IsDpiChanged { get; set; }

        public bool IsRestoring { get; set; }

        #endregion

#if WINDOWS
        public ulong GetDisplayId()
        {
            // Handler is null until the platform window exists, so the display id is 0 before
            // then.
            var mauiPlatformWindow = (MauiWinUIWindow)Handler?.PlatformView;
            if (mauiPlatformWindow == null)
            {
                return 0;
            }
            var windowId = Microsoft.UI.Win32Interop.GetWindowIdFromWindow(WinRT.Interop.WindowNative.GetWindowHandle(mauiPlatformWindow));
            // Nearest fallback always gives a display area, even when the window lies off every
            // monitor.
            var displayArea = DisplayArea.GetFromWindowId(windowId, DisplayAreaFallback.Nearest);
            return displayArea.DisplayId.Value;
        }
#endif

        public void RestoreFromSettings()
        {
            // The saved bounds are written to both the Default properties and the live Position
            // and Size.
            var (position, size) = GetMainWindowBounds();
            DefaultPosition = position;
            Position = DefaultPosition;
            DefaultSize = size;
            Size = size;
        }

        /// <summary>
        /// The saved bounds are used only when both position and size are present; if either is
        /// null, both come from the defaults.
        /// </summary>
        public (WindowPosition, WindowSize) GetMainWindowBounds()
        {
            if ((m_settingsService.ApplicationSettings.MainWindowPosition != null) && (m_settingsService.ApplicationSettings.MainWindowSize != null))
            {
                return GetMainWindowBounds(m_settingsService.ApplicationSettings.MainWindowPosition.Value, m_settingsService.ApplicationSettings.MainWindowSize.Value);
            }
            return GetDefaultSizeAndPosition();
        }

        /// <summary>
        /// The window's size carried to the density of the display it has moved to (the main window's
        /// handler resizes it with this when it crosses to a display of another scale).
        /// </summary>
        public WindowSize GetMainWindowSizeForCrossingDisplays(ulong displayId)
        {
            MonitorInfo monitor = DisplayHelper.GetInfo().Monitors.FirstOrDefault(m => m.DisplayId == displayId);
            double density = monitor.Scale > 0 ? monitor.Scale : Size.Density;
            return new WindowSize(Size.GetWidth(density), Size.GetHeight(density), density, (int)Position.X, (int)Position.Y);
        }

        /// <summary>
        /// The saved bounds, brought onto the visible monitors.
        /// </summary>
        public (WindowPosition, WindowSize) GetMainWindowBounds(WindowPosition position, WindowSize size)
        {
            return GetBounds(position, size, "main window");
        }

        /// <summary>
        /// With no saved bounds the main window stands at the right edge of the main monitor, as high
        /// as the monitor and at least HEIGHT_MIN.
        /// </summary>
        public (WindowPosition, WindowSize) GetDefaultSizeAndPosition()
        {
            MonitorInfo monitor = DisplayHelper.GetInfo().MainMonitor;
            double density = monitor.Scale > 0 ? monitor.Scale : 1;
            int width = (int)Math.Round(WIDTH_DEFAULT * density);
            int height = Math.Max((int)Math.Round(HEIGHT_MIN * density), (int)monitor.Bounds.Height);
            var position = new WindowPosition(monitor.Bounds.Right - width, monitor.Bounds.Top);
            return GetBounds(position, new WindowSize(width, height, density, (int)position.X, (int)position.Y), "default main window");
        }

        public MainWindow(Microsoft.Maui.Controls.Page page, SettingsService settingsService, ILogger logger)
            :base(page, logger)
        {
            Page = page;
            Title = TITLE;
            // Initialize has to run before IsMaximizable is set, because it stores the settings
            // service that GetMainWindowBounds reads.
            Initialize(settingsService);
            IsMaximizable = false;
        }

        private void Initialize(SettingsService settingsService)
        {
            Logger?.LogInformation("Application settings: {0}", settingsService.ApplicationSettings.ToString());
            // Height has only a lower bound here; the maximum set next leaves height unbounded.
            MinimumSize = new WindowSize(WIDTH_MIN, HEIGHT_MIN, 1, 0, 0);
            MaximumSize = new WindowSize(WIDTH_MAX, int.MaxValue, 1, 0, 0);
            // The settings service must be assigned before GetMainWindowBounds, which reads it.
            m_settingsService = settingsService;
            var (position, size) = GetMainWindowBounds();
            DefaultSize = size;
            Size = DefaultSize;
            DefaultPosition = position;
            Position = DefaultPosition;
        }
    }
}
