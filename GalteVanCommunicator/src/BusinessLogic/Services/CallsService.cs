/*
 * Tracks every call the client knows about, picks one as the main call, and keeps the ringtone,
 * incoming-call audio preparation and external device notifications in line with them. Outgoing
 * calls first sit in a temporary list keyed by a locally generated request id. They move into the
 * CallInfo-keyed dictionary once the network supplies their CallInfo; incoming calls go straight
 * into the dictionary. The collections and MainCall are changed under m_callsLock, while raising
 * events, stopping and resuming calls and updating devices happen after the lock is released, many
 * of them queued as Jobs. When a call reports its end, it is removed, a new main call is chosen
 * and the ringtone state is recomputed, with that recomputation serialized by a one-slot
 * semaphore.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Models;
using GalteVan.Communicator.BusinessLogic.Models.Calls;
using GalteVan.Communicator.BusinessLogic.Services.CallRecorders;
using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages.Enums;
using GalteVan.Communicator.Sound;
using GalteVan.Communicator.Sound.Codecs.Abstractions;

namespace GalteVan.Communicator.BusinessLogic.Services;

/// <summary>
/// Предоставляет метода и свойства, необходимые для работы очереди звонков
/// </summary>
public class CallsService
{
    /// <summary>
    /// Counter behind outgoing request ids, incremented atomically before each new outgoing call,
    /// so the first id after construction or OnLogout is 1.
    /// </summary>
    private long                                                          m_outgoingCallRequestId;
    /// <summary>
    /// One-slot semaphore that lets only one UpdateCallRingtoneStateAsync run at a time, so
    /// ringtone start/stop and changes of m_preparingIncomingCall from concurrent triggers do not
    /// interleave.
    /// </summary>
    private readonly SemaphoreSlim                                        m_incomingAudioSemaphore = new SemaphoreSlim(1, 1);
    private readonly ICodecFactory                                        m_codecFactory;
    private readonly CallRecordService                                    m_callRecordService;
    private readonly ICallNetworkService                                  m_callNetworkService;
    private readonly SettingsService                                      m_settingsService;
    private readonly Jobs                                                 m_jobs;
    private readonly ApplicationTokens                                    m_applicationTokens;
    private readonly Microsoft.Extensions.Logging.ILogger                 m_logger;
    /// <summary>
    /// Calls that already have a CallInfo: incoming calls from the moment they are added, and
    /// outgoing calls after SetCallInfoForOutgoingCall.
    /// </summary>
    private readonly Dictionary<CallInfo, BaseCall>                       m_calls;
    /// <summary>
    /// Outgoing calls still waiting for their CallInfo, found by RequestId.
    /// </summary>
    private readonly List<OutgoingCall>                                   m_outgoingCallTempList;
    /// <summary>
    /// Lock for m_calls, m_outgoingCallTempList and MainCall; it is held only for in-memory
    /// changes, since C# forbids await inside a lock block.
    /// </summary>
    private readonly object                                               m_callsLock;
    private readonly Microsoft.Extensions.Logging.ILoggerFactory          m_loggerFactory;
    private readonly SoundDeviceManager                                   m_soundDeviceManager;
    private readonly DeviceService                                        m_deviceService;
    private readonly UserService                                          m_userService;
    private readonly RingtoneService                                      m_ringtoneService;
    private readonly VolumeService                                        m_volumeService;
    /// <summary>
    /// Incoming call currently allowed to prepare its audio while ringing; written only by
    /// UpdateCallRingtoneStateAsync.
    /// </summary>
    private          IncomingCall?                                        m_preparingIncomingCall;
    
    public CallsService(CallRecordService callRecordService, ICallNetworkService callNetworkService, ICodecFactory codecFactory, SettingsService settingsService, Jobs jobs, ApplicationTokens applicationTokens, RingtoneService ringtoneService, Microsoft.Extensions.Logging.ILoggerFactory loggerFactory, SoundDeviceManager soundDeviceManager, DeviceService deviceService, UserService userService, VolumeService volumeService, Microsoft.Extensions.Logging.ILogger<CallsService> logger)
    {
        m_callRecordService   = callRecordService;
        m_callNetworkService  = callNetworkService;
        m_codecFactory        = codecFactory;
        m_settingsService     = settingsService;
        m_jobs                = jobs;
        m_logger              = logger;
        m_applicationTokens   = applicationTokens;
        m_loggerFactory       = loggerFactory;
        m_ringtoneService     = ringtoneService;
        m_soundDeviceManager  = soundDeviceManager;
        m_deviceService       = deviceService;
        m_userService         = userService;
        m_volumeService       = volumeService;
        
        m_calls                            = new Dictionary<CallInfo, BaseCall>(7);
        m_outgoingCallTempList             = new List<OutgoingCall>();
        m_callsLock                        = new object();
        
        // Accept and hang-up on an external device are mapped onto the current calls by the two
        // handlers further below.
        m_deviceService.CallAccepted     += OnExternalDeviceCallAccepted;
        m_deviceService.CallFinished     += OnExternalDeviceCallFinished;
    }

    /// <summary> Вызов, который частично активен </summary>
    public BaseCall? MainCall { get; private set; }

    /// <summary> Событие, возникающее когда меняется главный звонок </summary>
    public event Action?  MainCallChanged;

    /// <summary> Событие, возникающее когда меняется состояние или список вызовов </summary>
    public event Action?  CallsListChanged;

    /// <summary> Возвращает значение всех вызовов </summary>
    public IReadOnlyList<BaseCall> GetCalls()
    {
        lock (m_callsLock)
        {
            // Union yields the distinct calls of both collections, dictionary values first;
            // ToArray takes a snapshot under the lock so callers can enumerate it freely.
            return m_calls.Values.Union(m_outgoingCallTempList).ToArray();
        }
    }

    /// <summary> Осуществляет вызов контакта с указанным id </summary>
    /// <param name="participantIds"> Идентификатор контакта телефонной книги </param>
    public Task<ActionResult> StartCallAsync(params long[] participantIds)
    {
        // Forwards to the IEnumerable overload, so an empty argument list gets the same error
        // result.
        return StartCallAsync(participantIds.AsEnumerable());
    }

    /// <summary> Осуществляет вызов контакта с указанным id </summary>
    /// <param name="participantIds"> Идентификатор контакта телефонной книги </param>
    public async Task<ActionResult> StartCallAsync(IEnumerable<long> participantIds)
    {
        if (!participantIds.Any())
        {
            return ActionResult.Error("Participants id list is empty.");
        }

        // Each id becomes a not-yet-accepted User participant; e.g. ids 5 and 7 give one call with
        // two participants.
        var participants = participantIds.Select(p => new CallParticipant
        {
            IsAccepted = false,
            ParticipantId = p,
            Type = ParticipantType.User,
        }).ToArray();

        return await StartCallAsync(participants).ConfigureAwait(false);
    }

    /// <summary> Осуществляет звонок на номер </summary>
    /// <param name="number"> Номер телефона </param>
    public async Task<ActionResult> StartCallAsync(string number)
    {
        // Both null and "" are rejected before any call object is created.
        if (String.IsNullOrEmpty(number))
        {
            return ActionResult.Error("Number is empty.");
        }

        // A number-only participant of type Unknown makes GetTitle take its default branch, which
        // shows the phone number.
        var participants = new[]
        {
            new CallParticipant
            {
                IsAccepted = false,
                PhoneNumber = number,
                Type = ParticipantType.Unknown
            },
        };

        return await StartCallAsync(participants).ConfigureAwait(false);
    }

    /// <summary> Обращается к исходящему не инициализированному CallInfo вызову </summary>
    /// <param name="requestId"> Идентификатор исходящего вызова, сгенерированный из CallsService </param>
    public OutgoingCall? GetOutgoingTempCall(long requestId)
    {
        lock (m_callsLock)
        {
            // Searches only the temporary list, so this returns null once the call has received
            // its CallInfo.
            return m_outgoingCallTempList.FirstOrDefault(c => c.RequestId == requestId);
        }
    }

    /// <summary> Обращается к исходящему полностью или не полностью инициализированному CallInfo вызову </summary>
    /// <param name="requestId"> Идентификатор исходящего вызова, сгенерированный из CallsService </param>
    public OutgoingCall? GetOutgoingCall(long requestId)
    {
        lock (m_callsLock)
        {
            // Temporary list first, then calls already moved into m_calls, so the same requestId
            // resolves both before and after SetCallInfoForOutgoingCall.
            var call = m_outgoingCallTempList.FirstOrDefault(c => c.RequestId == requestId);
            call ??= m_calls.Values.FirstOrDefault(c => c is OutgoingCall oc && (oc.RequestId == requestId)) as OutgoingCall;
            return call;
        }
    }

    /// <summary>
    /// Shared path of the public overloads: registers the new outgoing call as main under the lock,
    /// then outside it notifies listeners, stops the previous main call, starts the network call
    /// and recomputes the ringtone.
    /// </summary>
    private async Task<ActionResult> StartCallAsync(CallParticipant[] participants)
    {
        OutgoingCall? outgoingCall = null;
        BaseCall? oldCall = null;

        lock (m_callsLock)
        {
            try
            {
                // Gives each outgoing call of the session its own id (1, 2, 3, …) until OnLogout
                // resets the counter.
                var requestId = Interlocked.Increment(ref m_outgoingCallRequestId);
                m_logger?.LogDebug("StartCallAsync started: {0}", participants.Select(p => p.ParticipantId));
                // Every call gets its own sound processor built from the shared services.
                var callSoundProcessor = new CallSoundProcessor(
                    m_codecFactory,
                    m_jobs,
                    m_applicationTokens,
                    m_callNetworkService,
                    m_loggerFactory,
                    m_ringtoneService,
                    m_settingsService,
                    m_deviceService,
                    m_volumeService);

                // OnCallFinished is handed to the call so it can report its own end back to this
                // service.
                outgoingCall = new OutgoingCall(
                    requestId,
                    m_applicationTokens,
                    m_callRecordService,
                    m_callNetworkService,
                    callSoundProcessor,
                    participants,
                    m_jobs,
                    m_logger,
                    OnCallFinished,
                    m_soundDeviceManager);

                // The call stays in the temporary list until SetCallInfoForOutgoingCall gives it a
                // CallInfo.
                m_outgoingCallTempList.Add(outgoingCall);
                // The previous main call is only remembered here; stopping it needs an await, so
                // it happens after the lock is released.
                oldCall = MainCall;
                MainCall = outgoingCall;
            }
            catch (Exception exception)
            {
                m_logger?.LogError(exception, "Error on start call to '" + string.Join(',', participants.Select(p => p.ToString())) + "'.");
            }
        }

        try
        {
            // Listeners learn about the new main call before the old one is stopped and the new
            // one is started.
            TriggerMainCallChanged(outgoingCall!.CallInfo);
            TriggerCallsListChanged(outgoingCall);

            if (oldCall != null)
            {
                await oldCall.StopAsync().ConfigureAwait(false);
            }

            // Network start of the call; its ActionResult is returned to the caller as is, success
            // or not.
            var result = await outgoingCall.StartCallAsync().ConfigureAwait(false);
            if (!result.IsSuccess)
            {
                // A failed start hands the call to FinishWithDelay; the failed result is still
                // returned below.
                outgoingCall.FinishWithDelay(null, false, true, true);
            }

            // With MainCall now set, this recomputation stops the incoming-call ringtone and
            // withdraws audio preparation from any ringing call.
            await UpdateCallRingtoneStateAsync().ConfigureAwait(false);
            
            return result;
        }
        catch (Exception exception)
        {
            m_logger?.LogError(exception, "Error on start call to '" + string.Join(',', participants.Select(p => p.ToString())) + "'.");
        }

        // Reached only after an exception in the block above.
        return ActionResult.Error("Error on start call");
    }

    /// <summary> Устанавливает callInfo вызового и переводит ее в начальное состояние </summary>
    /// <param name="requestId"> Идентификатор исходящего вызова, сгенерированный из CallsService </param>
    /// <param name="callInfo"> Первая параметр-структура звонка </param>
    public ActionResult<OutgoingCall> SetCallInfoForOutgoingCall(long requestId, CallInfo callInfo)
    {
        OutgoingCall? outgoingCall = null;

        lock (m_callsLock)
        {
            try
            {
                // The pending outgoing call is matched by the request id generated in
                // StartCallAsync.
                outgoingCall = m_outgoingCallTempList.FirstOrDefault(c => c.RequestId == requestId);
                // With no matching pending call, the network call with this CallInfo is finished
                // in the background, since no local call owns it.
                if (outgoingCall == null)
                {
                    m_logger?.LogInformation(
                        $"Call {callInfo}: " +
                        $"Attempt to set CallInfo, but call not found");

                    m_jobs.Add(
                        $"CallsService.SetCallInfoForOutgoingCall.FinishCallAsync_{callInfo}",
                        m_callNetworkService.FinishCallAsync(callInfo, false, CallState.Dialing));
                    return ActionResult<OutgoingCall>.Error("Call not found");
                }
                // The CallInfo must be set before TryAdd, because the dictionary key is read from
                // outgoingCall.CallInfo.
                outgoingCall.SetCallInfo(callInfo);
                m_outgoingCallTempList.Remove(outgoingCall);
                // TryAdd keeps an existing entry with an equal CallInfo; success is returned
                // either way.
                m_calls.TryAdd(outgoingCall.CallInfo, outgoingCall);
                return ActionResult<OutgoingCall>.Success(outgoingCall);
            }
            catch (Exception ex)
            {
                m_logger?.LogError(ex, $"Error while update call info (#{callInfo.CallId}/{callInfo.ConnectionId} for requestId='{requestId}'");
            }
        }

        // Reached only after an exception; if the call had been found, it is finished in the
        // background.
        if (outgoingCall != null)
        {
            m_jobs.Add("outgoingCall.FinishCall", outgoingCall.FinishCallAsync());
        }

        return ActionResult<OutgoingCall>.Error("Error");
    }

    /// <summary> Добавляет входящий звонок </summary>
    /// <param name="callInfo"> Первая параметр-структура звонка </param>
    public async Task<ActionResult<bool>> AddIncomingCallAsync(CallInfo callInfo, params CallParticipant[] callParticipants)
    {
        try
        {
            IncomingCall? incomingCall = null;
            lock(m_callsLock)
            {
                // A duplicate CallInfo keeps the existing call and leads to Success(false) below.
                if (!m_calls.ContainsKey(callInfo))
                {
                    incomingCall = new IncomingCall(callInfo, m_applicationTokens, m_callRecordService, m_callNetworkService, new CallSoundProcessor(m_codecFactory, m_jobs, m_applicationTokens, m_callNetworkService, m_loggerFactory, m_ringtoneService, m_settingsService, m_deviceService, m_volumeService), callParticipants, m_jobs, m_logger, OnCallFinished, m_soundDeviceManager);
                    // Subscribed only while ringing; OnIncomingCallStatusChanged unsubscribes
                    // itself once the state leaves Dialing.
                    incomingCall.CallStateChanged += OnIncomingCallStatusChanged;
                    m_calls.TryAdd(incomingCall.CallInfo, incomingCall);
                }
            }
            if (incomingCall != null)
            {
                m_logger?.LogDebug("Call {0}: Incoming call added", incomingCall.CallInfo);
                // Notification and ringtone update run outside the lock; the ringtone starts here
                // if there is no main call.
                TriggerCallsListChanged(incomingCall);
                await UpdateCallRingtoneStateAsync().ConfigureAwait(false);
                // true means a new call was added; false means one already existed for this
                // CallInfo.
                return ActionResult<bool>.Success(true);
            }
            else
            {
                m_logger?.LogDebug("Call {0}: Incoming call exists", callInfo);
                return ActionResult<bool>.Success(false);
            }
        }
        catch (Exception exception)
        {
            m_logger?.LogError(exception, $"Call {callInfo}: Failed to add incoming call");;
            return ActionResult<bool>.Error("Failed to add incoming call");
        }
    }
    
    public BaseCall? GetCall(CallInfo callInfo)
    {
        lock (m_callsLock)
        {
            m_calls.TryGetValue(callInfo, out var call);
            return call;
        }
    }

    /// <summary>
    /// Linear search that returns the first tracked call with this CallId, whatever its connection
    /// id; pending outgoing calls are not searched.
    /// </summary>
    public BaseCall? GetCall(long callId)
    {
        lock (m_callsLock)
        {
            return m_calls.Values.FirstOrDefault(c => c.CallInfo.CallId == callId);
        }
    }

    /// <summary> Переводит вызов в online режим </summary>
    /// <param name="call"> Вызов, который будет главным </param>
    public async Task SwitchToCallAsync(BaseCall call)
    {
        BaseCall? oldCall = null;
        bool callFound = false;
        lock (m_callsLock)
        {
            // Returns early when the call is already main, or when it is finished while another
            // main call exists. A finished call can still become main when MainCall is null.
            if(call == MainCall || (MainCall != null && call.State == CallState.Finished))
                return;

            oldCall = MainCall;
            MainCall = call;
            callFound = true;
        }
        if (callFound)
        {
            TriggerMainCallChanged(call.CallInfo);
            TriggerCallsListChanged(call);
        }

        // The old main call is stopped before the new one is resumed.
        if (oldCall != null)
        {
            await oldCall.StopAsync().ConfigureAwait(false);
        }

        await call.ResumeAsync().ConfigureAwait(false);
        
        // A main call now exists, so the recomputation stops the incoming ringtone.
        await UpdateCallRingtoneStateAsync().ConfigureAwait(false);
    }

    public string GetTitle(BaseCall? baseCall)
    {
        try
        {
            // "Unknown" is returned when the call is null, has no initiator, or title lookup
            // throws; an empty title from a found initiator is returned as is.
            var callParticipant = baseCall?.GetInitiator();
            if (callParticipant != null)
            {
                return GetTitle(callParticipant);
            }
        }
        catch(Exception ex)
        {
            m_logger?.LogError(ex, $"Error getting title for call '{baseCall.CallInfo}'.");
        }
        return "Unknown";
    }

    public string GetTitle(CallParticipant callParticipant)
    {
        switch (callParticipant.Type)
        {
            // The name from the user directory wins; otherwise the participant's own Name, which
            // may itself be empty.
            case ParticipantType.User:
                var user = m_userService.GetUser(callParticipant.ParticipantId);
                if (!String.IsNullOrEmpty(user?.Name))
                {
                    return user.Name;
                }
                else
                {
                    return callParticipant.Name;
                }
                
            // For Extended participants the title stays "" unless one of the branches below builds
            // it.
            case ParticipantType.Extended:
                string title = "";
                // Server participants: user or participant name, then the phone number appended
                // with " / ", e.g. Reception and 101 give "Reception / 101", or just "101" when no
                // name exists.
                if (callParticipant.ModuleId == Modules.SERVER)
                {
                    var user2 = m_userService.GetUser(callParticipant.ParticipantId);
                    if (!String.IsNullOrEmpty(user2?.Name))
                        title = user2.Name;
                    else 
                        title = callParticipant.Name;

                    if (!String.IsNullOrEmpty(callParticipant.PhoneNumber))
                    {
                        if (!String.IsNullOrEmpty(title))
                        {
                            title += " / " + callParticipant.PhoneNumber;
                        }
                        else
                        {
                            title = callParticipant.PhoneNumber;
                        }
                    }
                }
                else if (!string.IsNullOrEmpty(callParticipant.Name) || !String.IsNullOrEmpty(callParticipant.NameExt))
                {
                    if (!String.IsNullOrEmpty(callParticipant.Name))
                        title = callParticipant.Name;
                    else
                        title = callParticipant.NameExt;

                    if (!String.IsNullOrEmpty(callParticipant.PhoneNumber))
                    {
                        if (!String.IsNullOrEmpty(title))
                        {
                            title += " / " + callParticipant.PhoneNumber;
                        }
                        else
                        {
                            title = callParticipant.PhoneNumber;
                        }
                    }
                }
                return title;

            // Default, including number-only calls: a phone number wins; otherwise Name, and
            // NameExt when Name is empty.
            default:
                if (String.IsNullOrEmpty(callParticipant.PhoneNumber))
                {
                    if (String.IsNullOrEmpty(callParticipant.Name))
                    {
                        return callParticipant.NameExt;
                    }
                    else
                    {
                        return callParticipant.Name;
                    }
                }
                else
                {
                    return callParticipant.PhoneNumber;
                }
        }
    }

    /// <summary>
    /// Drops all call references without stopping or disposing the calls and without raising
    /// MainCallChanged or CallsListChanged; the request counter restarts, so the next outgoing call
    /// gets id 1.
    /// </summary>
    public void OnLogout()
    {
        MainCall = null;
        m_calls.Clear();
        m_outgoingCallTempList.Clear();
        m_outgoingCallRequestId = 0;
        m_deviceCall = null;
    }

    private void OnCallFinished(BaseCall call)
    {
        // The finishing call's callback only queues the cleanup as a job and does not wait for it.
        m_jobs.Add("OnCallFinishedAsync", OnCallFinishedAsync(call));
    }

    private async Task OnCallFinishedAsync(BaseCall call)
    {
        bool needExitFromCall = false;
        bool isMainCallChanged = false;
        lock (m_callsLock)
        {
            // needExitFromCall is set only if the call was still tracked, so a repeated finish
            // report does not notify or dispose it again.
            if (m_calls.Remove(call.CallInfo, out _))
            {
                needExitFromCall = true;
            }
            else if (call is OutgoingCall outgoingCall && m_outgoingCallTempList.Remove(outgoingCall))
            {
                needExitFromCall = true;
            }

            if (call == MainCall)
            {
                isMainCallChanged = true;
                // New main call: the first remaining tracked call that is not a ringing incoming
                // one. E.g. with one held call and one ringing call, the held call becomes main;
                // with only a ringing call, MainCall becomes null and the ringtone can start.
                // Pending outgoing calls are never chosen.
                MainCall = m_calls.Values.Where(c => c is not IncomingCall ic || (ic.State != CallState.Dialing)).FirstOrDefault();
            }
        }
        if (needExitFromCall)
        {
            TriggerCallsListChanged(call);
            // The call is disposed only after listeners have been told it left the list.
            await call.DisposeAsync().ConfigureAwait(false);
        }

        if (isMainCallChanged )
        {
            // The finished call's CallInfo is used only for the error log; listeners read the new
            // MainCall themselves.
            TriggerMainCallChanged(call.CallInfo);
            var mainCall = MainCall;
            if (mainCall != null)
            {
                await (mainCall.ResumeAsync()).ConfigureAwait(false);
            }
        }

        // Recomputed after every finish, since the main call may have become null while calls are
        // still ringing.
        await UpdateCallRingtoneStateAsync().ConfigureAwait(false);
    }

    private void OnIncomingCallStatusChanged(BaseCall call)
    {
        // Acts once, when the incoming call leaves Dialing, and then stops listening.
        if (call.State != CallState.Dialing)
        {
            call.CallStateChanged -= OnIncomingCallStatusChanged;
            // An answered incoming call becomes main through SwitchToCallAsync, which also stops
            // the previous main call.
            if (call.State == CallState.Active)
            {
                m_jobs.Add("SwitchToCallAsync", SwitchToCallAsync(call));
            }
            TriggerCallsListChanged(call);
            m_jobs.Add("UpdateCallRingtoneStateAsync", UpdateCallRingtoneStateAsync());
        }
    }

    private void OnExternalDeviceCallAccepted()
    {
        // Targets the main call, or, when there is none or it is finished, the first ringing
        // incoming call; nothing is accepted when the target is an outgoing call.
        var currentCall = MainCall;
        if (currentCall == null || currentCall.State == CallState.Finished)
        {
            var calls = GetCalls();
            currentCall = calls?.OfType<IncomingCall>().FirstOrDefault(incoming => incoming.State == CallState.Dialing);
        }

        if (currentCall is IncomingCall incomingCall)
        {
            // The accept is routed through the phone device configured in the audio settings.
            m_jobs.Add("OnExternalDeviceCallAccepted", incomingCall.AcceptCallFromUsbPhoneAsync(m_settingsService.AudioSettings.PhoneId));
        }
    }

    private void OnExternalDeviceCallFinished()
    {
        // Hang-up on the device finishes only the main call; ringing calls that are not main are
        // left alone.
        if (MainCall != null)
        {
            m_jobs.Add("OnExternalDeviceCallFinished", MainCall.FinishCallAsync());
        }
    }
    
    private void TriggerCallsListChanged(BaseCall call)
    {
        try
        {
            // The logged count covers m_calls only, not pending outgoing calls.
            m_logger?.LogDebug("Call list changed, count={0}", m_calls.Count);
            // Handler exceptions are logged and not passed to the caller, so call handling
            // continues.
            CallsListChanged?.Invoke();
            // The device is updated for the call that changed, in the background.
            m_jobs.Add("Main call state", UpdateDevicesOnCallingAsync(call));
        }
        catch (Exception exception)
        {
            m_logger?.LogError(exception, $"Exception in CallsListChanged event handler after action on call '{call.CallInfo}'.");
        }
    }

    private void TriggerMainCallChanged(CallInfo callInfo)
    {
        try
        {
            m_logger?.LogDebug("Main call changed to {0}", MainCall?.CallInfo);
            MainCallChanged?.Invoke();
            // The device is updated from the current MainCall, not from the callInfo argument.
            m_jobs.Add("Main call state", UpdateDevicesOnCallStartedAsync());
        }
        catch (Exception exception)
        {
            m_logger?.LogError(exception, $"Exception in MainCallChanged event handler after action on call '{callInfo}'.");
        }
    }

    private async Task UpdateCallRingtoneStateAsync()
    {
        await m_incomingAudioSemaphore.WaitAsync().ConfigureAwait(false);
        try
        {
            var calls = GetCalls();
            // Audio preparation is offered only when there is no main call, to the first ringing
            // incoming call that is not stopped.
            var incomingToPrepare = this.MainCall == null
                ? calls.OfType<IncomingCall>().FirstOrDefault(c => c.State == CallState.Dialing && !c.IsStopped)
                : null;

            // When the preparing call changes, the old one gets a predicate that is always false,
            // which withdraws its preparation.
            if (!ReferenceEquals(m_preparingIncomingCall, incomingToPrepare))
            {
                var old = m_preparingIncomingCall;
                m_preparingIncomingCall = incomingToPrepare;

                if (old != null)
                {
                    await old.UpdateAudioPreparationAsync(() => false).ConfigureAwait(false);
                }   
            }
            
            if (this.MainCall == null)
            {
                // The ringtone plays while any incoming call is ringing, even if that call is
                // stopped and so is not preparing audio.
                if (calls.Any(c => c is IncomingCall && c.State == CallState.Dialing))
                {
                    var selectedDevices = await m_deviceService.GetSelectedDevicesAsync().ConfigureAwait(false);
                    await m_ringtoneService.StartPlayingAsync(RingtoneType.IncomingCallRingtone, selectedDevices.RingingId).ConfigureAwait(false);
        
                    if (incomingToPrepare != null)
                    {
                        // The predicate is evaluated later by the call, so preparation lapses once
                        // a main call appears or another call takes over m_preparingIncomingCall.
                        m_jobs.Add("PrepareIncomingCallAudio", incomingToPrepare.UpdateAudioPreparationAsync(() => this.MainCall == null && ReferenceEquals(m_preparingIncomingCall, incomingToPrepare)));
                    }
                    
                    // Returning here skips the stop below while a call is still ringing.
                    return;
                }
            }

            // Reached when a main call exists or nothing is ringing.
            await m_ringtoneService.StopPlayingAsync(RingtoneType.IncomingCallRingtone).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, $"Error updating call ringtone state: {ex.Message}");
        }
        finally
        {
            // Released in finally, so a failure cannot block later ringtone updates.
            m_incomingAudioSemaphore.Release();
        }
    }

    private async Task UpdateDevicesOnCallStartedAsync()
    {
        // MainCall is read once, so both branches see the same call.
        var call = MainCall;
        // With no main call, the device is told the call ended, and state tracking of the outgoing
        // call is dropped.
        if (call == null)
        {
            await m_deviceService.OnCallFinishedAsync().ConfigureAwait(false);
            if (m_deviceCall != null)
            {
                m_deviceCall.CallStateChanged -= OnCallStateChanged;
                m_deviceCall = null;
            }
        }
        else if (call is IncomingCall)
        {
            var callParticipant = call.GetInitiator();
            var name = callParticipant == null ? null : GetTitle(callParticipant);
            await m_deviceService.OnCallStartedAsync(name).ConfigureAwait(false);
        }
    }

    private async Task UpdateDevicesOnCallingAsync(BaseCall call)
    {
        if (call is IncomingCall incomingCall)
        {
            // Finished incoming calls end the device call, and ringing ones show the caller's
            // title; other states are left to the main-call path.
            if (incomingCall.State == CallState.Finished)
            {
                await m_deviceService.OnCallFinishedAsync().ConfigureAwait(false);
            }
            else if (incomingCall.State == CallState.Dialing)
            {
                var callParticipant = call.GetInitiator();
                var name = callParticipant == null ? null : GetTitle(callParticipant);
                await m_deviceService.OnIncomingCallAsync(name).ConfigureAwait(false);
            }
        }
        else if (call is OutgoingCall)
        {
            // Outgoing calls show the joined participant titles on the device.
            var name = GetOutgoingCallTitle(call);
            await m_deviceService.OnOutgoingCallAsync(name).ConfigureAwait(false);

            // Only one outgoing call is tracked at a time; reporting the same call again adds no
            // second handler, and a different call moves the subscription to it.
            if (!ReferenceEquals(m_deviceCall, call))
            {
                if (m_deviceCall != null)
                {
                    m_deviceCall.CallStateChanged -= OnCallStateChanged;
                }
                m_deviceCall = call;
                m_deviceCall.CallStateChanged += OnCallStateChanged;
            }
        }
    }

    public string GetOutgoingCallTitle(BaseCall call)
    {
        // Returns null with no participants, one title for a single participant, and titles joined
        // with ", " for several, e.g. "Ops, Desk".
        var callParticipants = call.GetParticipants();

        string name = null;
        
        if (callParticipants != null && callParticipants.Length > 0)
        {
            if (callParticipants.Length == 1)
            {
                name = GetTitle(callParticipants.First());
            }
            else
            {
                StringBuilder stringBuilder = new StringBuilder(1000);
                foreach (var participant in callParticipants)
                {
                    if (stringBuilder.Length > 0)
                    {
                        stringBuilder.Append(", ");
                    }
                    stringBuilder.Append(GetTitle(participant));
                }
                name = stringBuilder.ToString();
            }
        }

        return name;
    }
    
    /// <summary>
    /// Outgoing call whose state changes are forwarded to the device; set in
    /// UpdateDevicesOnCallingAsync and cleared when there is no main call or on logout.
    /// </summary>
    private BaseCall? m_deviceCall;

    private void OnCallStateChanged(BaseCall call)
    {
        // Queued as a job, so the call raising the event does not wait for the device update.
        m_jobs.Add("CallsService.OnCallStateChangedAsync", OnCallStateChangedAsync(call));
    }

    private async Task OnCallStateChangedAsync(BaseCall call)
    {
        // Active reports the call start to the device, and Finished reports its end; other states
        // change nothing.
        if (call.State == CallState.Active)
        {
            var name = GetOutgoingCallTitle(call);
            await m_deviceService.OnCallStartedAsync(name).ConfigureAwait(false);
        }
        else if (call.State == CallState.Finished)
        {
            await m_deviceService.OnCallFinishedAsync().ConfigureAwait(false);
            
            if (m_deviceCall != null)
            {
                // On finish, the handler is removed from m_deviceCall, but the field keeps its
                // value until UpdateDevicesOnCallStartedAsync or another outgoing call replaces
                // it.
                m_deviceCall.CallStateChanged -= OnCallStateChanged;
            }
        }
    }
}
