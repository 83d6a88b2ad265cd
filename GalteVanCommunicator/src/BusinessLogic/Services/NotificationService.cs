/*
 * Turns server-module history events into user and settings notifications. The constructor
 * subscribes to HistoryService.HistoryUpdated, which the polling loop raises inline, so each
 * matching item is queued as a Jobs task rather than awaited there. UpdateUserAsync fetches short
 * user data only when the photo changed. It then raises UserUpdated if any field is known, and
 * CommunicatorSettingsUpdated if the item flags it. Each method catches and logs its own errors,
 * so nothing thrown here reaches the polling loop.
 */
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Models;
using GalteVan.Communicator.BusinessLogic.Models.History;
using GalteVan.Communicator.BusinessLogic.Models.Notifications;
using GalteVan.Communicator.BusinessLogic.NetworkClients;
using Microsoft.Extensions.Logging;

namespace GalteVan.Communicator.BusinessLogic.Services;

public class NotificationService
{
    private readonly ApplicationTokens m_applicationTokens;
    private readonly Jobs m_jobs;

    private readonly HistoryService m_historyService;
    private readonly ILogger<NotificationService> m_logger;
    private readonly SettingsService m_settingsService;
    private readonly GalteVanHttpClient m_galteVanHttpClient;

    public NotificationService(ApplicationTokens applicationTokens,
                               Jobs jobs,
                               HistoryService historyService,
                               ILogger<NotificationService> logger,
                               SettingsService settingsService,
                               GalteVanHttpClient galteVanHttpClient)
    {
        m_applicationTokens = applicationTokens;
        m_historyService = historyService;
        m_logger = logger;
        m_settingsService = settingsService;
        m_galteVanHttpClient = galteVanHttpClient;
        m_jobs = jobs;

        m_historyService.HistoryUpdated += OnHistoryUpdated;
    }

    public event Action<UserUpdatedNotification> UserUpdated;
    public event Action CommunicatorSettingsUpdated;

    private void OnHistoryUpdated(HistoryResult historyResult)
    {
        try
        {
            foreach (HistoryItem historyItem in historyResult.History)
            {
                // Stops part-way through a batch once the application is shutting down.
                if (m_applicationTokens.Stopping.IsCancellationRequested)
                {
                    return;
                }

                if (historyItem.ModuleId == Modules.SERVER)
                {
                    ProcessServerModuleNotification(historyItem);
                }
            }
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, "Error processing received history items in NotificationService: " + ex.Message);
        }
    }

    private void ProcessServerModuleNotification(HistoryItem historyItem)
    {
        try
        {
            // Only UserChanged events from the server module start an update. A TypeId that is not
            // an integer, or that names another change type, is ignored.
            if (historyItem.ModuleId == Modules.SERVER && 
                int.TryParse(historyItem.TypeId, out int serverModuleEventType) &&
                Enum.IsDefined(typeof(ServerChangeTypes), serverModuleEventType) &&
                serverModuleEventType == (int)ServerChangeTypes.UserChanged)
            {
                // Queued instead of awaited, so the HTTP fetch in UpdateUserAsync does not hold up
                // the history loop that raised the event.
                m_jobs.Add("UpdateUserAsync", UpdateUserAsync(historyItem));
            }
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, "Error processing server module notification in NotificationService: " + ex.Message);
        }
    }

    private async Task UpdateUserAsync(HistoryItem historyItem)
    {
        try
        {
            string photo = null;
            long? photoId = null;
            bool? usePhoto = null;
            // A record id that is not a number drops the event without any log.
            if (!long.TryParse(historyItem.RecordId, out long recordId))
            {
                return;
            }

            var data = historyItem.Data;
            // Photo fields are fetched only when the event says the photo changed; a failed fetch
            // leaves them null.
            if (data?.IsPhotoChanged == true)
            {
                var result = await m_galteVanHttpClient.GetUsersShortAsync(recordId, m_applicationTokens.Stopping).ConfigureAwait(false);
                if (result.IsSuccess)
                {
                    photoId = result.Result.PhotoId;
                    usePhoto = result.Result.UsePhoto;
                    photo = result.Result.Photo;
                }
            }

            // Raised only when something is known. A status message alone gives a notification
            // with that message and null photo fields, while no status message and no photo change
            // give no notification.
            if (data?.StatusMessage is not null || photoId is not null || usePhoto is not null || photo is not null)
            {
                UserUpdatedNotification userUpdatedNotification = new()
                {
                    UserId = recordId,
                    PhotoId = photoId,
                    StatusMessage = data?.StatusMessage,
                    UsePhoto = usePhoto,
                    Photo = photo,
                };

                UserUpdated?.Invoke(userUpdatedNotification);
            }

            // Independent of the user notification above: one item may raise either event, both of
            // them or neither.
            if (data?.CommunicatorSettings == true)
            {
                CommunicatorSettingsUpdated?.Invoke();
            }
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, "Error updating user in NotificationService: " + ex.Message);
        }
    }
}
