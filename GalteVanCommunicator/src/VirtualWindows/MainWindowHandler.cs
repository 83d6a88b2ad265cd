#if WINDOWS
using System;
using System.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Platform;
using Microsoft.UI.Windowing;
using GalteVan.Communicator.BusinessLogic.Helpers;
using GalteVan.Communicator.BusinessLogic.Logging;
using GalteVan.Communicator.BusinessLogic.Services;
using GalteVan.Communicator.Platforms.Windows.Helpers;

namespace GalteVan.Communicator.VirtualWindows;

/// <summary>
/// The MainWindow handler
/// </summary>
internal class MainWindowHandler : BaseWindowHandler
{
    /// <summary>
    /// Platform view
    /// </summary>
    private Microsoft.UI.Xaml.Window m_platformView;

    /// <summary>
    /// Setting service
    /// </summary>
    private SettingsService m_settingService;

    /// <summary>
    /// Change processing
    /// </summary>
    private int m_isProcessing;

    /// <summary>
    /// Last rescaled width
    /// </summary>
    private int m_lastRescaledWidth;

    /// <summary>
    /// Last rescaled height
    /// </summary>
    private int m_lastRescaledHeight;

    /// <inheritdoc />
    protected override Microsoft.UI.Xaml.Window CreatePlatformElement()
    {
        m_platformView = base.CreatePlatformElement();

        try
        {
            var logger = Services.GetService<ILogger<MainWindowHandler>>();
            m_settingService = Services.GetService<SettingsService>();

            var appWindow = m_platformView.GetAppWindow();
            appWindow.Closing += OnClosing;
            m_platformView.Closed += OnClosed;
            m_platformView.VisibilityChanged += OnVisibilityChanged;

            if (VirtualView is MainWindow vw)
            {
                // The saved bounds are applied before the presenter and tray setup; real-pixel
                // size helpers convert the stored size to physical pixels.
                appWindow.MoveAndResize(new Windows.Graphics.RectInt32(
                    (int)Math.Round(vw.Position.X), (int)Math.Round(vw.Position.Y),
                    vw.Size.GetWidthInRealPixels(), vw.Size.GetHeightInRealPixels()));
            }

            var presenter = appWindow.Presenter as OverlappedPresenter;
            // A non-overlapped presenter makes this throw; the catch logs it and the window is
            // still returned, but without tray registration.
            presenter.IsMaximizable = false;
            presenter.SetBorderAndTitleBar(true, true);

            Guid trayId;
            if (m_settingService != null)
            {
                // A missing or unparsable tray id is replaced and persisted, so the tray icon
                // keeps one identity across runs.
                if (string.IsNullOrWhiteSpace(m_settingService.ApplicationSettings.TrayId) ||
                    !Guid.TryParse(m_settingService.ApplicationSettings.TrayId, out trayId))
                {
                    trayId = Guid.NewGuid();

                    m_settingService.UpdateCommonSettings(setting =>
                        setting with
                        {
                            Application = setting.Application with
                            {
                                TrayId = trayId.ToString(),
                            }
                        });
                }
            }
            else
            {
                // Without a settings service the id cannot be stored, so a new one is generated on
                // every run.
                trayId = Guid.NewGuid();
            }

            SystemTrayHelper.AddToTray(m_platformView.GetWindowHandle(), trayId, logger);
        }
        catch (Exception ex)
        {
            UILogger.LogError(ex, "Failed to create platform element in MainWindowHandler");
        }

        return m_platformView;
    }

