/*
 * Polls the server for history events in a background loop and hands each batch to HistoryUpdated
 * subscribers. Start links a long-polling token to application shutdown, creates the per-request
 * token and queues StartAsync as a job. The loop sends the next tid plus each tracked chat's last
 * tid, moves the tid forward on success and saves it in settings. Stop and OnLogout cancel the
 * loop, and OnLogout also forgets the tracked chats and the tid. ResetConnection aborts only the
 * request in flight, and RateLimitService is awaited between attempts that did not succeed.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Networking;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Models;
using GalteVan.Communicator.BusinessLogic.Models.History;
using GalteVan.Communicator.BusinessLogic.NetworkClients;

namespace GalteVan.Communicator.BusinessLogic.Services;

public class HistoryService
{
    private readonly ApplicationTokens m_applicationTokens;
    private readonly RateLimitService m_rateLimitService;
    private readonly GalteVanHttpClient m_galteVanHttpClient;
    private readonly Jobs m_jobs;
    private readonly ILogger m_logger;
    private readonly SettingsService m_settingsService;
    /// <summary>
    /// Maps a chat id to the highest tid known for it. Every request sends all pairs as the
    /// module_19 filter, and chats the server reports as denied, failed or not found are dropped.
    /// Built with concurrency level 2 and initial capacity 100.
    /// </summary>
    private readonly ConcurrentDictionary<long, long> m_trackingChatIdToLastTidMap;

    /// <summary>
    /// Tid the next request asks from. Zero means not yet known, so StartAsync takes it from
    /// settings or from its argument.
    /// </summary>
    private long m_nextTid;
    /// <summary>
    /// Set to 1 atomically by StartAsync while a loop owns the service. Stop, OnLogout and a 401
    /// set it back to 0 so a later Start can run again.
    /// </summary>
    private int m_isInitialized;

    /// <summary>
    /// Cancelling this source ends the whole polling loop; it is linked to application shutdown.
    /// </summary>
    private CancellationTokenSource m_longPollingCancellationTokenSource;
    /// <summary>
    /// Cancels only the request in flight. ResetConnection replaces it with a new source linked to
    /// the long-polling one.
    /// </summary>
    private CancellationTokenSource m_requestCancellationTokenSource;

    public HistoryService(ApplicationTokens applicationTokens,
                          RateLimitService rateLimitService,
                          GalteVanHttpClient galteVanHttpClient,
                          Jobs jobs,
                          ILogger<HistoryService> logger,
                          SettingsService settingsService)
    {
        m_applicationTokens = applicationTokens;
        m_rateLimitService = rateLimitService;
        // Sets the label on the injected RateLimitService instance, so any other holder of that
        // same instance sees it too.
        m_rateLimitService.LogMessage = "history service";
        m_galteVanHttpClient = galteVanHttpClient;
        m_jobs = jobs;
        m_logger = logger;
        m_trackingChatIdToLastTidMap = new(2, 100);
        m_settingsService = settingsService;
    }

    public HistoryServiceStatus Status { get; private set; }

    public event Action<HistoryResult> HistoryUpdated;
    public event Action StatusChanged;

    public void Start(long startTid = 0)
    {
        m_longPollingCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(m_applicationTokens.Stopping);
        // Must follow the line above: ResetConnection creates no request source without a live
        // long-polling source, and the loop reads the request token on its first request.
        ResetConnection();
        // If a loop is already running, this StartAsync returns at once, and the running loop
        // keeps the token it captured earlier.
        m_jobs.Add("HistoryService.StartAsync", StartAsync(startTid));
    }
    
    public void OnLogin()
    {
        Connectivity.ConnectivityChanged += OnConnectivityChanged;
    }

    public void OnLogout()
    {
        try
        {
            Connectivity.ConnectivityChanged -= OnConnectivityChanged;
            m_longPollingCancellationTokenSource?.Cancel();
        }
        catch (OperationCanceledException)
        {
            // Ignore cancellation exceptions
        }
        catch (Exception ex)
        {
            m_logger.LogError(ex, "Failed on logout in history service");
        }
        
        // Unlike Stop, this forgets the tracked chats and the tid, so the next Start resumes from
        // the tid saved in settings, or from its argument when none is saved.
        m_trackingChatIdToLastTidMap.Clear();
        m_isInitialized = 0;
        m_rateLimitService.ResetFailCount();
        m_nextTid = 0;
    }

    public void Stop()
    {
        try
        {
            m_logger.LogDebug("History service stopping");
            m_longPollingCancellationTokenSource?.Cancel();
        }
        catch (OperationCanceledException)
        {
            // Ignore cancellation exceptions
            m_logger.LogDebug("History service stopping cancelled");
        }
        catch (Exception ex)
        {
            m_logger.LogError(ex, "Failed on logout in history service");
        }
        
        // Keeps m_nextTid and the tracked chats, so a later Start continues where this loop
        // stopped.
        m_rateLimitService.ResetFailCount();
        m_isInitialized = 0;
    }

    public void UpdateTrackingChat(long chatId, long lastTid)
    {
        // Only moves a chat's tid forward: with 50 saved, a call with 40 keeps 50 and a call with
        // 60 stores 60. An unseen chat is always added.
        if (!m_trackingChatIdToLastTidMap.TryGetValue(chatId, out long savedLastTid) || savedLastTid < lastTid)
        {
            m_trackingChatIdToLastTidMap[chatId] = lastTid;
        }
    }

    public void RemoveTrackingChat(long chatId)
    {
        m_trackingChatIdToLastTidMap.Remove(chatId, out _);
    }

    public void ResetConnection()
    {
        try
        {
            CancellationToken? cancellationToken = m_longPollingCancellationTokenSource?.Token;
            // Without a live long-polling source there is no loop to reconnect, so nothing is
            // replaced.
            if (cancellationToken is null || cancellationToken.Value.IsCancellationRequested)
            {
                return;
            }

            CancellationTokenSource newCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken.Value);
            // The swap comes before the cancel, so the loop's next request already uses the new
            // token. Cancelling the old source makes the pending request throw
            // OperationCanceledException, which the loop logs before it retries.
            Interlocked.Exchange(ref m_requestCancellationTokenSource, newCancellationTokenSource)?.Cancel();
        }
        catch (OperationCanceledException)
        {
            // Ignore cancellation exceptions
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, "Failed to reset connection in history service");
        }
    }
    
    private async Task StartAsync(long sinceTid = 0)
    {
        // Only the first caller goes on; any other caller returns while the flag stays 1.
        if (Interlocked.Exchange(ref m_isInitialized, 1) != 0)
        {
            return;
        }

        m_logger.LogDebug("History service starts with tid: {0}", sinceTid);

        bool isLongPolling = false;
        // A nonzero tid survives Stop, so a restart keeps it instead of reading settings.
        if (m_nextTid == 0)
        {
            m_nextTid = m_settingsService.ApplicationSettings.LastEventsTid > 0
                ? m_settingsService.ApplicationSettings.LastEventsTid
                : sinceTid;
        }

        // Captured once, so replacing the long-polling source later does not affect this loop.
        CancellationToken localCancellationToken = m_longPollingCancellationTokenSource.Token;
        while (!localCancellationToken.IsCancellationRequested)
        {
            try
            {
                // Each tracked chat becomes "chatId;lastTid", joined by commas inside brackets.
                // For example, chats 10→5 and 12→7 give [10;5,12;7], in dictionary enumeration
                // order.
                string moduleFilterJson = "[" +
                                          string.Join(',', m_trackingChatIdToLastTidMap.Select(p => $"{p.Key};{p.Value}")) +
                                          "]";
                m_logger.LogDebug("Send history request: {0}", moduleFilterJson);
                KeyValuePair<string, string> module = KeyValuePair.Create("module_19", moduleFilterJson);
                // The first request, and the first request after a failure, are plain ones. The
                // loop switches to long polling only after a success.
                ActionResult<HistoryResult> response = await m_galteVanHttpClient.GetHistoryAsync(m_nextTid,
                                                                                                 [module],
                                                                                                 m_requestCancellationTokenSource.Token,
                                                                                                 isLongPolling)
                                                                                .ConfigureAwait(false);

                if (response.IsSuccess)
                {
                    SetStatus(HistoryServiceStatus.Connected);
                    m_logger.LogDebug("Receive response");
                    isLongPolling = true;
                    ProcessHistory(response.Result);
                    // The tid moves forward only after ProcessHistory returns. If a handler
                    // throws, the catch below keeps the old tid and the same batch is requested
                    // again.
                    m_nextTid = response.Result.NextTid;

                    // Update last history tid, so it's possible to continue receiving events in other process
                    m_settingsService.UpdateCommonSettings(setting => setting with
                    {
                        Application = setting.Application with
                        {
                            LastEventsTid = m_nextTid,
                        },
                    });

                    m_rateLimitService.ResetFailCount();
                    // A success skips the delay, so the next long poll is sent at once.
                    continue;
                }

                if (response.StatusCode == 401)
                {
                    m_logger.LogWarning("Unauthorized access when getting history");
                    // The poll ends here: a later Start (the next log-in) starts it again, also when this 401 came after a log-out.
                    m_isInitialized = 0;
                    SetStatus(HistoryServiceStatus.Unauthorized);
                    return;
                }

                // After a long-poll failure the loop drops back to a plain request and reports
                // Disconnected once.
                if (isLongPolling)
                {
                    isLongPolling = false;
                    SetStatus(HistoryServiceStatus.Disconnected);
                }

                m_logger.LogDebug("Failed to get history data");
                m_rateLimitService.IncrementFailCount();
            }
            catch (OperationCanceledException)
            {
                // Ignore cancellation exceptions
                m_logger.LogDebug("Operation cancelled");
            }
            catch (Exception ex)
            {
                // Any other error counts as a failure, just like a bad response, while a
                // cancellation does not.
                m_logger.LogError(ex, "Failed to get history data");
                m_rateLimitService.IncrementFailCount();
            }
            
            // Reached after every failed or cancelled attempt, never after a success. It waits on
            // the long-polling token so that Stop or OnLogout can end the wait.
            await m_rateLimitService.DelayIfRequired(localCancellationToken).ConfigureAwait(false);
        }

        // Reached only when the long-polling token is cancelled; a 401 returns earlier and leaves
        // the status at Unauthorized.
        SetStatus(HistoryServiceStatus.Stopped);
    }
    
    private void ProcessHistory(HistoryResult historyResult)
    {
        // Removing chats should not prevent chats updating
        if (historyResult.History?.Count > 0 || historyResult.Modules?.ChatModuleItems?.Count > 0)
        {
            // Raised before the removal below, so subscribers still see the module items of chats
            // that are about to stop being tracked.
            HistoryUpdated?.Invoke(historyResult);
        }

        if (historyResult.Modules?.ChatModuleItems?.Count > 0)
        {
            foreach (ChatModuleItem moduleItem in historyResult.Modules.ChatModuleItems)
            {
                // Dropping these chats from the map removes them from the filter of later
                // requests.
                if (moduleItem.AccessDenied || moduleItem.Failed || moduleItem.NotFound)
                {
                    m_trackingChatIdToLastTidMap.Remove(moduleItem.Id, out _);
                }
            }
        }
        
        m_logger?.LogDebug("History processed, module items count '{0}', history items count '{1}'", 
                           historyResult.Modules?.ChatModuleItems?.Count, 
                           historyResult.History?.Count);
    }

    private void SetStatus(HistoryServiceStatus status)
    {
        try
        {
            // StatusChanged fires only on a real change. A handler's exception is logged here and
            // does not reach the polling loop.
            if (Status != status)
            {
                m_logger.LogDebug("History service status changed from {0} to {1}", Status, status);
                Status = status;
                StatusChanged?.Invoke();
            }
        }
        catch (Exception ex)
        {
            m_logger.LogError(ex, "Failed to set status in history service");
        }
    }

    private void OnConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
    {
        try
        {
            // A network change clears the failures counted so far, as a successful response does.
            m_rateLimitService.ResetFailCount();
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, "Failed on connectivity changed");
        }
    }
}
