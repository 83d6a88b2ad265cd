/*
 * Drives a small notification window that shows the newest missed calls and events, each capped at
 * three rows plus one overflow row. Service callbacks only enqueue work and release a semaphore.
 * Two long-running loops drain those queues under a shared lock into an event list and a sorted
 * missed-call map, then schedule UpdateVisibilityAsync, which rebuilds the rows and shows or hides
 * the window. Showing starts a 20-second auto-close, and closing starts a 10-second mute during
 * which updates are held back and replayed once the mute ends. Background tasks are handed to Jobs
 * under a name instead of being awaited.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Windows.Input;
using MAUI = Microsoft.Maui.Controls;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Graphics;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Helpers;
using GalteVan.Communicator.BusinessLogic.Logging;
using GalteVan.Communicator.BusinessLogic.Models.CallsJournal;
using GalteVan.Communicator.BusinessLogic.Models.Events;
using GalteVan.Communicator.BusinessLogic.Models.Settings;
using GalteVan.Communicator.BusinessLogic.Services;
using GalteVan.Communicator.Controls.CallsJournal;
using GalteVan.Communicator.Controls.Events;
using GalteVan.Communicator.Controls.Notifications;
using GalteVan.Communicator.Controls.Primitives.RangeObservable;
using GalteVan.Communicator.Controls.Tabs;

namespace GalteVan.Communicator.Pages;

public class NotificationsPageViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Auto-close delay in milliseconds: 20 000 ms after the window was last filled,
    /// CloseAfterTimeoutAsync hides it.
    /// </summary>
    private const int CLOSE_TIMEOUT = 1000 * 20;
    /// <summary>
    /// Mute length in milliseconds: for 10 000 ms after a close, UpdateVisibilityAsync only records
    /// that an update was held back and does not reopen the window.
    /// </summary>
    private const int MUTE_TIMEOUT = 1000 * 10;
    /// <summary>
    /// Most event rows shown; any further events collapse into one "more..." row.
    /// </summary>
    private const byte EVENTS_MAX_COUNT = 3;
    /// <summary>
    /// Most missed-call rows shown; any further ones collapse into one "other missed calls..." row.
    /// </summary>
    private const byte MISSED_CALLS_MAX_COUNT = 3;

    private readonly ApplicationTokens m_applicationTokens;
    private readonly CallsJournalService m_callsJournalService;
    private readonly EventsService m_eventsService;
    private readonly ILogger m_logger;
    private readonly SettingsService m_settingsService;
    private readonly TabsViewModel m_tabsViewModel;
    private readonly Jobs m_jobs;
    private readonly CallsJournalViewModel m_callsJournalViewModel;

    /// <summary>
    /// Holds batches from EventsReceived and from the subscription backlog; each enqueue is paired
    /// with a Release so the queue loop wakes and drains everything present.
    /// </summary>
    private readonly ConcurrentQueue<IReadOnlyList<EventItem>> m_eventsQueue;
    /// <summary>
    /// Starts at one, so the loop's first wait passes at once and runs a pass even when nothing has
    /// been queued yet.
    /// </summary>
    private readonly SemaphoreSlim m_eventsQueueSemaphore;
    /// <summary>
    /// Linked to application stopping, so either shutdown or an unsubscribe ends the events loop;
    /// UpdateEventsSubscriptionAsync cancels and replaces it on each resubscribe.
    /// </summary>
    private CancellationTokenSource m_eventsQueueStopToken;
    /// <summary>
    /// Holds missed calls that are already filtered and ordered by TimeReg, waiting for
    /// ProcessCallJournalItemsQueueAsync.
    /// </summary>
    private readonly ConcurrentQueue<CallsJournalItem> m_callJournalItemsQueue;
    private readonly SemaphoreSlim m_callJournalItemsQueueSemaphore;

    /// <summary>
    /// Current events, newest first, with at most one entry per ModuleId and RecordId pair; guarded
    /// by m_lock.
    /// </summary>
    private readonly List<EventItem> m_eventItems;
    /// <summary>
    /// Missed calls keyed by Id; ascending key order lets TakeLast pick the highest Ids, and TryAdd
    /// ignores an Id that is already present.
    /// </summary>
    private readonly SortedDictionary<long, CallsJournalItem> m_missedCalls;
    /// <summary>
    /// Guards m_eventItems, m_missedCalls and the subscription switch in
    /// UpdateEventsSubscriptionAsync.
    /// </summary>
    private readonly object m_lock;

    /// <summary>
    /// Time of the last fill; CloseAfterTimeoutAsync compares against it so that only the timer
    /// started by the latest fill can close the window.
    /// </summary>
    private DateTime m_openedAt;
    /// <summary>
    /// Time of the last close; it starts at DateTime.MinValue, so the first update is never muted.
    /// </summary>
    private DateTime m_closedAt;
    /// <summary>
    /// Set when an update arrives during the mute; OpenAfterMuteTimeoutAsync replays the update
    /// only if it is set, and a successful fill clears it.
    /// </summary>
    private bool m_openAfterMute;

    private bool m_isVisible;

    private WindowPosition m_windowPosition;

    /// <summary>
    /// True while the events handlers are attached; read and written only under m_lock.
    /// </summary>
    private bool m_isSubscribedOnEvents;

    public NotificationsPageViewModel(
        ApplicationTokens applicationTokens,
        CallsJournalService callsJournalService,
        EventsService eventsService,
        ILogger<NotificationsPageViewModel> logger,
        ILoggerFactory loggerFactory,
        SettingsService settingsService,
        TabsViewModel tabsViewModel,
        CallsJournalViewModel callsJournalViewModel,
        Jobs jobs)
    {
        m_applicationTokens = applicationTokens;
        m_callsJournalService = callsJournalService;
        m_eventsService = eventsService;
        m_jobs = jobs;
        m_logger = logger;
        m_settingsService = settingsService;
        m_tabsViewModel = tabsViewModel;
        m_callsJournalViewModel = callsJournalViewModel;

        m_lock = new object();

        m_eventsQueue = new();
        m_eventsQueueSemaphore = new(initialCount: 1);
        m_eventsQueueStopToken = CancellationTokenSource.CreateLinkedTokenSource(m_applicationTokens.Stopping);
        m_callJournalItemsQueue = new();
        m_callJournalItemsQueueSemaphore = new(initialCount: 1);

        m_eventItems = [];
        m_missedCalls = [];

        CloseCommand = new MAUI.Command(CloseWindow);
        NotificationItems = [];
        // The page shows a single group; UpdateVisibilityAsync always refills this first entry.
        var defaultGroup = new EventsGroupViewModel(NotificationItems.SynchronizationRoot);
        NotificationItems.Add(defaultGroup);

        LoggerFactory = loggerFactory;

        // The window starts 40 high; the 160 height is used only to compute the position, together
        // with the saved position.
        MaximumWindowWidth = 372;
        var height = 40;
        var maximumHeight = 160;

        InitialWindowSize = new WindowSize(MaximumWindowWidth, height, 1, 0, 0);
        var maximumWindowSize = new WindowSize(MaximumWindowWidth, maximumHeight, 1, 0, 0);

        WindowPosition = PositionHelper.GetTopWindowPosition(maximumWindowSize, m_settingsService.ApplicationSettings.NotificationsWindowPosition);

        // Each settings change reruns UpdateEventsSubscriptionAsync so the events subscription
        // follows the notifications setting.
        m_settingsService.CommonSettingsUpdated += OnCommonSettingsUpdated;

        // Both tasks start inside the constructor, and each moves off the main thread before doing
        // its work.
        m_jobs.Add(nameof(NotificationsPageViewModel) + "." + nameof(UpdateEventsSubscriptionAsync) + ".ctr", UpdateEventsSubscriptionAsync());
        m_jobs.Add(nameof(NotificationsPageViewModel) + "." + nameof(InitializeCallsJournalSubscriptionAsync) + ".ctr", InitializeCallsJournalSubscriptionAsync());
    }

    public event PropertyChangedEventHandler PropertyChanged;

    public bool IsVisible
    {
        get
        {
            return m_isVisible;
        }
        set
        {
            // PropertyChanged is raised only on a real change; UpdateVisibilityAsync and
            // CloseWindowAsync leave the main thread before setting this, so handlers are called
            // from a background thread.
            if (m_isVisible != value)
            {
                m_isVisible = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsVisible)));
            }
        }
    }
    public ICommand CloseCommand { get; }
    public RangeObservableCollection<EventsGroupViewModel> NotificationItems { get; }

    public WindowSize InitialWindowSize { get; }
    public WindowPosition WindowPosition
    {
        get => m_windowPosition;
        set
        {
            // Only X and Y decide whether the position changed.
            if (m_windowPosition.X != value.X || m_windowPosition.Y != value.Y)
            {
                m_windowPosition = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(WindowPosition)));
            }
        }
    }
    public int MaximumWindowWidth { get; private set; }
    public ILoggerFactory LoggerFactory { get; }

    public Jobs Jobs => m_jobs;

    /// <summary>
    /// Persists the current position by copying the settings records with only
    /// NotificationsWindowPosition replaced.
    /// </summary>
    public void SavePosition()
    {
        m_logger?.LogDebug("Saving notifications window position: {0}", WindowPosition);

        m_settingsService.UpdateCommonSettings(settings => settings with
        {
            Application = settings.Application with { NotificationsWindowPosition = WindowPosition }
        });
    }

    /// <summary>
    /// Detaches every handler first so no new work is enqueued, then releases the synchronization
    /// objects; a loop whose next wait hits a disposed semaphore ends through its
    /// ObjectDisposedException branch.
    /// </summary>
    public void Dispose()
    {
        m_callsJournalService.CallsUpdated -= OnCallsUpdated;
        m_callsJournalService.LastViewTimeUpdated -= OnLastViewTimeUpdated;
        m_eventsService.EventsReceived -= OnEventsReceived;
        m_eventsService.NewWasReset -= OnNewWasReset;
        m_settingsService.CommonSettingsUpdated -= OnCommonSettingsUpdated;

        // Takes one count if one becomes available within 500 ms and ignores whether it did, so
        // disposal blocks the caller for at most that long.
        m_eventsQueueSemaphore.Wait(500);
        m_eventsQueueSemaphore.Dispose();
        m_eventsQueueStopToken?.Dispose();
        m_callJournalItemsQueueSemaphore.Dispose();
    }

    /// <summary>
    /// The raising thread only enqueues and signals, leaving the processing to the queue loop;
    /// batches are dropped while notifications are set to None.
    /// </summary>
    private void OnEventsReceived(EventItem[] eventItems)
    {
        m_logger?.LogDebug("Initializing {0} items in notification page view model", eventItems.Length);

        if (m_settingsService.EventsSettings.Notifications != NotificationsType.None)
        {
            m_eventsQueue.Enqueue(eventItems);
            m_eventsQueueSemaphore.Release();
        }
    }

    private void OnCallsUpdated(CallsJournalItem[] items)
    {
        ProcessNewCalls(items);
    }

    /// <summary>
    /// Shared by the live handler and the initial load. It releases the semaphore once per call
    /// even when no missed call passed the filter, and that empty pass still triggers a visibility
    /// update.
    /// </summary>
    private void ProcessNewCalls(IReadOnlyList<CallsJournalItem> items)
    {
        try
        {
            IReadOnlyList<CallsJournalItem> missedCalls = m_callsJournalService.FilterMissedCalls(items);
            // Ordering by TimeReg keeps the queue chronological; the map later orders entries by
            // Id.
            foreach (CallsJournalItem item in missedCalls.OrderBy(c => c.TimeReg))
            {
                m_callJournalItemsQueue.Enqueue(item);
            }
            m_callJournalItemsQueueSemaphore.Release();
        }
        catch (Exception exception)
        {
            m_logger?.LogError(exception, "Error processing new calls in notification page view model");
        }
    }

    /// <summary>
    /// Clears the shown events and refreshes, which hides the window unless missed calls remain.
    /// </summary>
    private void OnNewWasReset()
    {
        m_jobs.Add(nameof(NotificationsPageViewModel) + "." + nameof(OnNewWasReset), ResetEventsAsync());
    }

    private async Task ResetEventsAsync()
    {
        // ForceYielding without continuing on the captured context resumes on the thread pool, so
        // the lock and the refresh never run on the main thread.
        if (MainThread.IsMainThread)
        {
            await Task.CompletedTask.ConfigureAwait(ConfigureAwaitOptions.ForceYielding);
        }

        try
        {
            lock (m_lock)
            {
                m_eventItems.Clear();
            }
            await UpdateVisibilityAsync().ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            m_logger?.LogError(exception, "Error while resetting new items: " + exception.Message);
        }
    }

    /// <summary>
    /// Viewing the calls journal clears all missed-call rows; the time value passed in is not used.
    /// </summary>
    private void OnLastViewTimeUpdated(DateTime lastViewTime)
    {
        m_jobs.Add(nameof(NotificationsPageViewModel) + "." + nameof(OnLastViewTimeUpdated), ResetMissedCallsAsync());
    }

    private async Task ResetMissedCallsAsync()
    {
        if (MainThread.IsMainThread)
        {
            await Task.CompletedTask.ConfigureAwait(ConfigureAwaitOptions.ForceYielding);
        }

        try
        {
            lock (m_lock)
            {
                m_missedCalls.Clear();
            }
            await UpdateVisibilityAsync().ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            m_logger?.LogError(exception, "Error while resetting new items: " + exception.Message);
        }
    }

    /// <summary>
    /// Loops until its stop token fires: it waits for a signal, drains every queued batch, then
    /// schedules one visibility update for that wake.
    /// </summary>
    private async Task ProcessEventsQueueAsync()
    {
        m_logger?.LogDebug("Processing events queue in notification page view model started.");
        CancellationToken stopToken = m_eventsQueueStopToken.Token;

        while (!stopToken.IsCancellationRequested)
        {
            try
            {
                // Cancellation or a disposed semaphore ends the loop; any other failure is logged
                // and the drain still runs.
                await m_eventsQueueSemaphore.WaitAsync(stopToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (Exception exception)
            {
                m_logger?.LogError(exception, "Failed waiting semaphore for events queue in notification page view model");
            }

            try
            {
                while (m_eventsQueue.TryDequeue(out IReadOnlyList<EventItem> items))
                {
                    lock (m_lock)
                    {
                        foreach (EventItem item in items)
                        {
                            // The break leaves only this batch; later batches are still dequeued,
                            // and each stops at its first item, so after cancellation the queue is
                            // emptied without being applied.
                            if (stopToken.IsCancellationRequested)
                            {
                                break;
                            }

                            // An update to a record already shown replaces it: the old entry is
                            // removed and the new one goes to the front, unless it marks a
                            // deletion, which only removes. Example: list [B, A], an update of A
                            // gives [A', B], then a deletion of B gives [A'].
                            EventItem existingEventItem = m_eventItems.FirstOrDefault(i => i.ModuleId == item.ModuleId && i.RecordId == item.RecordId);
                            if (existingEventItem != null)
                            {
                                m_eventItems.Remove(existingEventItem);
                            }

                            if (!item.IsDeleted)
                            {
                                m_eventItems.Insert(0, item);
                            }
                        }
                    }
                }
                // Scheduled after the lock is released, and even when the pass drained nothing.
                m_jobs.Add(nameof(NotificationsPageViewModel) + "." + nameof(ProcessEventsQueueAsync), UpdateVisibilityAsync());
            }
            catch (Exception exception)
            {
                m_logger?.LogError(exception, "Failed to process events queue in notification page view model");
            }
        }
        m_logger?.LogDebug("Processing events queue in notification page view model stopped.");
    }

    private async Task ProcessCallJournalItemsQueueAsync()
    {
        m_logger?.LogDebug("Processing call journal items queue in notification page view model started.");
        // Unlike the events loop, this one stops only with the application, since the calls
        // subscription is never dropped.
        CancellationToken stopToken = m_applicationTokens.Stopping;

        while (!stopToken.IsCancellationRequested)
        {
            try
            {
                await m_callJournalItemsQueueSemaphore.WaitAsync(stopToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (Exception exception)
            {
                m_logger?.LogError(exception, "Failed waiting semaphore for call journal items queue in notification page view model");
            }

            try
            {
                lock (m_lock)
                {
                    while (m_callJournalItemsQueue.TryDequeue(out CallsJournalItem item))
                    {
                        // A break here leaves the rest of the queue in place.
                        if (stopToken.IsCancellationRequested)
                        {
                            break;
                        }
                        // An Id already in the map keeps its first entry, so a repeated report of
                        // the same missed call adds no row.
                        m_missedCalls.TryAdd(item.Id, item);
                    }
                }
                m_jobs.Add(nameof(NotificationsPageViewModel) + "." + nameof(ProcessCallJournalItemsQueueAsync), UpdateVisibilityAsync());
            }
            catch (Exception exception)
            {
                m_logger?.LogError(exception, "Failed to process call journal items queue in notification page view model");
            }
        }
        m_logger?.LogDebug("Processing call journal items queue in notification page view model stopped.");
    }

    /// <summary>
    /// Rebuilds the rows from a snapshot taken under the lock. During the mute it only sets
    /// m_openAfterMute; otherwise it shows the window and arms the auto-close, or closes when there
    /// is nothing to show.
    /// </summary>
    private async Task UpdateVisibilityAsync()
    {
        if (MainThread.IsMainThread)
        {
            await Task.CompletedTask.ConfigureAwait(ConfigureAwaitOptions.ForceYielding);
        }

        m_logger?.LogDebug("Updating visibility in notification page view model started.");

        try
        {
            // Example: closed at t = 0 s, an update at t = 4 s is held back, while one at t = 11 s
            // goes through.
            if (DateTime.Now - m_closedAt < TimeSpan.FromMilliseconds(MUTE_TIMEOUT))
            {
                m_openAfterMute = true;
            }
            else
            {
                List<NotificationItemViewModel> notificationItemViewModels = [];

                lock (m_lock)
                {
                    // With missed Ids 1 to 5, TakeLast yields 3, 4, 5, and inserting each at index
                    // 0 gives 5, 4, 3, so the highest Id is on top and the overflow row follows.
                    foreach (KeyValuePair<long, CallsJournalItem> entry in m_missedCalls.TakeLast(MISSED_CALLS_MAX_COUNT))
                    {
                        CallsJournalItemInfo info = m_callsJournalService.GetCallsJournalItemInfo(entry.Value);
                        notificationItemViewModels.Insert(0, new NotificationItemViewModel(entry.Value, info.Title, OnMissedCallsClicked));
                    }

                    if (m_missedCalls.Count > MISSED_CALLS_MAX_COUNT)
                    {
                        notificationItemViewModels.Add(new NotificationItemViewModel("other missed calls...", OnMissedCallsClicked));
                    }

                    // Events come after the calls and are already stored newest first, so Take
                    // keeps the three newest.
                    IEnumerable<NotificationItemViewModel> events = m_eventItems
                        .Take(EVENTS_MAX_COUNT)
                        .Select(i => new NotificationItemViewModel(i, OnEventItemClicked));
                    notificationItemViewModels.AddRange(events);

                    if (m_eventItems.Count > EVENTS_MAX_COUNT)
                    {
                        notificationItemViewModels.Add(new NotificationItemViewModel("more...", OnMoreButtonItemClicked));
                    }

                    // The fill happens under the lock so the rows match the collections at this
                    // instant; resetting m_openedAt here makes earlier auto-close timers skip.
                    if (notificationItemViewModels.Any())
                    {
                        IsVisible = true;
                        m_openAfterMute = false;
                        m_openedAt = DateTime.Now;

                        // The tuple of event RecordId, call Id and event Tid is the key Update
                        // uses to match rows.
                        NotificationItems.First().Update(
                            notificationItemViewModels,
                            i => (i.EventItem?.RecordId, i.CallsJournalItem?.Id, i.EventItem?.Tid));

                        m_logger?.LogDebug("Notification page set visible.");
                    }
                }

                // Runs outside the lock; an empty snapshot closes the window, and the close also
                // starts a mute.
                if (notificationItemViewModels.Any())
                {
                    m_jobs.Add("CloseAfterTimeOutAsync", CloseAfterTimeoutAsync());
                }
                else
                {
                    CloseWindow();
                }
            }
        }
        catch (Exception exception)
        {
            m_logger?.LogError(exception, "Error updating visibility in notification page view model");
        }

        m_logger?.LogDebug("Updating visibility in notification page view model finished.");
    }

    private void CloseWindow()
    {
        m_jobs.Add(nameof(NotificationsPageViewModel) + "." + nameof(CloseWindow), CloseWindowAsync());
    }

    /// <summary>
    /// Hides the window once and records m_closedAt. Unless the setting is All, shown events are
    /// cleared so they do not come back after the mute, while missed calls stay until they are
    /// viewed. The mute replay is scheduled even when the window was already hidden.
    /// </summary>
    private async Task CloseWindowAsync()
    {
        if (MainThread.IsMainThread)
        {
            await Task.CompletedTask.ConfigureAwait(ConfigureAwaitOptions.ForceYielding);
        }

        try
        {
            if (IsVisible)
            {
                IsVisible = false;
                m_closedAt = DateTime.Now;
                if (m_settingsService.EventsSettings.Notifications != NotificationsType.All)
                {
                    lock (m_lock) { m_eventItems.Clear(); }
                }
            }
        }
        catch (Exception exception)
        {
            m_logger?.LogError(exception, "Failed to close window in notification page view model");
        }

        m_jobs.Add(nameof(NotificationsPageViewModel) + "." + nameof(CloseWindowAsync), OpenAfterMuteTimeoutAsync());
    }

    /// <summary>
    /// Passes the clicked event to the service; nothing here changes the shown list.
    /// </summary>
    private void OnEventItemClicked(NotificationItemViewModel eventItemViewModel)
    {
        m_eventsService.ProcessItemClick(eventItemViewModel.EventItem);
    }

    /// <summary>
    /// Serves the "more..." row; failures are logged and not rethrown, so a click never throws into
    /// the UI.
    /// </summary>
    private void OnMoreButtonItemClicked(NotificationItemViewModel eventItemViewModel)
    {
        try
        {
            m_tabsViewModel.OpenEventsTab();
            m_eventsService.ResetNew();
        }
        catch (Exception exception)
        {
            UILogger.LogError(exception, "Failed on more button item clicked in notification page view model");
        }
    }

    /// <summary>
    /// Serves every missed-call row and the overflow row alike: each one opens the calls tab and
    /// updates the last view time.
    /// </summary>
    private void OnMissedCallsClicked(NotificationItemViewModel notificationItemViewModel)
    {
        try
        {
            m_tabsViewModel.OpenCallsTab();
            m_callsJournalService.UpdateLastViewTime();
        }
        catch (Exception exception)
        {
            UILogger.LogError(exception, "Failed on missed calls clicked in notification page view model");
        }
    }

    /// <summary>
    /// Waits the full 20 s, then closes only if no later fill moved m_openedAt. Example: with fills
    /// at t = 0 s and t = 5 s, the first timer sees 15 s at t = 20 s and skips, leaving the close
    /// to the second timer.
    /// </summary>
    private async Task CloseAfterTimeoutAsync()
    {
        try
        {
            await Task.Delay(CLOSE_TIMEOUT, m_applicationTokens.Stopping).ConfigureAwait(false);
            if (!m_applicationTokens.Stopping.IsCancellationRequested && DateTime.Now - m_openedAt > TimeSpan.FromMilliseconds(CLOSE_TIMEOUT))
            {
                await CloseWindowAsync().ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // Ignore
        }
        catch (Exception exception)
        {
            m_logger?.LogError(exception, "Error while closing after timeout: " + exception.Message);
        }
    }

    private async Task OpenAfterMuteTimeoutAsync()
    {
        try
        {
            // The timer's clock counts whole milliseconds and can end a hair before DateTime.Now shows the full mute; the
            // update held back would then be muted again with no later check, so this waits a little past the mute.
            await Task.Delay(MUTE_TIMEOUT + 20, m_applicationTokens.Stopping).ConfigureAwait(false);
            // Replays only when an update was held back; otherwise the window stays closed until
            // the next update.
            if (m_openAfterMute)
            {
                await UpdateVisibilityAsync().ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // Ignore
        }
        catch (Exception exception)
        {
            m_logger?.LogError(exception, "Error while opening after mute timeout: " + exception.Message);
        }
    }

    /// <summary>
    /// Attaches or detaches the events handlers to match the notifications setting; the flag makes
    /// repeated calls with an unchanged setting do nothing.
    /// </summary>
    private async Task UpdateEventsSubscriptionAsync()
    {
        if (MainThread.IsMainThread)
        {
            await Task.CompletedTask.ConfigureAwait(ConfigureAwaitOptions.ForceYielding);
        }

        bool mustStartQueueJob = false;
        bool mustUpdateVisibility = false;
        lock (m_lock)
        {
            if (m_settingsService.EventsSettings.Notifications != NotificationsType.None && !m_isSubscribedOnEvents)
            {
                // Cancelling the previous source stops any loop still running from an earlier
                // subscription before the new loop starts.
                m_eventsQueueStopToken?.Cancel();
                m_eventsQueueStopToken = CancellationTokenSource.CreateLinkedTokenSource(m_applicationTokens.Stopping);

                mustStartQueueJob = true;
                m_eventsService.EventsReceived += OnEventsReceived;
                m_eventsService.NewWasReset += OnNewWasReset;
                m_isSubscribedOnEvents = true;

                // Events already held by the service are queued as one batch, so they show without
                // waiting for the next EventsReceived.
                IReadOnlyList<EventItem> backlog = m_eventsService.GetEventItems();
                if (backlog.Count > 0)
                {
                    m_eventsQueue.Enqueue(backlog);
                    m_eventsQueueSemaphore.Release();
                }
            }
            // Turning notifications off drops queued and shown events and refreshes, so the window
            // closes unless missed calls remain.
            if (m_settingsService.EventsSettings.Notifications == NotificationsType.None && m_isSubscribedOnEvents)
            {
                m_eventsService.EventsReceived -= OnEventsReceived;
                m_eventsService.NewWasReset -= OnNewWasReset;
                m_eventsQueueStopToken?.Cancel();

                m_isSubscribedOnEvents = false;
                m_eventsQueue.Clear();
                m_eventItems.Clear();
                mustUpdateVisibility = true;
            }
        }

        // The loop and the refresh start outside the lock because both take it themselves.
        if (mustStartQueueJob)
        {
            m_jobs.Add(nameof(NotificationsPageViewModel) + "." + nameof(UpdateEventsSubscriptionAsync) + "." + nameof(ProcessEventsQueueAsync), ProcessEventsQueueAsync());
        }
        if (mustUpdateVisibility)
        {
            m_jobs.Add(nameof(NotificationsPageViewModel) + "." + nameof(UpdateEventsSubscriptionAsync) + "." + nameof(UpdateVisibilityAsync), UpdateVisibilityAsync());
        }
    }

    /// <summary>
    /// Starts the calls loop before attaching the handlers, then feeds the calls already in the
    /// journal through the same missed-call filter.
    /// </summary>
    private async Task InitializeCallsJournalSubscriptionAsync()
    {
        if (MainThread.IsMainThread)
        {
            await Task.CompletedTask.ConfigureAwait(ConfigureAwaitOptions.ForceYielding);
        }

        try
        {
            m_jobs.Add(nameof(NotificationsPageViewModel) + "." + nameof(InitializeCallsJournalSubscriptionAsync), ProcessCallJournalItemsQueueAsync());

            m_callsJournalService.CallsUpdated += OnCallsUpdated;
            m_callsJournalService.LastViewTimeUpdated += OnLastViewTimeUpdated;

            // Calls already loaded in the journal view model are turned into items and sent
            // through ProcessNewCalls like a live update.
            CallsJournalItem[] items = (await m_callsJournalViewModel.GetCallsAsync().ConfigureAwait(false))
                .Select(c => c.CallsJournalItem)
                .ToArray();
            ProcessNewCalls(items);
        }
        catch (Exception exception)
        {
            m_logger?.LogError(exception, "Failed to initialize calls journal subscription in notification page view model");
        }
    }

    /// <summary>
    /// Reruns the subscription switch on every settings change; an unchanged notifications setting
    /// leaves it as it is.
    /// </summary>
    private void OnCommonSettingsUpdated()
    {
        m_jobs.Add(nameof(NotificationsPageViewModel) + ".OnCommunicatorSettingsUpdated", UpdateEventsSubscriptionAsync());
    }
}
