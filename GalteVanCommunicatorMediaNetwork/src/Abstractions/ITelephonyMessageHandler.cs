/*
 * Contract for receiving user status updates as an asynchronous task.
 */
using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages;

namespace GalteVan.Communicator.MediaNetwork.Telephony.Abstractions;

public interface ITelephonyMessageHandler
{
    Task HandleNetUsersStatusUpdateAsync(NetUsersStatusUpdate message);
}
