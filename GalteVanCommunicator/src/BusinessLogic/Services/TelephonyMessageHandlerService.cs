using Microsoft.Extensions.Logging;
using GalteVan.Communicator.MediaNetwork.Telephony.Abstractions;
using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages;

namespace GalteVan.Communicator.BusinessLogic.Services;

/// <summary>
/// Passes users' online statuses from the telephony server to UserService. The first
/// OnlineUserCount ids of a message are online, the rest offline; a full update replaces all
/// statuses.
/// </summary>
public class TelephonyMessageHandlerService : ITelephonyMessageHandler
{
    private readonly UserService m_userService;
    private readonly ILogger<TelephonyMessageHandlerService> m_logger;

    public TelephonyMessageHandlerService(UserService userService, ILogger<TelephonyMessageHandlerService> logger)
    {
        m_userService = userService;
        m_logger = logger;
    }

    public Task HandleNetUsersStatusUpdateAsync(NetUsersStatusUpdate message)
    {
        var onlineUserIds = message.UserIds.Take(message.OnlineUserCount).ToArray();
        if (message.IsFullUpdate)
            m_userService.SetOnlineStatuses(onlineUserIds);
        else
            m_userService.UpdateOnlineStatuses(onlineUserIds, message.UserIds.Skip(message.OnlineUserCount).ToArray());

        m_logger?.LogDebug("Users status update: {0} online of {1}, full={2}", onlineUserIds.Length, message.UserIds.Length, message.IsFullUpdate);
        return Task.CompletedTask;
    }
}