    /// <inheritdoc />
    protected override void OnAppWindowChanged(AppWindow sender, AppWindowChangedEventArgs args)
    {
        try
        {
            var appWindow = sender;
            var mainWindow = VirtualView as MainWindow;

            if (mainWindow is null)
            {
                return;
            }

            // The setting is read on every change, so turning it off at run time stops saving
            // immediately.
            if (!mainWindow.CanSavePosition) // Check must be here because user can change settings after start
            {
                return;
            }

            if (PlatformView is not Microsoft.UI.Xaml.Window platformView)
            {
                return;
            }

            // Only one change is handled at a time: the Move and Resize calls made below raise
            // AppWindow.Changed again, and those nested events are skipped here rather than fed
            // back into the rescale logic.
            if (Interlocked.CompareExchange(ref m_isProcessing, 1, 0) != 0)
            {
                mainWindow.Logger?.LogInformation(
                    $"Skip size change because processing is in progress, " +                    
                    $"appWindow:({appWindow.Position.X}, {appWindow.Position.Y}):{appWindow.Size.Width}x{appWindow.Size.Height}({platformView.GetDisplayDensity()})");

                return;
            }

            try
            {
                if (args.DidSizeChange || args.DidPositionChange)
                {
                    if (args.DidSizeChange)
                    {
                        var handled = false;
                        if (mainWindow.IsDpiChanged)
                        {
                            // The window's top edge is sampled at 20% and 80% of its width; if the
                            // two points fall on different displays, the window is straddling a
                            // display boundary after a DPI change.
                            const double margin = 0.2;

                            var pointX1 =
                                (int)Math.Round(mainWindow.Position.X + margin * mainWindow.Size.GetWidthInRealPixels());
                            // The trailing minus one keeps the right sample point inside the
                            // window: for X = 100 and a width of 1000, the points are 300 and 899.
                            var pointX2 =
                                (int)Math.Round(mainWindow.Position.X + (1 - margin) * mainWindow.Size.GetWidthInRealPixels()) - 1;
                            var pointY = (int)Math.Round(mainWindow.Position.Y);

                            var d1 = DisplayHelper.GetDisplayIdAtPoint(pointX1, pointY);
                            var d2 = DisplayHelper.GetDisplayIdAtPoint(pointX2, pointY);
                            
                            // Crossing is only handled outside restoring, because restoring
                            // recomputes the bounds itself in the branch below.
                            if (!mainWindow.IsRestoring && d1 != d2)
                            {
                                var displayId = mainWindow.GetDisplayId();

                                mainWindow.Logger?.LogInformation(
                                    $"Size changing on crossing displays ({d1}/{d2}), " +
                                    $"appWindow:({appWindow.Position.X}, {appWindow.Position.Y}):{appWindow.Size.Width}x{appWindow.Size.Height}({platformView.GetDisplayDensity()}/{displayId})");

                                // The flag is cleared before resizing so that the change event
                                // raised by the resize is not treated as another DPI change.
                                mainWindow.IsDpiChanged = false;
                                UpdateAppWindowOnCrossingDisplays(appWindow, mainWindow, platformView, d1, d2);
                                // The remembered rescale size is cleared so that the next plain
                                // size change is not taken for a repeated rescale on another
                                // display.
                                m_lastRescaledWidth = 0;
                                m_lastRescaledHeight = 0;
                                handled = true;
                            }
                        }

                        if (!handled &&
                            (mainWindow.IsDpiChanged || mainWindow.IsRestoring))
                        {
                            mainWindow.Logger?.LogInformation(
                                $"Size changing on dpi changed({mainWindow.IsDpiChanged}) or restoring({mainWindow.IsRestoring}), " +                                
                                $"appWindow:({appWindow.Position.X}, {appWindow.Position.Y}):{appWindow.Size.Width}x{appWindow.Size.Height}({platformView.GetDisplayDensity()})");

                            mainWindow.IsDpiChanged = false;
                            // The size the system chose for the new DPI is remembered, so that a
                            // second identical system resize arriving later can be recognised
                            // below and corrected again.
                            m_lastRescaledWidth = appWindow.Size.Width;
                            m_lastRescaledHeight = appWindow.Size.Height;

                            // During restore the window is first moved to the centre of the
                            // monitor that contains the saved position, so that the following
                            // MoveAndResize happens at that monitor's scaling.
                            if (mainWindow.IsRestoring)
                            {
                                var info =
                                    DisplayHelper.GetInfo().GetMonitorInfo(new Microsoft.Maui.Graphics.Point(mainWindow.Position.X, mainWindow.Position.Y));
                                appWindow.Move(new Windows.Graphics.PointInt32((int)info.Bounds.Center.X, (int)info.Bounds.Center.Y));
                            }

                            UpdateAppWindowOnDpiChangedOrRestoring(appWindow, mainWindow, platformView);
                        }
                        else if (!handled)
                        {
                            // A repeat is assumed only when the window comes back at exactly the
                            // last rescaled size and differs from the stored size in both width
                            // and height; any other size change is taken as the user's and clears
                            // the memory.
                            if (m_lastRescaledHeight == appWindow.Size.Height && m_lastRescaledWidth == appWindow.Size.Width &&
                                appWindow.Size.Width != mainWindow.Size.GetWidthInRealPixels() &&
                                appWindow.Size.Height != mainWindow.Size.GetHeightInRealPixels())
                            {
                                mainWindow.Logger?.LogInformation(
                                    $"Repeated size changing on dpi changed on another display, " +                                        
                                    $"appWindow:({appWindow.Position.X}, {appWindow.Position.Y}):{appWindow.Size.Width}x{appWindow.Size.Height}({platformView.GetDisplayDensity()})");

                                UpdateAppWindowOnDpiChangedOrRestoring(appWindow, mainWindow, platformView);
                            }
                            else
                            {
                                mainWindow.Logger?.LogInformation(
                                    $"Last rescaled width and height erased: {m_lastRescaledWidth}, {m_lastRescaledHeight}, " +                                    
                                    $"appWindow:({appWindow.Position.X}, {appWindow.Position.Y}):{appWindow.Size.Width}x{appWindow.Size.Height}({platformView.GetDisplayDensity()})");

                                m_lastRescaledWidth = 0;
                                m_lastRescaledHeight = 0;
                            }
                        }
                    }

                    // This line uses Logger without the null check used elsewhere, so a MainWindow
                    // with no Logger throws here and the change is neither stored nor saved.
                    mainWindow.Logger.LogInformation(
                        $"AppWindow changed: ({appWindow.Position.X}, {appWindow.Position.Y}), {appWindow.Size.Width}x{appWindow.Size.Height}/{platformView.GetDisplayDensity()}");

                    // Size is stored before position, and each is saved only when its own flag is
                    // set in the event args.
                    if (args.DidSizeChange)
                    {
                        UpdateSize(appWindow, mainWindow, platformView);
                    }

                    if (args.DidPositionChange)
                    {
                        UpdatePosition(appWindow, mainWindow, platformView);
                    }
                }
            }
            finally
            {
                // The flag is reset unconditionally so that an exception in the rescale path
                // cannot leave the handler permanently skipping every later change.
                m_isProcessing = 0;
            }
        }
        catch (Exception ex)
        {
            UILogger.LogError(ex, "Failed on app window change in main window handler");
        }
    }

