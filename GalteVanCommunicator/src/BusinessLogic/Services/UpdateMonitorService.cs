/*
 * Keeps an available update in front of the user by checking for downloads every six hours and
 * showing the system update toast at most once every twelve hours. Two one-shot timers drive the
 * loop: the check timer calls Start, which queues CheckUpdatesAsync on Jobs, and the notification
 * timer calls ShowUpdateNotification, which hands off to SystemNotificationService. The
 * UpdateDownloaded event and power resume feed the same path. Scheduling state is read and changed
 * under m_updateLock, and suspension, disposal or shutdown stop each path at its guard.
 */
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.BusinessLogic.Execution;

namespace GalteVan.Communicator.BusinessLogic.Services;

public sealed class UpdateMonitorService : IDisposable
{
    private readonly UpdateService m_updateService;
    private readonly ApplicationTokens m_applicationTokens;
    private readonly Jobs m_jobs;
    private readonly ILogger m_logger;
    /// <summary>
    /// Guards the timestamps, the suspended and in-progress flags and every timer Change. Each
    /// Change runs after a m_disposed check under this lock, so none reaches a disposed timer.
    /// </summary>
    private readonly object m_updateLock = new();
    private readonly Timer m_updateNotificationTimer;
    private readonly SystemNotificationService m_systemNotificationService;
    private readonly Timer m_updateCheckTimer;
    /// <summary>
    /// Both timestamps start at DateTime.MinValue, so the first check and the first notification
    /// find no remaining wait and run at once.
    /// </summary>
    private DateTime m_lastUpdateNotificationUtc;
    private DateTime m_lastUpdateCheckUtc;
    private bool m_updatesSuspended;
    private bool m_updateNotificationInProgress;
    private volatile bool m_disposed;
    private volatile bool m_hasAvailableUpdate;

    private static readonly TimeSpan m_updateCheckInterval = TimeSpan.FromHours(6);
    private static readonly TimeSpan m_updateNotificationInterval = TimeSpan.FromHours(12);

    public UpdateMonitorService(
        UpdateService updateService,
        SystemNotificationService systemNotificationService,
        ApplicationTokens applicationTokens,
        Jobs jobs,
        ILogger<UpdateMonitorService> logger)
    {
        m_updateService = updateService;
        m_systemNotificationService = systemNotificationService;
        m_applicationTokens = applicationTokens;
        m_jobs = jobs;
        m_logger = logger;
        // The single-argument Timer constructor leaves both timers unscheduled. They fire only
        // after a Change call, and with an infinite period each fires once per Change.
        m_updateNotificationTimer = new Timer(_ =>
        {
            ShowUpdateNotification();
        });
        m_updateCheckTimer = new Timer(_ =>
        {
            Start();
        });
        m_updateService.UpdateDownloaded += RefreshAvailableUpdate;
    }

    public event Action? HasAvailableUpdateChanged;

    public bool HasAvailableUpdate => m_hasAvailableUpdate;

    public void Start()
    {
        lock (m_updateLock)
        {
            if (m_disposed || m_updatesSuspended || m_applicationTokens.Stopping.IsCancellationRequested)
            {
                m_logger?.LogDebug(
                    "Skipping scheduled Windows update check. Disposed={Disposed}, Suspended={Suspended}, Stopping={Stopping}",
                    m_disposed,
                    m_updatesSuspended,
                    m_applicationTokens.Stopping.IsCancellationRequested);
                return;
            }

            // Counts from the last check rather than from now. If the last check was 2 hours ago,
            // 4 hours remain and the timer is moved to that point instead of checking.
            TimeSpan remainingTime = m_updateCheckInterval - (DateTime.UtcNow - m_lastUpdateCheckUtc);

            if (remainingTime > TimeSpan.Zero)
            {
                m_logger?.LogDebug("Windows update check deferred. Remaining={Remaining}", remainingTime);
                m_updateCheckTimer.Change(remainingTime, Timeout.InfiniteTimeSpan);
                return;
            }

            // The next check is armed before the job is queued, so the six-hour cycle continues
            // even when CheckUpdatesAsync fails.
            m_lastUpdateCheckUtc = DateTime.UtcNow;
            m_updateCheckTimer.Change(m_updateCheckInterval, Timeout.InfiniteTimeSpan);
            m_logger?.LogInformation(
                "Scheduling Windows update check. NextCheckUtc={NextCheckUtc}",
                m_lastUpdateCheckUtc + m_updateCheckInterval);
            m_jobs.Add("Updates checking", Task.Run(CheckUpdatesAsync));
        }
    }

