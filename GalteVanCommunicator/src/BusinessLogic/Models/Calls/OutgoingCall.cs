/*
 * Models an outgoing call, identified by a local RequestId until the network service supplies its
 * CallInfo. StartCallAsync copies the participant list under its lock. It uses every participant
 * id above zero, or, if there are none, the first non-empty phone number, then starts the call and
 * updates audio on success. SetCallInfo later attaches the CallInfo; if the call already finished,
 * it sends the finish command instead of preparing audio. The lock on m_participants is shared by
 * StartCallAsync, ReplaceParticipants and CanBeActivated, so none of them sees a list that is only
 * half-replaced.
 */
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Services;
using GalteVan.Communicator.BusinessLogic.Services.CallRecorders;
using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages.Enums;
using GalteVan.Communicator.Sound;

namespace GalteVan.Communicator.BusinessLogic.Models.Calls;

public class OutgoingCall : BaseCall
{
    public OutgoingCall(
        long requestId,
        ApplicationTokens applicationTokens,
        CallRecordService callRecordService,
        ICallNetworkService callNetworkService, 
        CallSoundProcessor callSoundProcessor,
        IEnumerable<CallParticipant> callParticipants,
        Jobs jobs, 
        ILogger logger,
        Action<BaseCall> onCallFinished,
        SoundDeviceManager soundDeviceManager)
        : base(applicationTokens, callRecordService, callNetworkService, callSoundProcessor, jobs, logger, onCallFinished, soundDeviceManager)
    {
        RequestId = requestId;
        m_participants.AddRange(callParticipants);
    }

    /// <summary>
    /// Identifies the call before CallInfo is known and is sent with every StartCallAsync request.
    /// </summary>
    public long RequestId { get; private set; }

    public async Task<ActionResult> StartCallAsync()
    {
        // Checked once without the lock as a quick exit and again inside it, because the call may
        // finish between the two checks.
        if (m_isFinished != 0)
        {
            m_logger?.LogWarning("{0}: Call is finished 1", CallInfo);
            return ActionResult.Error("Call is finished");
        }

        long[] participantIds;
        string? phoneNumber;
        try
        {
            lock (m_participants)
            {
                if (m_isFinished != 0)
                {
                    m_logger?.LogWarning("{0}: Call is finished 2", CallInfo);
                    return ActionResult.Error("Call is finished");
                }

                CallParticipant[] participants = m_participants.ToArray();
                if (m_participants.Count() == 0)
                {
                    m_logger?.LogWarning("{0}: Participant list is empty", CallInfo);
                    return ActionResult.Error("Participant list is empty.");
                }

                // Id-based participants take priority. Example: one participant with id 5 and one
                // with id 0 and a phone number gives ids [5] and no phone number.
                participantIds = participants
                    .Where(p => p.ParticipantId > 0)
                    .Select(p => p.ParticipantId)
                    .ToArray();

                if (participantIds.Any())
                {
                    phoneNumber = null;
                }
                else
                {
                    // Used only when no participant has a positive id; the first non-empty phone
                    // number wins and the rest are ignored.
                    phoneNumber = participants
                        .Where(p => !string.IsNullOrEmpty(p.PhoneNumber))
                        .Select(p => p.PhoneNumber)
                        .FirstOrDefault();
                }
            }
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, "Error while starting outgoing call: " + ex.Message);
            return ActionResult.Error("Error while starting outgoing call");
        }

        // The network request runs outside the lock, on the arrays copied above.
        if (participantIds.Any())
        {
            ActionResult result = await m_callNetworkService.StartCallAsync(RequestId, participantIds).ConfigureAwait(false);
            if (result.IsSuccess)
                await UpdateAudioAsync().ConfigureAwait(false);
            return result;
        }

        // Reached when participants exist but none has a positive id or a phone number.
        if (string.IsNullOrEmpty(phoneNumber))
            return ActionResult.Error("No valid participants");

        ActionResult phoneResult = await m_callNetworkService.StartCallAsync(RequestId, phoneNumber).ConfigureAwait(false);
        if (phoneResult.IsSuccess)
            await UpdateAudioAsync().ConfigureAwait(false);

        return phoneResult;
    }

    public void SetCallInfo(CallInfo callInfo)
    {
        try
        {
            // The first non-default CallInfo wins. A different one is logged and rejected, while
            // setting the same value again repeats the steps below.
            if (CallInfo != default && CallInfo != callInfo)
            {
                m_logger.LogError($"Call {CallInfo}: "+
                    $"Attempt to set CallInfo '{callInfo}', but it has been set {CallInfo}'");
                return;
            }

            CallInfo = callInfo;

            // If the call finished before the server assigned CallInfo, a finish command can only
            // be sent now. Dialing is passed as the state before finishing.
            if (State == CallState.Finished)
            {
                m_logger.LogInformation($"Call {CallInfo}: "+
                    $"Attempt to set CallInfo '{callInfo}', but call is finished");
                m_jobs.Add("OutgoingCall.SetCallInfo.SendFinishCommandAsync", SendFinishCommandAsync(CallState.Dialing));
                return;
            }

            // The sound processor is given CallInfo before the audio update is queued.
            m_callSoundProcessor.SetCallInfo(CallInfo);

            m_jobs.Add("OutgoingCall.PrepareAudio", UpdateAudioAsync());

            m_logger.LogDebug($"Call {CallInfo}: call info set");
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, $"Error while setting CallInfo '{callInfo}' for outgoing call with RequestId={RequestId}");
            // Any failure here ends the call with the Error close result.
            FinishWithDelay(EnTelephonyCloseResult.Error);
        }
    }

    public ActionResult ReplaceParticipants(IEnumerable<CallParticipant> participants)
    {
        if (m_isFinished != 0)
            return ActionResult.Error("Call is finished");

        try
        {
            lock (m_participants)
            {
                if (m_isFinished != 0)
                    return ActionResult.Error("Call is finished");

                // Clear and AddRange happen under the same lock, so readers see either the old
                // list or the new one.
                m_participants.Clear();
                m_participants.AddRange(participants);

                UpdateIsParticipantsHeld();
            }
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, "Error while starting outgoing call: " + ex.Message);
            return ActionResult.Error("Error while starting outgoing call");
        }

        // Raised outside the lock, so handlers can read participants without contending for it.
        TriggerParticipantsChanged();

        return ActionResult.Success();
    }

    protected override bool CanBeActivated()
    {
        lock (m_participants)
        {
            // Recorder participants never make the call active; at least one other participant
            // must have accepted.
            return m_participants.Any(p => p.IsAccepted && p.Type is not ParticipantType.Recorder);
        }
    }

    /// <summary>
    /// Passes false for the second argument, where IncomingCall passes true.
    /// </summary>
    protected override Task SendFinishCommandAsync(CallState callStateBeforeFinish) => 
        m_callNetworkService.FinishCallAsync(CallInfo, false, callStateBeforeFinish, m_callSoundProcessor.MaxLatency);
}