    /// <summary>
    /// Update app window on crossing displays
    /// </summary>
    /// <param name="appWindow">Application window</param>
    /// <param name="mainWindow">MainWindow</param>
    /// <param name="platformView">Platform view</param>
    /// <param name="leftDisplayId">Left display id</param>
    /// <param name="rightDisplayId">Right display id</param>
    private void UpdateAppWindowOnCrossingDisplays(AppWindow appWindow, MainWindow mainWindow, Microsoft.UI.Xaml.Window platformView,
        ulong leftDisplayId, ulong rightDisplayId)
    {
        var displayId = mainWindow.GetDisplayId();
        var windowSize = mainWindow.GetMainWindowSizeForCrossingDisplays(displayId);

        // The defaults are set to the pre-resize bounds before Resize and again to the actual
        // result afterwards; SaveSize and SavePosition skip values equal to the defaults, so a
        // system-driven rescale is not written to settings as a user choice.
        mainWindow.DefaultPosition = mainWindow.Position;
        mainWindow.DefaultSize = windowSize;

        mainWindow.Logger?.LogInformation($"Resize on crossing displays ({leftDisplayId}/{rightDisplayId}), " +
                                          $"size:{windowSize.GetWidthInRealPixels()}x{windowSize.GetWidthInRealPixels()}({windowSize.Density})");

        // The crossing size is converted to pixels at the current display density, whereas the dpi
        // and restore path below uses real pixels directly.
        appWindow.Resize(new Windows.Graphics.SizeInt32(windowSize.GetWidth(platformView.GetDisplayDensity()),
            windowSize.GetHeight(platformView.GetDisplayDensity())));

        mainWindow.Logger?.LogInformation(
            $"Size changed on crossing displays  ({leftDisplayId}/{rightDisplayId}), " +
            $"appWindow:({appWindow.Position.X}, {appWindow.Position.Y}):{appWindow.Size.Width}x{appWindow.Size.Height}({platformView.GetDisplayDensity()}/{displayId})");

        mainWindow.DefaultPosition = new BusinessLogic.Models.Settings.WindowPosition(appWindow.Position.X, appWindow.Position.Y);
        mainWindow.DefaultSize = new BusinessLogic.Models.Settings.WindowSize(appWindow.Size.Width,
            appWindow.Size.Height, platformView.GetDisplayDensity(), appWindow.Position.X, appWindow.Position.Y);

        // Stored size and position are refreshed from the window after the resize; the saves
        // inside them are skipped because the window now equals the defaults.
        UpdateSize(appWindow, mainWindow, platformView);
        UpdatePosition(appWindow, mainWindow, platformView);
    }

