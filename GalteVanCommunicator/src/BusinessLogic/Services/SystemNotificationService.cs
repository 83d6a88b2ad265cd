using Microsoft.Extensions.Logging;
using Microsoft.Maui.ApplicationModel;
#if WINDOWS
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;
#endif
using SkiaSharp;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Extensions;
using GalteVan.Communicator.BusinessLogic.Helpers;
using GalteVan.Communicator.Controls.Converters;
#if WINDOWS
using GalteVan.Communicator.Pages;
using GalteVan.Communicator.Platforms.Windows.VirtualWindows;
#endif

namespace GalteVan.Communicator.BusinessLogic.Services;

/// <summary>
/// Registers the process as a Windows app notification sender and shows the update toast. All state
/// changes go through m_notificationLock, so Initialize, ShowUpdateNotification and Dispose never
/// interleave.
/// </summary>
public sealed class SystemNotificationService : IDisposable
{
    private const int SENDER_ICON_SIZE = 16;
    private const int LOGO_SIZE = 60;
    private const int LOGO_ICON_SIZE = 45;
    private const int LOGO_CORNER_RADIUS = 14;

#if WINDOWS
    private AppNotificationManager? m_manager;
    private readonly PageNavigator m_pageNavigator;
#endif
    private readonly CancellationToken m_stopping;
    private readonly ILogger m_logger;
    private readonly object m_notificationLock = new();
    private volatile bool m_disposed;
    private bool m_registered;
    private Uri? m_logo;

    public SystemNotificationService(
        ApplicationTokens applicationTokens,
#if WINDOWS
        PageNavigator pageNavigator,
#endif
        ILogger<SystemNotificationService> logger)
    {
        m_stopping = applicationTokens.Stopping;
#if WINDOWS
        m_pageNavigator = pageNavigator;
#endif
        m_logger = logger;
    }

    public void Initialize()
    {
        lock (m_notificationLock)
        {
            // Initialize can be called repeatedly. It does nothing once registered, after disposal
            // or during shutdown.
            if (m_disposed || m_registered || m_stopping.IsCancellationRequested)
                return;

            try
            {
                m_logger?.LogInformation("Registering Windows app notifications");

                // On an unsupported system m_registered stays false, so every later
                // ShowUpdateNotification call returns false.
#if WINDOWS
                if (!AppNotificationManager.IsSupported())
#endif
                {
                    m_logger?.LogWarning("Windows app notifications are not supported");
                    return;
                }
#if WINDOWS

                m_manager = AppNotificationManager.Default;
                // The icon is rendered at physical pixel size for the main monitor. At a scale of
                // 1.5, 16 becomes 24 and the file is notification_sender_24.png.
                int senderIconSize = (int)Math.Round(SENDER_ICON_SIZE * DisplayHelper.GetInfo().MainMonitor.Scale);
                string senderIconPath = Path.Combine(DirectoryHelper.AppDataDirectory, $"notification_sender_{senderIconSize}.png");
                byte[] senderIconBytes = SvgConverter.GetBytes("galtevan.svg", senderIconSize, senderIconSize);

                if (senderIconBytes == null)
                    throw new InvalidOperationException("Failed to convert galtevan.svg for Windows notifications");

                // The PNG must be on disk before Register, because Windows reads the icon from the
                // file URI passed there.
                File.WriteAllBytes(senderIconPath, senderIconBytes);

                // The click handler is attached before Register so a click that arrives during
                // registration is not lost.
                m_manager.NotificationInvoked += OnNotificationInvoked;
                m_manager.Register("GalteVan", new Uri(senderIconPath));
                m_registered = true;
                m_logger?.LogInformation("Windows app notifications registered. Setting={Setting}", m_manager.Setting);
#endif
            }
            catch (Exception ex)
            {
#if WINDOWS
                // Detaches the handler on failure so a later Initialize retry does not subscribe
                // it twice.
                if (m_manager is not null)
                    m_manager.NotificationInvoked -= OnNotificationInvoked;
#endif

                m_logger?.LogWarning(ex, "Failed to register Windows app notifications");
            }
        }
    }

    public bool ShowUpdateNotification()
    {
        lock (m_notificationLock)
        {
            if (m_disposed || !m_registered || m_stopping.IsCancellationRequested)
            {
                m_logger?.LogWarning(
                    "Cannot show update notification. Registered={Registered}, Disposed={Disposed}, Stopping={Stopping}",
                    m_registered,
                    m_disposed,
                    m_stopping.IsCancellationRequested);
                return false;
            }

            try
            {
#if WINDOWS
                // m_manager is non-null here because m_registered is only set after m_manager is
                // assigned.
                m_logger?.LogInformation("Showing Windows update notification. Setting={Setting}", m_manager.Setting);
                AppNotification notification = new AppNotificationBuilder()
                    .AddArgument("action", "update")
                    .AddText("Get the latest version")
                    .AddText("Update the app for new features")
                    .SetAppLogoOverride(GetLogo())
                    .BuildNotification();
                // The fixed Tag and Group make each new update toast replace the previous one
                // rather than stacking up.
                notification.Tag = "update";
                notification.Group = "updates";
                m_manager.Show(notification);

                // Show does not throw when notifications are turned off. An Id of zero means
                // Windows dropped the toast, so the caller does not count it as shown.
                if (notification.Id != 0)
                {
                    m_logger?.LogInformation("Windows accepted update notification. NotificationId={NotificationId}", notification.Id);
                    return true;
                }

                m_logger?.LogWarning("Windows did not accept the update notification. Setting={Setting}", m_manager.Setting);
#endif
            }
            catch (Exception ex)
            {
                m_logger?.LogWarning(ex, "Failed to show the update notification");
            }

            return false;
        }
    }

