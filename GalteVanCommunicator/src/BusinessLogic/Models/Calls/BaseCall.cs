/*
 * Models one telephony call: it keeps a locked list of participants, moves the call from Inactive
 * to Active to Finished, and passes each change on to the network service, the sound processor and
 * an optional recorder. Public operations return early once m_isFinished is set. Otherwise they
 * change flags, raise CallStateChanged or ParticipantsChanged, and then call UpdateAudioAsync,
 * which turns the current flags into one sound-processor setting while holding m_soundSemaphore.
 * Most network or audio failures go through FinishWithDelay, which queues FinishWithDelayAsync on
 * Jobs. That method and FinishCallAsync both claim m_isFinished with Interlocked.Exchange, so only
 * the first one to claim it tears down audio, invokes the finished callback and completes
 * m_finishCompletion. DisposeAsync waits on m_finishCompletion before it disposes shared
 * resources.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.ApplicationModel;
using GalteVan.Communicator.BusinessLogic.Services;
using GalteVan.Communicator.BusinessLogic.Services.CallRecorders;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages.Enums;
using GalteVan.Communicator.Sound;

namespace GalteVan.Communicator.BusinessLogic.Models.Calls;

/// <summary>
/// Subclasses must assign CallInfo and implement CanBeActivated and SendFinishCommandAsync. They
/// may override SendCommandAfterActivationAsync and DisposeInternal.
/// </summary>
public abstract class BaseCall : IAsyncDisposable
{
    /// <summary>
    /// Is 0 while the call is live and is set to 1 exactly once, by whichever finish path wins the
    /// Interlocked.Exchange. It is an int so that Interlocked can be used on it, and many guards
    /// read it without a lock.
    /// </summary>
    protected int m_isFinished = 0;
    /// <summary>
    /// Time the busy tone plays between switching to Finished and tearing audio down in
    /// FinishWithDelayAsync. Cancelling m_delayCancellationTokenSource cuts this wait short.
    /// </summary>
    private const int FINISH_DELAY_MS = 2500;
    private readonly ApplicationTokens m_applicationTokens;
    private readonly CallRecordService m_callRecordService;
    private readonly SoundDeviceManager m_soundDeviceManager;
    /// <summary>
    /// Invoked by the finish path that wins the race on m_isFinished, after audio teardown has been
    /// attempted.
    /// </summary>
    private readonly Action<BaseCall> m_onCallFinished;
    protected readonly Jobs m_jobs;
    protected readonly ILogger m_logger;
    protected readonly ICallNetworkService m_callNetworkService;
    /// <summary>
    /// Holds the participants and also serves as the lock for every participant change and for
    /// chaining updates in QueueParticipantUpdate.
    /// </summary>
    protected readonly List<CallParticipant> m_participants;
    /// <summary>
    /// Binary semaphore that serialises all calls into the sound processor (activation, audio
    /// updates, finishing audio). After DisposeAsync disposes it, later waits throw
    /// ObjectDisposedException, and the callers catch that.
    /// </summary>
    protected readonly SemaphoreSlim m_soundSemaphore;
    protected CallSoundProcessor? m_callSoundProcessor;
    /// <summary>
    /// Tail of the chain built by QueueParticipantUpdate. Each queued update starts only after the
    /// task stored here has finished.
    /// </summary>
    private Task m_participantUpdateTask = Task.CompletedTask;
    /// <summary>
    /// Linked to the application's Stopping token, so the finish delay ends early either on
    /// application shutdown or when FinishCallAsync is called with ignoreDelay.
    /// </summary>
    private CancellationTokenSource? m_delayCancellationTokenSource;
    /// <summary>
    /// Created lazily by the first RecordAsync and reused by later pause and resume calls.
    /// </summary>
    private CallRecorder? m_callRecorder;
    private bool m_isStopped;
    /// <summary>
    /// Completed by the finish path that wins. RunContinuationsAsynchronously keeps DisposeAsync's
    /// continuation from running inline inside TrySetResult.
    /// </summary>
    private readonly TaskCompletionSource m_finishCompletion = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// The constructor only stores dependencies and prepares the semaphore and delay token. The
    /// call starts Inactive, and nothing is sent or played until activation.
    /// </summary>
    public BaseCall(
        ApplicationTokens applicationTokens,
        CallRecordService callRecordService,
        ICallNetworkService callNetworkService,
        CallSoundProcessor callSoundProcessor,
        Jobs jobs,
        ILogger logger,
        Action<BaseCall> onCallFinished,
        SoundDeviceManager soundDeviceManager)
    {
        m_applicationTokens = applicationTokens;
        m_callRecordService = callRecordService;
        m_jobs = jobs;
        m_logger = logger;
        m_callNetworkService = callNetworkService;
        m_callSoundProcessor = callSoundProcessor;
        m_soundDeviceManager = soundDeviceManager;
        m_soundSemaphore = new SemaphoreSlim(1, 1);
        // This is the construction time for now. TryActivateAsync overwrites it when the call
        // becomes Active.
        ActivatedAt = DateTime.Now;
        m_participants = new List<CallParticipant>();
        m_onCallFinished = onCallFinished;
        m_delayCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(m_applicationTokens.Stopping);
    }

    public event Action? ParticipantsChanged;
    public event Action<BaseCall>? CallStateChanged;

    /// <summary>
    /// Left unset here and filled in by subclasses. Invites read CallInfo.CallId, so it must be
    /// assigned before they can do anything.
    /// </summary>
    public CallInfo CallInfo { get; protected set; } = default!;
    public bool IsHeld { get; private set; }
    public bool IsRecording { get; private set; }
    public bool IsParticipantsHeld { get; private set; }
    public bool IsStopped => m_isStopped;
    public bool IsMuted { get; private set; }
    public bool IsSpeakerSwitchedOn { get; private set; }
    public CallState State { get; private set; } = CallState.Inactive;
    public bool IsConnecting { get; protected set; }
    public EnTelephonyCloseResult? CloseServerResult { get; private set; }
    public bool IsTransferring { get; private set; }
    public bool HasAudioError { get; private set; }
    public bool HasError { get; private set; }
    public DateTime ActivatedAt { get; protected set; }

    /// <summary>
    /// Приглашает участника в звонок по идентификатору.
    /// </summary>
    /// <param name="participantId">Идентификатор приглашаемого участника</param>
    public async Task InviteParticipantAsync(long participantId)
    {
        // A cheap early exit without the lock. The check is repeated under the lock because the
        // call can finish in between.
        if (m_isFinished != 0)
            return;

        var isError = false;
        var participant = new CallParticipant { IsAccepted = false, ParticipantId = participantId };
        try
        {
            lock (m_participants)
            {
                if (m_isFinished != 0)
                    return;

                // Until CallInfo carries a positive CallId, invites are dropped silently and
                // nothing is sent.
                if (CallInfo.CallId <= 0)
                    return;

                // A repeated invite for an id that is already listed returns without sending a
                // second request.
                if (m_participants.Any(p => p.ParticipantId == participantId))
                    return;

                // The participant is added as not yet accepted before the network request is made.
                // ProcessInviteParticipantResultAsync removes it again if the invite fails.
                m_participants.Add(participant);
            }
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, "Call {Call}: Error inviting participant {ParticipantId}: {Message}", CallInfo, participantId, ex.Message);
            isError = true;
        }

        // The event and the network request run outside the lock, so handlers and awaits never
        // hold m_participants.
        if (isError)
        {
            FinishWithDelay(hasError: true, sendProtocolMessage: true);
        }
        else
        {
            TriggerParticipantsChanged();

            // The new participant has no ConnectionId yet, so a failed invite is undone by a
            // lookup on ParticipantId.
            await ProcessInviteParticipantResultAsync(participant).ConfigureAwait(continueOnCapturedContext: false);
        }
    }

    /// <summary>
    /// Приглашает участника в звонок по телефонному номеру.
    /// </summary>
    /// <param name="number">Телефонный номер приглашаемого участника</param>
    public async Task InviteParticipantAsync(string number)
    {
        // A null or empty number is ignored before any state is checked.
        if (string.IsNullOrEmpty(number))
            return;

        if (m_isFinished != 0)
            return;

        var isError = false;
        var participant = new CallParticipant { IsAccepted = false, PhoneNumber = number };
        try
        {
            lock (m_participants)
            {
                if (m_isFinished != 0)
                    return;

                if (CallInfo.CallId <= 0)
                    return;

                // Duplicates are detected by exact string equality of the number, so the same
                // number written differently counts as a new participant.
                if (m_participants.Any(p => p.PhoneNumber == number))
                    return;

                m_participants.Add(participant);
            }
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, "Call {Call}: Error inviting participant " +
                                   "#{PhoneNumber}: {Message}", CallInfo, participant.PhoneNumber, ex.Message);
            isError = true;
        }

        if (isError)
        {
            FinishWithDelay(hasError: true, sendProtocolMessage: true);
        }
        else
        {
            TriggerParticipantsChanged();

            await ProcessInviteParticipantResultAsync(participant).ConfigureAwait(continueOnCapturedContext: false);
        }
    }

    /// <summary>
    /// Осуществляет перевод звонка на указанного участника по идентификатору.
    /// </summary>
    /// <param name="participantId">Идентификатор участника, на которого осуществляется перевод</param>
    public async Task TransferAsync(long participantId)
    {
        if (m_isFinished != 0)
            return;

        // IsTransferring is raised before the request so listeners see the transfer in progress.
        // Only a failed result clears it here; after success it stays true until
        // CancelTransferring or the end of the call.
        IsTransferring = true;
        TriggerCallStateChanged();

        var result = await m_callNetworkService.TransferCallAsync(CallInfo, participantId).ConfigureAwait(continueOnCapturedContext: false);
        if (!result.IsSuccess)
        {
            IsTransferring = false;
            TriggerCallStateChanged();
        }

        // Audio is refreshed whether or not the transfer request succeeded.
        await UpdateAudioAsync().ConfigureAwait(continueOnCapturedContext: false);
    }

    /// <summary>
    /// Осуществляет перевод звонка на указанный номер телефона.
    /// </summary>
    /// <param name="number">Телефонный номер, на который осуществляется перевод</param>
    public async Task TransferAsync(string number)
    {
        if (m_isFinished != 0)
            return;

        IsTransferring = true;
        TriggerCallStateChanged();

        var result = await m_callNetworkService.TransferCallAsync(CallInfo, number).ConfigureAwait(continueOnCapturedContext: false);
        if (!result.IsSuccess)
        {
            IsTransferring = false;
            TriggerCallStateChanged();
        }

        await UpdateAudioAsync().ConfigureAwait(continueOnCapturedContext: false);
    }

    /// <summary>
    /// Присоединяет звонок к указанному звонку.
    /// </summary>
    /// <param name="targetCallId">Идентификатор звонка, к которому осуществляется присоединение</param>
    /// <param name="isTransferMode">Признак режима присоединения при переводе</param>
    public async Task JoinAsync(long targetCallId, bool isTransferMode)
    {
        if (m_isFinished != 0)
            return;

        IsTransferring = true;
        TriggerCallStateChanged();

        var result = await m_callNetworkService.JoinCallAsync(CallInfo, targetCallId, isTransferMode).ConfigureAwait(continueOnCapturedContext: false);
        if (!result.IsSuccess)
        {
            IsTransferring = false;
            TriggerCallStateChanged();
        }

        await UpdateAudioAsync().ConfigureAwait(continueOnCapturedContext: false);
    }

    /// <summary>
    /// Обрабатывает нажатие клавиши телефона во время активного звонка.
    /// </summary>
    /// <param name="key">Нажатая клавиша (цифра 0-9 или символ '*', '+')</param>
    /// <returns>true, если клавиша была успешно обработана и отправлена; иначе — false</returns>
    public async Task<bool> ProcessKeyAsync(char key)
    {
        try
        {
            // && binds tighter than ||, so a key is refused when the call is not Active, or when
            // it is neither a digit nor '*' or '+'. For example, '#' in an Active call is outside
            // '0'..'9' and is not '*' or '+', so the method returns false without sending
            // anything.
            if (State != CallState.Active || (key < '0' || key > '9') && key != '*' && key != '+')
                return false;

            var result = await m_callNetworkService.SendDtmfKeyAsync(CallInfo, key).ConfigureAwait(continueOnCapturedContext: false);
            return result.IsSuccess;
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, "Call {Call}: Error processing key '{Key}': {Message}", CallInfo, key, ex.Message);
        }

        return false;
    }

    /// <summary>
    /// Отменяет текущий процесс перевода звонка.
    /// </summary>
    public void CancelTransferring()
    {
        if (m_isFinished != 0)
            return;

        if (!IsTransferring)
            return;

        IsTransferring = false;
        TriggerCallStateChanged();

        // This method is synchronous, so the audio refresh is handed to Jobs instead of being
        // awaited.
        m_jobs.Add(nameof(UpdateAudioAsync), UpdateAudioAsync());
    }

    /// <summary>
    /// Получает массив текущих участников активного звонка.
    /// </summary>
    /// <returns>Массив объектов <see cref="CallParticipant"/>; пустой массив, если звонок находится в состоянии завершения</returns>
    public CallParticipant[] GetParticipants()
    {
        // After finishing, callers get an empty array even though the list may still hold entries.
        if (m_isFinished != 0)
            return Array.Empty<CallParticipant>();

        // A copy is taken under the lock so callers can enumerate it without holding
        // m_participants.
        lock (m_participants)
            return m_participants.ToArray();
    }

    /// <summary>
    /// Получает участника текущего активного звонка, являющегося инициатором.
    /// </summary>
    /// <returns>
    /// Объект <see cref="CallParticipant"/>, определённый как инициатор звонка, или <c>null</c>, если инициатор не найден.
    /// </returns>
    public CallParticipant? GetInitiator()
    {
        lock (m_participants)
        {
            // For incoming calls, participants with a positive InviteGroup are skipped. If that
            // leaves nobody, every participant is considered. The query is lazy and is evaluated
            // inside this lock.
            var participants = m_participants.Where(p => this is not IncomingCall || p.InviteGroup <= 0);
            if (!participants.Any())
                participants = m_participants;

            // Returns the first participant of type User, Extended or PSTN. Otherwise it returns
            // the first candidate, or null when the list is empty.
            foreach (var participant in participants)
            {
                switch (participant.Type)
                {
                    case ParticipantType.User:
                    case ParticipantType.Extended:
                    case ParticipantType.PSTN:
                        return participant;

                    default:
                        continue;
                }
            }

            return participants.FirstOrDefault();
        }
    }

    /// <summary>
    /// Удаляет участника из списка активных участников звонка.
    /// </summary>
    /// <param name="participantConnectionId">Идентификатор соединения участника</param>
    /// <param name="participantId">Идентификатор участника</param>
    /// <param name="phoneNumber">Телефонный номер участника</param>
    public async Task RemoveParticipantAsync(long participantConnectionId, long participantId, string phoneNumber)
    {
        if (m_isFinished != 0)
            return;

        var isError = false;
        try
        {
            lock (m_participants)
            {
                if (m_isFinished != 0)
                    return;

                // The lookup tries the connection id first, then the participant id, else the
                // phone number (see GetParticipant).
                var participant = GetParticipant(participantConnectionId, participantId, phoneNumber);
                if (participant == null)
                    return;

                m_participants.Remove(participant);
                // Removing an accepted participant can change whether all remaining accepted
                // participants have audio off, so remote hold is recomputed.
                UpdateIsParticipantsHeld();
            }
        }
        catch (ObjectDisposedException)
        {
            return;
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, "Call {Call}: Error removing participant " +
                                   "#{ParticipantId}/{ParticipantConnectionId} without sending command (phone {PhoneNumber}): {Message}",
                CallInfo, participantId, participantConnectionId, phoneNumber, ex.Message);
            isError = true;
        }

        if (isError)
        {
            FinishWithDelay(hasError: true, sendProtocolMessage: true);
        }
        else
        {
            TriggerParticipantsChanged();

            await UpdateAudioAsync().ConfigureAwait(continueOnCapturedContext: false);
        }
    }

    /// <summary>
    /// Обновляет информацию об участнике звонка.
    /// </summary>
    /// <param name="newParticipant">Новая информация об участнике</param>
    public async Task UpdateParticipantAsync(CallParticipant newParticipant)
    {
        if (m_isFinished != 0)
            return;

        var isError = false;
        try
        {
            lock (m_participants)
            {
                if (m_isFinished != 0)
                    return;

                // Works as an upsert: a matching entry is removed and the new object is appended
                // at the end, so the participant's position in the list can change.
                var participant = GetParticipant(newParticipant.ConnectionId, newParticipant.ParticipantId, newParticipant.PhoneNumber);
                if (participant != null)
                    m_participants.Remove(participant);

                m_participants.Add(newParticipant);
                UpdateIsParticipantsHeld();
            }
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, "Call {Call}: Error updating participant ({ParticipantId}): {Message}", CallInfo, newParticipant.ParticipantId, ex.Message);
            isError = true;
        }

        if (isError)
        {
            FinishWithDelay(hasError: true, sendProtocolMessage: true);
        }
        else
        {
            TriggerParticipantsChanged();
            // TryActivateAsync may move the call to Active and runs its own audio refresh. The
            // following UpdateAudioAsync covers the case where no activation happened.
            await TryActivateAsync().ConfigureAwait(continueOnCapturedContext: false);
            await UpdateAudioAsync().ConfigureAwait(continueOnCapturedContext: false);
        }
    }

    /// <summary>
    /// Обновляет состояние участника звонка (принят или нет, включен звук или нет).
    /// </summary>
    /// <param name="participantConnectionId">Идентификатор соединения участника</param>
    /// <param name="isAccepted">Признак того, что участник принят</param>
    /// <param name="isAudioOff">Признак того, что звук отключён</param>
    public async Task UpdateParticipantStateAsync(long participantConnectionId, bool isAccepted, bool isAudioOff)
    {
        if (m_isFinished != 0)
            return;

        var isError = false;
        try
        {
            lock (m_participants)
            {
                if (m_isFinished != 0)
                    return;

                var participant = m_participants.FirstOrDefault(p => p.ConnectionId == participantConnectionId);
                if (participant == null)
                    return;

                // The participant is replaced with a fresh copy instead of being mutated, so
                // objects handed out earlier by GetParticipants keep their old values. When
                // nothing changed, the list is left alone.
                if (participant.IsAccepted != isAccepted || participant.IsAudioOff != isAudioOff)
                {
                    var newParticipant = new CallParticipant()
                    {
                        ConnectionId = participant.ConnectionId,
                        IdExt = participant.IdExt,
                        InviteGroup = participant.InviteGroup,
                        IsAccepted = isAccepted,
                        IsAudioOff = isAudioOff,
                        ModuleId = participant.ModuleId,
                        ModuleIdExt = participant.ModuleIdExt,
                        Name = participant.Name,
                        NameExt = participant.NameExt,
                        ParticipantId = participant.ParticipantId,
                        PhoneNumber = participant.PhoneNumber,
                        Type = participant.Type,
                        Url = participant.Url,
                        UrlExt = participant.UrlExt,
                    };

                    // The index is taken before removal so the copy goes back into the same slot
                    // and the order of participants is kept.
                    var participantIndex = m_participants.IndexOf(participant);
                    m_participants.Remove(participant);
                    m_participants.Insert(participantIndex, newParticipant);

                    UpdateIsParticipantsHeld();
                }
            }
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, "Call {Call}: Error updating participant state " +
                                   "(#{ParticipantConnectionId},{IsAccepted},{IsAudioOff}): {Message}",
                                     CallInfo, participantConnectionId, isAccepted, isAudioOff, ex.Message);
            isError = true;
        }

        if (isError)
        {
            FinishWithDelay(hasError: true, sendProtocolMessage: true);
        }
        else
        {
            TriggerParticipantsChanged();
            await TryActivateAsync().ConfigureAwait(continueOnCapturedContext: false);
            await UpdateAudioAsync().ConfigureAwait(continueOnCapturedContext: false);
        }
    }

    /// <summary>
    /// Завершает активный звонок: меняет состояние на <see cref="CallState.Finished"/>,
    /// оповещает о смене состояния и освобождает ресурсы.
    /// Если <paramref name="sendProtocolMessage"/> = true, отправляет команду завершения звонка.
    /// </summary>
    /// <param name="sendProtocolMessage">Отправлять ли команду завершения звонка</param>
    public async Task FinishCallAsync(bool sendProtocolMessage = true, bool ignoreDelay = false)
    {
        try
        {
            // On the MAUI main thread, ForceYielding makes the await always yield. Because no
            // context is captured, the rest of the teardown runs on the thread pool instead of the
            // UI thread.
            if (MainThread.IsMainThread)
                await Task.CompletedTask.ConfigureAwait(ConfigureAwaitOptions.ForceYielding);

            // If another finish already claimed the call, this call only shortens the pending
            // delay when ignoreDelay is set. It leaves the callback and m_finishCompletion to the
            // winner.
            if (Interlocked.Exchange(ref m_isFinished, 1) != 0)
            {
                if (ignoreDelay)
                {
                    try
                    {
                        m_delayCancellationTokenSource?.Cancel();
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                }

                return;
            }

            // The state from before the finish is passed to the subclass, so its finish command
            // can depend on whether the call had become Active.
            var oldState = State;
            State = CallState.Finished;
            TriggerCallStateChanged();

            if (sendProtocolMessage)
                m_jobs.Add("m_callService.FinishCall", SendFinishCommandAsync(oldState));

            // Unlike the delayed path, this path has no busy tone and no pause: audio is silenced
            // and released straight away.
            await FinishAudioAsync().ConfigureAwait(continueOnCapturedContext: false);
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, "Call {Call}: Error finishing call: {Message}", CallInfo, ex.Message);
        }

        try
        {
            // Runs in its own try block so the callback is invoked even if the teardown above
            // threw.
            m_onCallFinished?.Invoke(this);
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, "Call {Call}: Error finishing with delay: {Message}", CallInfo, ex.Message);
        }

        // TrySetResult lets DisposeAsync continue.
        m_finishCompletion.TrySetResult();
    }

    /// <summary>
    /// Синхронно запускает задачу асинхронного завершения звонка с задержкой,
    /// устанавливая текущее состояние и сохраняя информацию об ошибках.
    /// </summary>
    /// <param name="closeResult">Результат закрытия звонка на сервере</param>
    /// <param name="hasAudioError">Признак возникновения аудиоошибки</param>
    /// <param name="hasError">Признак возникновения общей ошибки</param>
    /// <param name="sendProtocolMessage">Отправлять ли сообщение протокола</param>
    public void FinishWithDelay(EnTelephonyCloseResult? closeResult = null, bool hasAudioError = false, bool hasError = false, bool sendProtocolMessage = true)
    {
        // Fire-and-forget so synchronous callers such as ProcessVoicePacket can end the call.
        // Extra calls are harmless because only the first one to claim m_isFinished does any work.
        m_jobs.Add("FinishWithStatusAsync", FinishWithDelayAsync(closeResult, hasAudioError, hasError, sendProtocolMessage));
    }

    /// <summary>
    /// Обрабатывает входящий аудио/голос пакет.
    /// </summary>
    /// <param name="data">payload пакета</param>
    public void ProcessVoicePacket(Span<byte> data)
    {
        try
        {
            // Packets are dropped only when the call is finished and not Active. In the short
            // window after m_isFinished is set but before State becomes Finished, packets still
            // reach the processor.
            if (m_isFinished != 0 && State != CallState.Active)
                return;

            m_callSoundProcessor?.ProcessVoiceData(data);
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, "Call {Call}: Error processing voice packet: {Message}", CallInfo, ex.Message);
            // Any failure while processing voice data ends the call with HasError.
            FinishWithDelay(hasError: true, sendProtocolMessage: true);
        }
    }

    /// <summary>
    /// Ставит звонок на удержание.
    /// </summary>
    public async Task HoldAsync()
    {
        if (m_isFinished != 0)
            return;

        if (IsHeld)
            return;

        // Hold and mute exclude each other: holding clears mute, and muting clears hold. Hold does
        // not check State.
        IsHeld = true;
        IsMuted = false;
        TriggerCallStateChanged();

        // Pausing the recording, refreshing audio (Active plus IsHeld gives beeps only) and
        // telling the server that audio is off all run at the same time.
        var stopRecordTask = m_callRecorder?.PauseAsync() ?? Task.CompletedTask;
        var updateAudioTask = UpdateAudioAsync();
        var sendCommandTask = SendSwitchCommandAsync(true);

        await Task.WhenAll(stopRecordTask, updateAudioTask, sendCommandTask).ConfigureAwait(continueOnCapturedContext: false);
    }

    /// <summary>
    /// Снимает звонок с удержания.
    /// </summary>
    public async Task UnholdAsync()
    {
        if (m_isFinished != 0)
            return;

        if (!IsHeld)
            return;

        IsHeld = false;
        IsMuted = false;
        TriggerCallStateChanged();

        // The recorder is resumed only if IsRecording is still true. A recording paused by
        // StopRecordAsync stays paused.
        var startRecordTask = IsRecording ? m_callRecorder?.ResumeAsync() ?? Task.CompletedTask : Task.CompletedTask;
        var updateAudioTask = UpdateAudioAsync();
        var sendCommandTask = SendSwitchCommandAsync(false);

        await Task.WhenAll(startRecordTask, updateAudioTask, sendCommandTask).ConfigureAwait(continueOnCapturedContext: false);
    }

    /// <summary>
    /// Отключает звук во время текущего активного звонка.
    /// </summary>
    public async Task MuteAsync()
    {
        if (m_isFinished != 0)
            return;

        if (IsMuted)
            return;

        IsMuted = true;
        IsHeld = false;
        TriggerCallStateChanged();

        await UpdateAudioAsync().ConfigureAwait(continueOnCapturedContext: false);
    }

    /// <summary>
    /// Включает звук для текущего активного звонка.
    /// </summary>
    public async Task UnmuteAsync()
    {
        if (m_isFinished != 0)
            return;

        if (!IsMuted)
            return;

        IsMuted = false;
        IsHeld = false;
        TriggerCallStateChanged();

        await UpdateAudioAsync().ConfigureAwait(continueOnCapturedContext: false);
    }

    /// <summary>
    /// Останавливает текущий активный звонок, отключая аудио и приостанавливая запись.
    /// </summary>
    public async Task StopAsync()
    {
        if (m_isFinished != 0)
            return;

        if (m_isStopped)
            return;

        // Stopping is separate from hold and raises no CallStateChanged. UpdateAudioAsync checks
        // m_isStopped first and turns off playback and the microphone, passing null for every
        // tone.
        m_isStopped = true;

        var stopRecordTask = m_callRecorder?.PauseAsync() ?? Task.CompletedTask;
        var updateAudioTask = UpdateAudioAsync();
        var sendCommandTask = SendSwitchCommandAsync(true);

        await Task.WhenAll(stopRecordTask, updateAudioTask, sendCommandTask).ConfigureAwait(continueOnCapturedContext: false);

        m_logger.LogDebug("Call {CallInfo}: Call stopped", CallInfo);
    }

    /// <summary>
    /// Возобновляет текущий приостановленный звонок, восстанавливая аудио и, при необходимости, запись.
    /// </summary>
    public async Task ResumeAsync()
    {
        if (m_isFinished != 0)
            return;

        if (!m_isStopped)
            return;

        m_isStopped = false;

        // As in UnholdAsync, recording resumes only if IsRecording is true.
        var startRecordTask = IsRecording ? m_callRecorder?.ResumeAsync() ?? Task.CompletedTask : Task.CompletedTask;
        var updateAudioTask = UpdateAudioAsync();
        var sendCommandTask = SendSwitchCommandAsync(false);

        await Task.WhenAll(startRecordTask, updateAudioTask, sendCommandTask).ConfigureAwait(continueOnCapturedContext: false);

        m_logger.LogDebug("Call {CallInfo}: Call resumed", CallInfo);
    }

    /// <summary>
    /// Запускает запись активного звонка, создавая <see cref="CallRecorder"/> при необходимости.
    /// </summary>
    public async Task RecordAsync()
    {
        if (m_isFinished != 0)
            return;

        if (IsRecording)
            return;

        var success = false;
        // The first RecordAsync creates a recorder keyed by the CallId text and starts it. Later
        // calls resume the same recorder.
        if (m_callRecorder == null)
        {
            m_callRecorder = m_callRecordService.CreateRecorder(this.CallInfo, CallInfo.CallId.ToString());
            success = await m_callRecorder.StartAsync().ConfigureAwait(continueOnCapturedContext: false);
        }
        else
        {
            success = await m_callRecorder.ResumeAsync().ConfigureAwait(continueOnCapturedContext: false);
        }

        // IsRecording changes only when the recorder reports success. Audio is refreshed either
        // way.
        if (success)
        {
            IsRecording = true;
            TriggerCallStateChanged();
        }

        await UpdateAudioAsync().ConfigureAwait(continueOnCapturedContext: false);
    }

    /// <summary>
    /// Останавливает запись активного звонка и освобождает ресурсы, связанные с <see cref="CallRecorder"/>.
    /// </summary>
    public async Task StopRecordAsync()
    {
        if (m_isFinished != 0)
            return;

        if (!IsRecording)
            return;

        if (m_callRecorder != null)
        {
            // The recorder is paused, not disposed, so a later RecordAsync can resume it. It is
            // finalised with FinishAsync in FinishAudioAsync.
            var success = await m_callRecorder.PauseAsync().ConfigureAwait(continueOnCapturedContext: false);
            if (success)
            {
                IsRecording = false;
                TriggerCallStateChanged();
            }
        }

        await UpdateAudioAsync().ConfigureAwait(continueOnCapturedContext: false);
    }

    /// <summary>
    /// Освобождает ресурсы звонка.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        try
        {
            // Either finishes the call now or, if a finish is already running, cancels its delay.
            // It then waits on m_finishCompletion so the semaphore and token source are not
            // disposed while the winning finish path still uses them.
            await FinishCallAsync(ignoreDelay: true).ConfigureAwait(false);
            await m_finishCompletion.Task.ConfigureAwait(false);
            m_delayCancellationTokenSource?.Dispose();
            // After this, any WaitAsync throws ObjectDisposedException. UpdateAudioAsync,
            // TryActivateAsync and FinishAudioAsync catch it.
            m_soundSemaphore.Dispose();
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, "Call {Call}: Error disposing call", CallInfo);
        }

        try
        {
            // Each release step has its own try block, so a failure in one is logged and the
            // remaining steps still run.
            m_callSoundProcessor?.Dispose();
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, "Call {Call}: Error disposing call sound processor", CallInfo);
        }

        try
        {
            m_callRecorder?.Dispose();
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, "Call {Call}: Error disposing call recorder", CallInfo);
        }

        try
        {
            DisposeInternal();
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, "Call {Call}: Error disposing internal", CallInfo);
        }
    }

    /// <summary>
    /// Chains update delegates so that each one starts only after the previous task has completed.
    /// With TaskContinuationOptions.None this happens whether that task succeeded or faulted.
    /// Unwrap makes the chain wait for the inner task, the lock guards the swap of the tail, and
    /// TaskScheduler.Default keeps the delegates off the UI thread.
    /// </summary>
    internal Task QueueParticipantUpdate(Func<Task> update)
    {
        lock (m_participants)
        {
            m_participantUpdateTask = m_participantUpdateTask
                .ContinueWith(
                    _ => update(),
                    CancellationToken.None,
                    TaskContinuationOptions.None,
                    TaskScheduler.Default)
                .Unwrap();

            return m_participantUpdateTask;
        }
    }

    /// <summary>
    /// Hook for subclass cleanup, called last in DisposeAsync.
    /// </summary>
    protected virtual void DisposeInternal()
    {
    }

    protected void UpdateIsParticipantsHeld()
    {
        lock (m_participants)
        {
            // Remote hold requires the call to be past Inactive, at least one accepted
            // participant, and audio off for every accepted participant. For example: two accepted
            // participants with one audio on gives false; both with audio off gives true; nobody
            // accepted gives false.
            IsParticipantsHeld = State != CallState.Inactive &&
                m_participants.Any(p => p.IsAccepted) &&
                !m_participants.Any(p => p.IsAccepted && !p.IsAudioOff);
            m_logger?.LogDebug("Call {Call}: Remote hold={RemoteHold}, participants={Participants}, accepted={Accepted}, accepted_audio_on={AcceptedAudioOn}",
                CallInfo,
                IsParticipantsHeld,
                m_participants.Count,
                m_participants.Count(p => p.IsAccepted),
                m_participants.Count(p => p.IsAccepted && !p.IsAudioOff));
        }
    }

    protected void TriggerParticipantsChanged()
    {
        try
        {
            ParticipantsChanged?.Invoke();
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, "Call {Call}: Error triggering participants changed: {Message}", CallInfo, ex.Message);
        }
    }

    protected async Task TryActivateAsync()
    {
        // A quick check outside the semaphore. It is repeated once the semaphore is held.
        if (State != CallState.Inactive)
            return;

        var canActivate = CanBeActivated();
        m_logger?.LogDebug(
            "[CallActivationCheck] Call {Call}: state={State}, finished={Finished}, canActivate={CanActivate}, reason={Reason}",
            CallInfo,
            State,
            m_isFinished != 0,
            canActivate,
            canActivate ? "None" : "ActivationConditionsNotMet");
        if (!canActivate)
            return;

        var shouldFinish = false;
        try
        {
            // Held while the processor starts so that no UpdateAudioAsync can interleave with
            // activation.
            await m_soundSemaphore.WaitAsync().ConfigureAwait(continueOnCapturedContext: false);
            try
            {
                if (m_isFinished != 0 || State != CallState.Inactive)
                    return;

                ActivatedAt = DateTime.Now;
                // State becomes Active before the processor starts. If starting fails, the call
                // stays Active until FinishWithDelay moves it to Finished.
                State = CallState.Active;

                var devices = await m_callSoundProcessor!.GetSelectedDevicesAsync().ConfigureAwait(false);

                // Only accepted participants' ids are passed to the processor. GetParticipants
                // takes the list lock inside the semaphore, so the lock order is semaphore, then
                // list.
                var remoteIds = GetParticipants()
                    .Where(p => p.IsAccepted)
                    .Select(p => p.ParticipantId)
                    .ToArray();

                var started = await m_callSoundProcessor!.StartAsync(devices, remoteIds).ConfigureAwait(false);
                if (!started)
                    shouldFinish = true;
                else
                    m_logger?.LogDebug("Call {0}: Call activated", CallInfo);
            }
            catch (Exception ex)
            {
                m_logger?.LogError(ex, "Call {Call}: Error trying activate: {Message}", CallInfo, ex.Message);
                shouldFinish = true;
            }
            finally
            {
                // The semaphore is released before the events and UpdateAudioAsync below.
                // SemaphoreSlim is not reentrant, so calling UpdateAudioAsync while holding it
                // would never return.
                m_soundSemaphore.Release();
            }
        }
        catch (ObjectDisposedException)
        {
            return;
        }

        // A failed start is reported as an audio error, and the finish command is sent.
        if (shouldFinish)
        {
            TriggerCallStateChanged();
            FinishWithDelay(hasAudioError: true, sendProtocolMessage: true);
        }
        else if (State != CallState.Inactive)
        {
            // Remote hold is recomputed now that State is no longer Inactive, which the hold
            // formula requires.
            UpdateIsParticipantsHeld();

            TriggerCallStateChanged();

            // The post-activation command and the audio refresh run at the same time.
            var sendCommandTask = SendCommandAfterActivationAsync();
            var updateAudioTask = UpdateAudioAsync();
            await Task.WhenAll(sendCommandTask, updateAudioTask).ConfigureAwait(continueOnCapturedContext: false);
        }
    }

    /// <summary>
    /// By default, the server is told that audio is on once the call activates.
    /// </summary>
    protected virtual Task SendCommandAfterActivationAsync()
    {
        return SendSwitchCommandAsync(false);
    }

    private async Task ProcessInviteParticipantResultAsync(CallParticipant participant)
    {
        ActionResult result;
        // A positive ParticipantId selects the invite by id. Otherwise the stored phone number is
        // used.
        if (participant.ParticipantId > 0)
        {
            result = await m_callNetworkService.InviteToCallAsync(CallInfo, participant.ParticipantId).ConfigureAwait(continueOnCapturedContext: false);
        }
        else
        {
            result = await m_callNetworkService.InviteToCallAsync(CallInfo, participant.PhoneNumber).ConfigureAwait(continueOnCapturedContext: false);
        }

        // A failed invite takes back the optimistic entry added by InviteParticipantAsync. That
        // removal also refreshes audio and raises ParticipantsChanged.
        if (!result.IsSuccess)
        {
            await RemoveParticipantAsync(participant.ConnectionId, participant.ParticipantId, participant.PhoneNumber).ConfigureAwait(continueOnCapturedContext: false);
        }
    }

    /// <summary>
    /// Уведомляет об изменении состояния.
    /// </summary>
    protected void TriggerCallStateChanged()
    {
        try
        {
            m_logger?.LogDebug("{0}: call state changed: state={1}, closeResult={2}, isAudioSuccess={3}, isSuccess={4}, isConnecting={5}",
                CallInfo, State, CloseServerResult, !HasAudioError, !HasError, IsConnecting);

            CallStateChanged?.Invoke(this);
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, "Call {Call}: Error triggering call state changed: {Message}", CallInfo, ex.Message);
        }
    }

    /// <summary>
    /// Отправляет команду управления звуком.
    /// </summary>
    /// <param name="isAudioOff">Признак выключения аудио</param>
    protected async Task SendSwitchCommandAsync(bool isAudioOff)
    {
        var success = false;
        try
        {
            var result = await m_callNetworkService.SwitchAudioAsync(CallInfo, isAudioOff).ConfigureAwait(continueOnCapturedContext: false);
            success = result.IsSuccess;
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, "Call {Call}: Error sending switch command: {Message}", CallInfo, ex.Message);
        }

        // Both a failed result and an exception end the call with HasError.
        if (!success)
        {
            FinishWithDelay(hasError: true, sendProtocolMessage: true);
        }
    }

    /// <summary>
    /// Обновляет состояние звука звонка.
    /// </summary>
    protected async Task UpdateAudioAsync()
    {
        // Returns early only when the call is both finished and stopped. In every other case the
        // branches below pick one processor setting.
        if (m_isFinished != 0 && m_isStopped)
            return;

        try
        {
            await m_soundSemaphore.WaitAsync().ConfigureAwait(continueOnCapturedContext: false);
            var success = true;
            try
            {
                // Stopped takes precedence over every state: playback and the microphone go off,
                // and null is passed for each tone.
                if (m_isStopped)
                {
                    success = await m_callSoundProcessor!.UpdateAudioAsync(
                        canPlay: false,
                        canReadMic: false,
                        playBeeps: null,
                        playBusy: null,
                        playCallWaiting: null).ConfigureAwait(continueOnCapturedContext: false);
                }
                else if (State == CallState.Inactive)
                {
                    // An Inactive call plays only the call-waiting tone.
                    success = await m_callSoundProcessor!.UpdateAudioAsync(
                        canPlay: false,
                        canReadMic: false,
                        playBeeps: false,
                        playBusy: false,
                        playCallWaiting: true).ConfigureAwait(continueOnCapturedContext: false);
                }
                else if (State == CallState.Active)
                {
                    // Local hold or remote hold plays beeps with playback and the microphone off.
                    if (IsHeld || IsParticipantsHeld)
                    {
                        success = await m_callSoundProcessor!.UpdateAudioAsync(
                            canPlay: false,
                            canReadMic: false,
                            playBeeps: true,
                            playBusy: false,
                            playCallWaiting: false).ConfigureAwait(continueOnCapturedContext: false);
                    }
                    else if (IsConnecting)
                    {
                        success = await m_callSoundProcessor!.UpdateAudioAsync(
                            canPlay: false,
                            canReadMic: false,
                            playBeeps: false,
                            playBusy: false,
                            playCallWaiting: true).ConfigureAwait(continueOnCapturedContext: false);
                    }
                    else
                    {
                        // A normal Active call plays sound, and the microphone is read unless
                        // IsMuted is set.
                        success = await m_callSoundProcessor!.UpdateAudioAsync(
                            canPlay: true,
                            canReadMic: !IsMuted,
                            playBeeps: false,
                            playBusy: false,
                            playCallWaiting: false).ConfigureAwait(continueOnCapturedContext: false);
                    }
                }
                else if (State == CallState.Finished)
                {
                    // A Finished call plays the busy tone. This is what sounds during
                    // FINISH_DELAY_MS.
                    success = await m_callSoundProcessor!.UpdateAudioAsync(
                        canPlay: false,
                        canReadMic: false,
                        playBeeps: false,
                        playBusy: true,
                        playCallWaiting: false).ConfigureAwait(continueOnCapturedContext: false);
                }
            }
            catch (Exception ex)
            {
                m_logger?.LogError(ex, "Error updating call audio: " + ex.Message);
                success = false;
            }
            finally
            {
                m_soundSemaphore.Release();
            }

            // A failed audio update ends the call with an audio error. During finishing this does
            // nothing, because m_isFinished is already set.
            if (!success)
            {
                FinishWithDelay(hasAudioError: true, sendProtocolMessage: true);
            }
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// Завершает воспроизведение звука разговора.
    /// </summary>
    private async Task<bool> FinishAudioAsync()
    {
        try
        {
            // Silences audio and finalises the recorder under the semaphore, then disposes the
            // processor and recorder outside it. Returns true only if disposal succeeded, and
            // false if the semaphore was already disposed.
            await m_soundSemaphore.WaitAsync().ConfigureAwait(continueOnCapturedContext: false);
            try
            {
                m_logger?.LogDebug("Call {0}: Finishing call audio start", CallInfo);

                // A stopped call gets the same all-off setting with null tones as in
                // UpdateAudioAsync. Otherwise every tone is explicitly turned off.
                if (m_isStopped)
                {
                    await m_callSoundProcessor!.UpdateAudioAsync(
                        canPlay: false,
                        canReadMic: false,
                        playBeeps: null,
                        playBusy: null,
                        playCallWaiting: null).ConfigureAwait(continueOnCapturedContext: false);
                }
                else
                {
                    await m_callSoundProcessor!.UpdateAudioAsync(
                        canPlay: false,
                        canReadMic: false,
                        playBeeps: false,
                        playBusy: false,
                        playCallWaiting: false).ConfigureAwait(continueOnCapturedContext: false);
                }

                // The recording is finalised before the recorder is disposed below.
                await (m_callRecorder?.FinishAsync() ?? Task.CompletedTask).ConfigureAwait(continueOnCapturedContext: false);

                m_logger?.LogDebug("Call {0}: Finishing call audio end", CallInfo);
            }
            catch (Exception ex)
            {
                m_logger?.LogError(ex, "Call {Call}: Error Finishing call audio: {Message}", CallInfo, ex.Message);
            }
            finally
            {
                m_soundSemaphore.Release();
            }

            try
            {
                m_callSoundProcessor?.Dispose();
                m_callRecorder?.Dispose();
                m_logger?.LogDebug("Call {0}: call sound processor disposed", CallInfo);
                return true;
            }
            catch (Exception ex)
            {
                m_logger?.LogError(ex, "Call {Call}: Error disposing call sound processor: {Message}", CallInfo, ex.Message);
            }
        }
        catch (ObjectDisposedException)
        {
        }

        return false;
    }

    /// <summary>
    /// Завершает звонок с задержкой.
    /// </summary>
    /// <param name="closeResult">Результат закрытия звонка</param>
    /// <param name="hasAudioError">Признак возникновения аудиоошибки</param>
    /// <param name="hasError">Признак возникновения ошибки</param>
    /// <param name="sendProtocolMessage">Идентификатор отправки сообщения на сервер</param>
    private async Task FinishWithDelayAsync(EnTelephonyCloseResult? closeResult = null, bool hasAudioError = false, bool hasError = false, bool sendProtocolMessage = true)
    {
        try
        {
            // Same race guard as FinishCallAsync. The loser returns without invoking the callback
            // or completing m_finishCompletion.
            if (Interlocked.Exchange(ref m_isFinished, 1) != 0)
                return;

            // The result flags are stored before CallStateChanged so handlers see them together
            // with the Finished state.
            CloseServerResult = closeResult;
            HasAudioError = hasAudioError;
            HasError = hasError;

            var oldState = State;
            State = CallState.Finished;
            TriggerCallStateChanged();

            if (sendProtocolMessage)
            {
                m_jobs.Add("m_callService.FinishWithDelayAsync", SendFinishCommandAsync(oldState));
            }

            // With State now Finished, this refresh starts the busy tone (unless the call is
            // stopped). The tone is then held for FINISH_DELAY_MS, or until the delay is
            // cancelled.
            await UpdateAudioAsync().ConfigureAwait(continueOnCapturedContext: false);
            await Task.Delay(FINISH_DELAY_MS, m_delayCancellationTokenSource!.Token).ConfigureAwait(continueOnCapturedContext: false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, "Call {Call}: Error finishing with delay: {Message}", CallInfo, ex.Message);
        }

        try
        {
            // Teardown runs even after a cancelled delay or an exception above.
            await FinishAudioAsync().ConfigureAwait(continueOnCapturedContext: false);
            m_onCallFinished?.Invoke(this);
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, "Call {Call}: Error finishing with delay: {Message}", CallInfo, ex.Message);
        }

        m_finishCompletion.TrySetResult();
    }

    /// <summary>
    /// Возвращает участника по идентификатору соединения, идентификатору участника или номеру телефона.
    /// </summary>
    /// <param name="participantConnectionId">Идентификатор соединения</param>
    /// <param name="participantId">Идентификатор участника</param>
    /// <param name="phoneNumber">Номер телефона участника</param>
    /// <returns>Объект <see cref="CallParticipant"/>, если участник найден.</returns>
    private CallParticipant? GetParticipant(long participantConnectionId, long participantId, string phoneNumber)
    {
        lock (m_participants)
        {
            CallParticipant? participant = null;
            // Ids of zero or less count as absent. Because of the else-if, the phone number is
            // tried only when participantId is not positive. For example, with participantId 5 not
            // in the list and a phone number that matches, the result is null.
            if (participantConnectionId > 0)
            {
                participant = m_participants.FirstOrDefault(p => p.ConnectionId == participantConnectionId);
            }

            if (participant == null && participantId > 0)
            {
                participant = m_participants.FirstOrDefault(p => p.ParticipantId == participantId);
            }
            else if (participant == null && !string.IsNullOrEmpty(phoneNumber))
            {
                participant = m_participants.FirstOrDefault(p => p.PhoneNumber == phoneNumber);
            }

            return participant;
        }
    }

    /// <summary>
    /// Decides whether an Inactive call may become Active. TryActivateAsync calls it outside the
    /// semaphore.
    /// </summary>
    protected abstract bool CanBeActivated();

    /// <summary>
    /// Receives the state from before Finished. Both finish paths queue it on Jobs instead of
    /// awaiting it.
    /// </summary>
    protected abstract Task SendFinishCommandAsync(CallState callStateBeforeFinish);
}
