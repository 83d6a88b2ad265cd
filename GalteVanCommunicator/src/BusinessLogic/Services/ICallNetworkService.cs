using GalteVan.Communicator.BusinessLogic.Models;
using GalteVan.Communicator.BusinessLogic.Models.Calls;

namespace GalteVan.Communicator.BusinessLogic.Services;

/// <summary>
/// The network side of calls: the commands a call sends to the telephony server, and whether the
/// server connection is up.
/// </summary>
public interface ICallNetworkService
{
    bool IsConnected { get; }

    event Action? IsConnectedChanged;

    Task<ActionResult> StartCallAsync(long requestId, long[] participantIds);

    Task<ActionResult> StartCallAsync(long requestId, string phoneNumber);

    Task<ActionResult> AcceptIncomingCallAsync(CallInfo callInfo);

    Task FinishCallAsync(CallInfo callInfo, bool isIncoming, CallState callStateBeforeFinish, int maxLatency = 0);

    Task<ActionResult> SwitchAudioAsync(CallInfo callInfo, bool isAudioOff);

    Task<ActionResult> TransferCallAsync(CallInfo callInfo, long participantId);

    Task<ActionResult> TransferCallAsync(CallInfo callInfo, string phoneNumber);

    Task<ActionResult> JoinCallAsync(CallInfo callInfo, long targetCallId, bool isTransferMode);

    Task<ActionResult> SendDtmfKeyAsync(CallInfo callInfo, char key);

    Task<ActionResult> InviteToCallAsync(CallInfo callInfo, long participantId);

    Task<ActionResult> InviteToCallAsync(CallInfo callInfo, string phoneNumber);

    Task SendVoiceAsync(CallInfo callInfo, byte[] data, int length);
}