    /// <summary>
    /// Update app window on dpi changed
    /// </summary>
    /// <param name="appWindow">Application window</param>
    /// <param name="mainWindow">MainWindow</param>
    /// <param name="platformView">Platform view</param>
    private void UpdateAppWindowOnDpiChangedOrRestoring(AppWindow appWindow, MainWindow mainWindow, Microsoft.UI.Xaml.Window platformView)
    {
        var displayId = mainWindow.GetDisplayId();
        var (position, windowSize) = mainWindow.GetMainWindowBounds();

        mainWindow.DefaultPosition = position;
        mainWindow.DefaultSize = windowSize;

        mainWindow.Logger?.LogInformation($"Move and resize on dpi changed or restoring, position:({position.X}, {position.Y}):{windowSize.GetWidthInRealPixels()}x{windowSize.GetHeightInRealPixels()}({windowSize.Density})");

        appWindow.MoveAndResize(new Windows.Graphics.RectInt32((int)Math.Round(position.X), (int)Math.Round(position.Y), 
            windowSize.GetWidthInRealPixels(), windowSize.GetHeightInRealPixels()));

        mainWindow.Logger?.LogInformation(
            $"Size changed on dpi changed or restoring, " +
            $"appWindow:({appWindow.Position.X}, {appWindow.Position.Y}):{appWindow.Size.Width}x{appWindow.Size.Height}({platformView.GetDisplayDensity()}/{displayId})");

        // The window may be clamped by the system, so the defaults are taken from the resulting
        // AppWindow bounds rather than from the requested ones.
        mainWindow.DefaultPosition = new BusinessLogic.Models.Settings.WindowPosition(appWindow.Position.X, appWindow.Position.Y);
        mainWindow.DefaultSize = new BusinessLogic.Models.Settings.WindowSize(appWindow.Size.Width, 
            appWindow.Size.Height, platformView.GetDisplayDensity(), appWindow.Position.X, appWindow.Position.Y);

        UpdateSize(appWindow, mainWindow, platformView);
        UpdatePosition(appWindow, mainWindow, platformView);
    }