    public void Dispose()
    {
        try
        {
            lock (m_updateLock)
            {
                if (m_disposed)
                    return;

                m_disposed = true;
                m_updateNotificationTimer.Dispose();
                m_updateCheckTimer.Dispose();
                m_updateService.UpdateDownloaded -= RefreshAvailableUpdate;
            }
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, "Failed to dispose update monitor service");
        }
    }

    private async Task CheckUpdatesAsync()
    {
        try
        {
            if (m_disposed || m_applicationTokens.Stopping.IsCancellationRequested)
                return;

            // Refreshing before the download reports an update already on disk without waiting for
            // the download.
            RefreshAvailableUpdate();
            await m_updateService.DownloadUpdatesAsync(null).ConfigureAwait(false);
            ShowUpdateNotification();
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, "Failed to check for updates");
        }
    }

    private void ShowUpdateNotification(object? state = null)
    {
        lock (m_updateLock)
        {
            if (m_disposed || !m_hasAvailableUpdate || m_updatesSuspended || m_updateNotificationInProgress
                || m_applicationTokens.Stopping.IsCancellationRequested)
            {
                m_logger?.LogDebug(
                    "Skipping update notification. Ready={Ready}, Disposed={Disposed}, " +
                    "Suspended={Suspended}, InProgress={InProgress}, Stopping={Stopping}",
                    m_hasAvailableUpdate,
                    m_disposed,
                    m_updatesSuspended,
                    m_updateNotificationInProgress,
                    m_applicationTokens.Stopping.IsCancellationRequested);
                return;
            }

            // A toast accepted 3 hours ago leaves 9 hours, and the timer is moved there.
            TimeSpan remainingTime = m_updateNotificationInterval - (DateTime.UtcNow - m_lastUpdateNotificationUtc);

            if (remainingTime > TimeSpan.Zero)
            {
                m_logger?.LogDebug("Update notification deferred. Remaining={Remaining}", remainingTime);
                m_updateNotificationTimer.Change(remainingTime, Timeout.InfiniteTimeSpan);
                return;
            }

            // The system call below runs outside the lock, so this flag alone makes a second
            // caller return at the guard above instead of showing a second toast.
            m_updateNotificationInProgress = true;
        }

        bool accepted = false;

        try
        {
            // Only an accepted toast starts the twelve-hour window. After a rejected one
            // m_lastUpdateNotificationUtc is unchanged, so the next trigger, such as a download or
            // a power resume, tries again at once rather than waiting for the timer.
            accepted = m_systemNotificationService.ShowUpdateNotification();
        }
        finally
        {
            lock (m_updateLock)
            {
                m_updateNotificationInProgress = false;

                if (accepted)
                    m_lastUpdateNotificationUtc = DateTime.UtcNow;

                // The timer is rearmed for twelve hours after every attempt, accepted or not,
                // unless the service was suspended, disposed or stopped during the call.
                if (!m_disposed && !m_updatesSuspended && !m_applicationTokens.Stopping.IsCancellationRequested)
                {
                    m_updateNotificationTimer.Change(m_updateNotificationInterval, Timeout.InfiniteTimeSpan);
                    m_logger?.LogInformation(
                        "Update notification attempt finished. Accepted={Accepted}, NextAttemptUtc={NextAttemptUtc}",
                        accepted,
                        DateTime.UtcNow + m_updateNotificationInterval);
                }
            }
        }
    }

    public void OnSystemPowerStateChanged(bool isSuspended)
    {
        lock (m_updateLock)
        {
            if (m_disposed || m_applicationTokens.Stopping.IsCancellationRequested)
                return;

            // While suspended, Start and ShowUpdateNotification return early, and both timers are
            // stopped so nothing fires during sleep.
            m_updatesSuspended = isSuspended;
            m_logger?.LogInformation("Windows update monitor power state changed. Suspended={Suspended}", isSuspended);

            if (isSuspended)
            {
                m_updateNotificationTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
                m_updateCheckTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            }
        }

        // These run after the lock is released, and each takes it again. Start measures from
        // m_lastUpdateCheckUtc, so a check that fell due during sleep runs right away.
        if (!isSuspended)
        {
            Start();
            ShowUpdateNotification();
        }
    }

    /// <summary>
    /// Raises HasAvailableUpdateChanged only on a real change, so repeated refreshes with the same
    /// value stay silent.
    /// </summary>
    private void SetHasAvailableUpdate(bool value)
    {
        if (m_hasAvailableUpdate == value)
        {
            return;
        }

        m_hasAvailableUpdate = value;
        m_logger?.LogInformation("Windows update availability changed. Ready={Ready}", value);
        HasAvailableUpdateChanged?.Invoke();
        ShowUpdateNotification();
    }

    private void RefreshAvailableUpdate()
    {
        try
        {
            if (m_disposed || m_applicationTokens.Stopping.IsCancellationRequested)
            {
                return;
            }

            // Availability is only ever set to true here; a false result leaves the previous value
            // in place.
            if (m_updateService.HasDownloadedUpdate())
            {
                SetHasAvailableUpdate(true);
            }

            // Runs from UpdateDownloaded on the raising thread as well as from CheckUpdatesAsync,
            // and relies on ShowUpdateNotification taking the lock itself.
            ShowUpdateNotification();
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, "Failed to refresh available update");
        }
    }
}