    /// <summary>
    /// Builds the toast logo, a white rounded square with the icon centred in it. The result is
    /// cached in memory per pixel size, and the file is rewritten when the monitor scale changes.
    /// </summary>
    private Uri GetLogo()
    {
        int logoSize = (int)Math.Round(LOGO_SIZE * DisplayHelper.GetInfo().MainMonitor.Scale);
        string logoPath = Path.Combine(DirectoryHelper.AppDataDirectory, $"notification_update_{logoSize}.png");

        // Comparing against the path for the current size detects a scale change without keeping
        // the scale itself.
        if (m_logo?.LocalPath == logoPath)
            return m_logo;

        // Keeps the icon at 45/60 of the logo. For a 90 px logo the icon is 68 px, since 67.5
        // rounds to even 68.
        int iconSize = (int)Math.Round(logoSize * LOGO_ICON_SIZE / (double)LOGO_SIZE);
        byte[] iconBytes = SvgConverter.GetBytes("galtevan_about.svg", iconSize, iconSize);

        if (iconBytes == null)
            throw new InvalidOperationException("Failed to convert galtevan_about.svg for Windows notifications");

        using SKBitmap icon = SKBitmap.Decode(iconBytes);
        using SKBitmap logo = new(logoSize, logoSize, false);
        using SKCanvas canvas = new(logo);
        using SKPaint background = new() { Color = SKColors.White, IsAntialias = true };

        canvas.Clear(SKColors.Transparent);
        // The corner radius scales with the same ratio, so a 90 px logo gets a radius of 21.
        float radius = logoSize * LOGO_CORNER_RADIUS / (float)LOGO_SIZE;
        canvas.DrawRoundRect(new SKRect(0, 0, logoSize, logoSize), radius, radius, background);

        // For a 90 px logo and a 68 px icon the offset is 11, which leaves equal margins on every
        // side.
        float offset = (logoSize - iconSize) / 2f;
        canvas.DrawBitmap(icon, offset, offset);

        using SKImage image = SKImage.FromBitmap(logo);
        using SKData data = image.Encode(SKEncodedImageFormat.Png, 100);
        File.WriteAllBytes(logoPath, data.ToArray());

        return m_logo = new Uri(logoPath);
    }

#if WINDOWS
    /// <summary>
    /// This runs on a notification callback thread, not the UI thread, so the UI work is marshalled
    /// through MainThread.
    /// </summary>
    private void OnNotificationInvoked(AppNotificationManager sender, AppNotificationActivatedEventArgs args)
    {
        if (m_disposed || m_stopping.IsCancellationRequested)
            return;

        // Only toasts built with action=update open About, and any other argument set is ignored.
        if (!args.Arguments.TryGetValue("action", out string? action) || action != "update")
            return;

        try
        {
            m_logger?.LogInformation("Windows update notification clicked");
            MainThread.BeginInvokeOnMainThread(OpenAbout);
        }
        catch (Exception ex)
        {
            m_logger?.LogWarning(ex, "Failed to dispatch the update notification click");
        }
    }

    /// <summary>
    /// Brings the main window forward first so the About page is visible and not behind other
    /// windows.
    /// </summary>
    private void OpenAbout()
    {
        // This check is repeated because disposal or shutdown can happen between the click and the
        // main thread dispatch.
        if (m_disposed || m_stopping.IsCancellationRequested)
            return;

        try
        {
            if ((Microsoft.Maui.Controls.Application.Current?.GetMainWindow()?.Handler?.PlatformView) is Microsoft.UI.Xaml.Window window)
                WindowMessageReceiver.ShowWindow(window);

            m_pageNavigator.OpenAbout();
            m_logger?.LogInformation("Opened About from Windows update notification");
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, "Failed to open About from the update notification");
        }
    }
#endif

    public void Dispose()
    {
        lock (m_notificationLock)
        {
            if (m_disposed)
                return;

            // The flags are set before Unregister so that concurrent callers see the service as
            // gone even if Unregister throws.
            m_disposed = true;
            m_registered = false;
#if WINDOWS
            if (m_manager is null)
                return;

            try
            {
                m_manager.Unregister();
            }
            catch (Exception ex)
            {
                m_logger?.LogWarning(ex, "Failed to unregister Windows app notifications");
            }
            finally
            {
                // The handler is detached in finally so it goes away even when Unregister fails.
                m_manager.NotificationInvoked -= OnNotificationInvoked;
            }
#endif
        }
    }
}
