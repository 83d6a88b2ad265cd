/*
 * Contract for a consumer of call-level events. Each method receives one deserialized call or
 * participant message and returns a task, and one extra method signals disconnection with no
 * payload.
 */
using System.Threading.Tasks;

using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages;

namespace GalteVan.Communicator.MediaNetwork.Telephony.Abstractions;

public interface ITelephonyCallHandler
{
    Task HandleNetCancelAsync(NetCancel message);
    Task HandleNetFinishAsync(NetFinish message);
    Task HandleNetParticipantAcceptAsync(NetParticipantAccept message);
    Task HandleNetParticipantAddResponseAsync(NetParticipantAddResponse message);
    Task HandleNetParticipantInviteAsync(NetParticipantInvite message);
    Task HandleNetInviteResponseAsync(NetInviteResponse message);
    Task HandleNetParticipantUpdateAsync(NetParticipantUpdate message);
    Task HandleNetParticipantUpdateStateAsync(NetParticipantUpdateState message);
    Task HandleNetHistoryUpdateAsync(NetHistoryUpdate message);
    Task HandleNetTransferResponseAsync(NetTransferResponse message);
    /// <summary>
    /// Takes no message, so implementations get no call or connection identifiers with this
    /// notification.
    /// </summary>
    Task HandleDisconnectionAsync();
}
