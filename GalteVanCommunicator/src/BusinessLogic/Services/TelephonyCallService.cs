using Microsoft.Extensions.Logging;
using GalteVan.Communicator.BusinessLogic.Models;
using GalteVan.Communicator.BusinessLogic.Models.Calls;
using GalteVan.Communicator.MediaNetwork;
using GalteVan.Communicator.MediaNetwork.Telephony;
using GalteVan.Communicator.MediaNetwork.Telephony.Models;
using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages.Enums;

namespace GalteVan.Communicator.BusinessLogic.Services;

/// <summary>
/// Sends the commands of calls through the telephony protocol manager, and reports the manager's
/// connection state as IsConnected.
/// </summary>
public class TelephonyCallService : ICallNetworkService
{
    private readonly TelephonyProtocolManager m_telephonyProtocolManager;
    private readonly ILogger<TelephonyCallService> m_logger;
    private int m_isConnected;

    public TelephonyCallService(TelephonyProtocolManager telephonyProtocolManager, ILogger<TelephonyCallService> logger)
    {
        m_telephonyProtocolManager = telephonyProtocolManager;
        m_logger = logger;
        // Subscribed here rather than in OnLogin: the calls use the ICallNetworkService singleton,
        // which is another instance than the one the application lifetime logs in.
        m_telephonyProtocolManager.StateChanged += OnTelephonyStateChanged;
        OnLogin();
    }

    public bool IsConnected => m_telephonyProtocolManager.CurrentState == TelephonyState.Connected;

    public event Action? IsConnectedChanged;

    public void OnLogin()
    {
        Volatile.Write(ref m_isConnected, IsConnected ? 1 : 0);
    }

    /// <summary>
    /// Drops the handlers of the session's calls, which the calls service forgets on logout without
    /// disposing them.
    /// </summary>
    public void OnLogout()
    {
        IsConnectedChanged = null;
        Volatile.Write(ref m_isConnected, 0);
    }

    public async Task<ActionResult> StartCallAsync(long requestId, long[] participantIds)
    {
        var participants = participantIds.Select(id => new ParticipantModel { Id = id }).ToArray();
        var result = await m_telephonyProtocolManager.StartCallAsync(requestId, participants, participants.Length > 1).ConfigureAwait(false);
        return GetActionResult(result, "INVITE", requestId);
    }

    public async Task<ActionResult> StartCallAsync(long requestId, string phoneNumber)
    {
        var result = await m_telephonyProtocolManager.StartCallAsync(requestId, phoneNumber, false).ConfigureAwait(false);
        return GetActionResult(result, "INVITE", requestId);
    }

    public async Task<ActionResult> AcceptIncomingCallAsync(CallInfo callInfo)
    {
        var result = await m_telephonyProtocolManager.AcceptIncomingCallAsync(callInfo.CallId, callInfo.ConnectionId).ConfigureAwait(false);
        return GetActionResult(result, "ACCEPT", callInfo);
    }

    /// <summary>
    /// Hangs up, declines or cancels through REJECT. A call that was answered closes as ByUser; one
    /// that never was is declined when incoming and cancelled when outgoing. A call the server
    /// never numbered has nothing to reject.
    /// </summary>
    public async Task FinishCallAsync(CallInfo callInfo, bool isIncoming, CallState callStateBeforeFinish, int maxLatency = 0)
    {
        if (callInfo.CallId <= 0)
        {
            m_logger?.LogDebug("Call {0}: finish isn't sent, the server hasn't assigned the call", callInfo);
            return;
        }

        var closeResult = callStateBeforeFinish == CallState.Active
            ? EnTelephonyCloseResult.ByUser
            : isIncoming ? EnTelephonyCloseResult.Decline : EnTelephonyCloseResult.Cancel;
        var result = await m_telephonyProtocolManager.RejectCallAsync(callInfo.CallId, callInfo.ConnectionId, closeResult, maxLatency).ConfigureAwait(false);
        GetActionResult(result, "REJECT", callInfo);
    }

    public async Task<ActionResult> SwitchAudioAsync(CallInfo callInfo, bool isAudioOff)
    {
        var result = await m_telephonyProtocolManager.SwitchAudioAsync(callInfo.CallId, callInfo.ConnectionId, isAudioOff).ConfigureAwait(false);
        return GetActionResult(result, "AUDIO SWITCH", callInfo);
    }

    public async Task<ActionResult> TransferCallAsync(CallInfo callInfo, long participantId)
    {
        var result = await m_telephonyProtocolManager.TransferCallAsync(callInfo.CallId, callInfo.ConnectionId, participantId).ConfigureAwait(false);
        return GetActionResult(result, "TRANSFER", callInfo);
    }

    public async Task<ActionResult> TransferCallAsync(CallInfo callInfo, string phoneNumber)
    {
        var result = await m_telephonyProtocolManager.TransferCallAsync(callInfo.CallId, callInfo.ConnectionId, phoneNumber).ConfigureAwait(false);
        return GetActionResult(result, "TRANSFER", callInfo);
    }

    public async Task<ActionResult> JoinCallAsync(CallInfo callInfo, long targetCallId, bool isTransferMode)
    {
        var result = await m_telephonyProtocolManager.JoinWithCallAsync(callInfo.CallId, callInfo.ConnectionId, targetCallId, isTransferMode).ConfigureAwait(false);
        return GetActionResult(result, "JOIN", callInfo);
    }

    public async Task<ActionResult> SendDtmfKeyAsync(CallInfo callInfo, char key)
    {
        var result = await m_telephonyProtocolManager.SendDtmfKeyAsync(callInfo.CallId, callInfo.ConnectionId, key).ConfigureAwait(false);
        return GetActionResult(result, "DTMF", callInfo);
    }

    public async Task<ActionResult> InviteToCallAsync(CallInfo callInfo, long participantId)
    {
        var result = await m_telephonyProtocolManager.InviteToCallAsync(callInfo.CallId, callInfo.ConnectionId, participantId).ConfigureAwait(false);
        return GetActionResult(result, "PARTICIPANT ADD", callInfo);
    }

    public async Task<ActionResult> InviteToCallAsync(CallInfo callInfo, string phoneNumber)
    {
        var result = await m_telephonyProtocolManager.InviteToCallAsync(callInfo.CallId, callInfo.ConnectionId, phoneNumber).ConfigureAwait(false);
        return GetActionResult(result, "PARTICIPANT ADD", callInfo);
    }

    public Task SendVoiceAsync(CallInfo callInfo, byte[] data, int length)
    {
        return m_telephonyProtocolManager.SendVoiceDataAsync(callInfo.CallId, callInfo.ConnectionId, data, length);
    }

    private ActionResult GetActionResult(bool isSent, string command, object call)
    {
        if (isSent)
            return ActionResult.Success();

        m_logger?.LogWarning("Call {0}: failed to send command '{1}'", call, command);
        return ActionResult.Error($"Failed to send command '{command}'");
    }

    /// <summary>
    /// Raises IsConnectedChanged only when the manager enters or leaves Connected.
    /// </summary>
    private void OnTelephonyStateChanged(TelephonyState state)
    {
        var isConnected = state == TelephonyState.Connected ? 1 : 0;
        if (Interlocked.Exchange(ref m_isConnected, isConnected) == isConnected)
            return;

        try
        {
            IsConnectedChanged?.Invoke();
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, "Error triggering telephony connection changed: {0}", ex.Message);
        }
    }
}