    /// <summary>
    /// Update app window position
    /// </summary>
    /// <param name="appWindow">App window</param>
    /// <param name="mainWindow">Main window</param>
    /// <param name="platformView">Platform view</param>
    private void UpdatePosition(AppWindow appWindow, MainWindow mainWindow, Microsoft.UI.Xaml.Window platformView)
    {
        // Hidden windows, which includes a window minimized to the tray, neither update the stored
        // position nor save it.
        if (appWindow.IsVisible)
        {
            var presenter = appWindow?.Presenter as OverlappedPresenter;
            // Only the restored state updates the model and the settings, so coordinates reported
            // while minimized or maximized never replace the user's normal bounds.
            if (presenter is not null && presenter.State == OverlappedPresenterState.Restored)
            {
                var position = appWindow.Position;

                if (mainWindow.Position.X != position.X || mainWindow.Position.Y != position.Y)
                {
                    mainWindow.Position = new BusinessLogic.Models.Settings.WindowPosition(position.X, position.Y);
                }

                SavePosition();
            }
        }
    }

    /// <summary>
    /// Update app window size
    /// </summary>
    /// <param name="appWindow">App window</param>
    /// <param name="mainWindow">Main window</param>
    /// <param name="platformView">Platform view</param>
    private void UpdateSize(AppWindow appWindow, MainWindow mainWindow, Microsoft.UI.Xaml.Window platformView)
    {
        if (appWindow.IsVisible)
        {
            var presenter = appWindow?.Presenter as OverlappedPresenter;
            if (presenter is not null && presenter.State == OverlappedPresenterState.Restored)
            {
                var apSize = appWindow.Size;
                var dpi = platformView.GetDisplayDensity();

                // The comparison is made at the current density, so a stored size that scales to
                // the same pixel count is not replaced.
                if (mainWindow.Size.GetWidth(dpi) != apSize.Width ||
                    mainWindow.Size.GetHeight(dpi) != apSize.Height)
                {
                    mainWindow.Size = new BusinessLogic.Models.Settings.WindowSize(
                        apSize.Width, apSize.Height, dpi, appWindow.Position.X, appWindow.Position.Y);
                }

                SaveSize();
            }
        }
    }

    /// <summary>
    /// Visibility changed
    /// </summary>
    /// <param name="sender">Event sender</param>
    /// <param name="args">Event args</param>
    private void OnVisibilityChanged(object sender, Microsoft.UI.Xaml.WindowVisibilityChangedEventArgs args)
    {
        try
        {
            if (m_platformView is null)
            {
                return;
            }

            var presenter = m_platformView.AppWindow?.Presenter as OverlappedPresenter;
            // Minimizing hides the window entirely, which removes it from the taskbar; only the
            // tray icon remains. A null presenter throws here and is caught below.
            if (!args.Visible && presenter.State == OverlappedPresenterState.Minimized)
            {
                OnMinimized();
            }
        }
        catch (Exception ex)
        {
            UILogger.LogError(ex, "Failed on visibility changed in MainWindowHandler");
        }
    }

