using GalteVan.Communicator.BusinessLogic.Models.Calls;
using GalteVan.Communicator.MediaNetwork.Telephony.Abstractions;
using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages;

namespace GalteVan.Communicator.BusinessLogic.Services;

/// <summary>
/// Hands each received voice packet to the call it belongs to. The call uses the payload before
/// this returns, since the manager gives the pooled buffer back after the await.
/// </summary>
public class TelephonyVoicePacketHandlerService : ITelephonyVoicePacketHandler
{
    private readonly CallsService m_callsService;

    public TelephonyVoicePacketHandlerService(CallsService callsService)
    {
        m_callsService = callsService;
    }

    public Task ReceiveVoicePacketAsync(NetVoiceData model)
    {
        m_callsService.GetCall(new CallInfo(model.ConnectionInfo.CallId, model.ConnectionInfo.ConnectionId))?.ProcessVoicePacket(model.Data);

        return Task.CompletedTask;
    }
}