    /// <summary>
    /// Closing
    /// </summary>
    /// <param name="sender">Event sender</param>
    /// <param name="args">Event args</param>
    private void OnClosing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        try
        {
            // If user clicks on close button in the title bar, 
            // we need to minimize the window and hide it from the taskbar.
            if (sender.Presenter is OverlappedPresenter presenter)
            {
                // Closing is always cancelled, so the window is only minimized, and
                // OnVisibilityChanged then hides it; the window never closes through the title
                // bar.
                presenter.Minimize();
            }

            args.Cancel = true;
        }
        catch (Exception ex)
        {
            UILogger.LogError(ex, "Failed on closing in MainWindowHandler");
        }
    }

    /// <summary>
    /// Closed
    /// </summary>
    /// <param name="sender">Event sender</param>
    /// <param name="args">Event args</param>
    private void OnClosed(object sender, Microsoft.UI.Xaml.WindowEventArgs args)
    {
        try
        {
            var nativeWindow = m_platformView;
            if (nativeWindow is null)
            {
                return;
            }

            // The tray icon is registered with this window handle, so it is removed with the same
            // handle.
            SystemTrayHelper.RemoveFromTray(nativeWindow.GetWindowHandle());
        }
        catch (Exception ex)
        {
            UILogger.LogError(ex, "Failed on closed in MainWindowHandler");
        }
    }

    /// <summary>
    /// On minimized
    /// </summary>
    private void OnMinimized()
    {
        var nativeWindow = m_platformView;
        if (nativeWindow is null)
        {
            return;
        }

        var appWindow = nativeWindow.AppWindow;
        appWindow.Hide();
    }

    /// <summary>
    /// Save size
    /// </summary>
    private void SaveSize()
    {
        if (VirtualView is not MainWindow mainWindow)
        {
            return;
        }

        if (!mainWindow.CanSavePosition) // Check must be here because user can change settings after start
        {
            return;
        }

        if (PlatformView is not Microsoft.UI.Xaml.Window platformView)
        {
            return;
        }

        var appWindow = platformView.AppWindow;
        if (appWindow is null)
        {
            return;
        }

        // This assumes the settings service was resolved; if it was not, this throws and the
        // exception propagates to the caller's handler.
        var appSettings = m_settingService.ApplicationSettings;

        var width = appWindow.Size.Width;
        var height = appWindow.Size.Height;
        var density = platformView.GetDisplayDensity();

        // The first try to save size without cross-display and different dpi changes
        if (width != mainWindow.DefaultSize.GetWidth(density) || height != mainWindow.DefaultSize.GetHeight(density))
        {
            // The second try to save size without cross-display and different dpi changes
            if (!appSettings.MainWindowSize.HasValue ||
                (appSettings.MainWindowSize.Value.GetWidth(density) != width || appSettings.MainWindowSize.Value.GetHeight(density) != height))
            {
                mainWindow.Logger?.LogInformation($"Save main window size to settings: {width}x{height}({density}), Default: {mainWindow.DefaultSize.ToString()}, {mainWindow.DefaultSize.GetWidth(density)}x{mainWindow.DefaultSize.GetHeight(density)})");

                m_settingService.UpdateCommonSettings(settings =>
                {
                    var newSettings = settings with
                    {
                        Application = settings.Application with
                        {
                            MainWindowSize = new BusinessLogic.Models.Settings.WindowSize(width, height, density, 
                                appWindow.Position.X, appWindow.Position.Y),
                        }
                    };
                    
                    mainWindow.Logger?.LogDebug(
                        $"Saving main window size: width={width}, height={height}, density={density}");
                    
                    return newSettings;
                });
            }
        }
    }

    /// <summary>
    /// Save position
    /// </summary>
    private void SavePosition()
    {
        if (VirtualView is not MainWindow mainWindow)
        {
            return;
        }

        if (!mainWindow.CanSavePosition) // Check must be here because user can change settings after start
        {
            return;
        }

        if (PlatformView is not Microsoft.UI.Xaml.Window platformView)
        {
            return;
        }

        var appWindow = platformView.AppWindow;
        if (appWindow is null)
        {
            return;
        }

        var position = appWindow.Position;
        var x = position.X;
        var y = position.Y;

        var appSettings = m_settingService.ApplicationSettings;

        // The first try to save position without cross-display and different dpi changes
        if (x != mainWindow.DefaultPosition.X || y != mainWindow.DefaultPosition.Y)
        {
            // The second try to save position without cross-display and different dpi changes
            if (!appSettings.MainWindowPosition.HasValue ||
                (appSettings.MainWindowPosition.Value.X != x || appSettings.MainWindowPosition.Value.Y != y))
            {
                mainWindow.Logger?.LogInformation($"Save main window position to settings: ({x}, {y}), Default: ({mainWindow.DefaultPosition.ToString()}");

                m_settingService.UpdateCommonSettings(settings =>
                {
                    var newSettings = settings with
                    {
                        Application = settings.Application with
                        {
                            MainWindowPosition = new BusinessLogic.Models.Settings.WindowPosition(x, y),
                        }
                    };
                    
                    mainWindow.Logger?.LogDebug(
                        $"Saving main window position: realX={x}, realY={y}");
                    
                    return newSettings;
                });
            }
        }
    }
}
#endif
