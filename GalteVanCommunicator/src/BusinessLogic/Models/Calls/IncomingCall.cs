/*
 * Models an incoming call that already has its CallInfo at construction and stays in Dialing until
 * the user accepts it. Acceptance, direct or from a USB phone hook, marks the call answered,
 * raises Activating and activates it. It then sends the accept command at once, or, when the
 * network service is not connected, waits for IsConnectedChanged and sends it then. The accept
 * sequence sends a switch command, then the accept, and on success stops listening for connection
 * changes, stamps ActivatedAt and updates audio. While still dialing, UpdateAudioPreparationAsync
 * prepares or stops recording under the shared sound semaphore.
 */
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Services;
using GalteVan.Communicator.BusinessLogic.Services.CallRecorders;
using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages.Enums;
using GalteVan.Communicator.Sound;

namespace GalteVan.Communicator.BusinessLogic.Models.Calls;

public class IncomingCall : BaseCall
{
    /// <summary>
    /// Set once in AcceptCallAsync; blocks a second accept and is the only condition CanBeActivated
    /// checks.
    /// </summary>
    private bool m_isAnswered;

    private const int USB_HOOK_ACCEPT_GUARD_MS = 200;

    /// <summary>
    /// The field initializer runs during construction, so USB hook timing is measured from the
    /// moment the call object is created.
    /// </summary>
    private readonly long m_createdTimestamp = Stopwatch.GetTimestamp();
    /// <summary>
    /// 0 or 1, flipped with Interlocked.Exchange so the crash report is saved at most once per call
    /// even if several early HookOns race.
    /// </summary>
    private int m_fastUsbHookReported;

    public IncomingCall(
        CallInfo callInfo,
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
        CallInfo = callInfo;
        // CallInfo is already known here, so the sound processor receives it before any audio
        // preparation.
        callSoundProcessor.SetCallInfo(callInfo);
        m_participants.AddRange(callParticipants);
    }

    /// <summary>
    /// Raised after m_isAnswered is set and before TryActivateAsync runs.
    /// </summary>
    public event Action<IncomingCall>? Activating;

    /// <summary>
    /// shouldPrepare is read again after preparing, so a change during PrepareAsync is still seen.
    /// If it returns true and then false, audio is prepared and recording is then stopped.
    /// </summary>
    internal async Task UpdateAudioPreparationAsync(Func<bool> shouldPrepare)
    {
        // ObjectDisposedException ends the method without logging; other failures are logged and
        // never reach the caller.
        try
        {
            await m_soundSemaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                // Only a live call that is still ringing is touched; once answered or finished,
                // audio is handled elsewhere.
                if (m_isFinished != 0 || State != CallState.Dialing)
                    return;

                if (!IsStopped && shouldPrepare())
                    await m_callSoundProcessor.PrepareAsync().ConfigureAwait(false);

                if (State == CallState.Dialing && (IsStopped || !shouldPrepare()))
                    await m_callSoundProcessor.StopRecordingAsync().ConfigureAwait(false);
            }
            finally
            {
                m_soundSemaphore.Release();
            }
        }
        catch (ObjectDisposedException)
        {
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, "Call {Call}: failed to prepare incoming audio", CallInfo);
        }
    }

    public Task AcceptCallFromUsbPhoneAsync(string phoneId)
    {
        if (m_isFinished != 0 || m_isAnswered || State != CallState.Dialing)
            return Task.CompletedTask;

        // Example: a HookOn 150 ms after creation is logged and ignored, while one at 250 ms
        // accepts the call.
        double elapsedMs = Stopwatch.GetElapsedTime(m_createdTimestamp).TotalMilliseconds;
        if (elapsedMs >= USB_HOOK_ACCEPT_GUARD_MS)
            return AcceptCallAsync();

        m_logger?.LogWarning(
            "Call {Call}: USB HookOn ignored: elapsedMs={ElapsedMs:F3}, guardMs={GuardMs}, phoneId={PhoneId}",
            CallInfo,
            elapsedMs,
            USB_HOOK_ACCEPT_GUARD_MS,
            phoneId);

        if (Interlocked.Exchange(ref m_fastUsbHookReported, 1) == 0)
        {
            CrashService.SaveUnhandledException(new TestException(
                $"USB HookOn ignored within {USB_HOOK_ACCEPT_GUARD_MS} ms of an incoming call; " +
                $"see the attached log for call, device and timing. ",
                "UsbPhoneFastHookOn"));
        }

        return Task.CompletedTask;
    }

    public async Task AcceptCallAsync()
    {
        try
        {
            // Repeated accepts, including a fast USB accept followed by a UI accept, do nothing
            // after the first.
            if (m_isFinished != 0 || m_isAnswered)
                return;

            // Captured before activation so the branch below chooses between sending now and
            // waiting for a connection.
            IsConnecting = !m_callNetworkService.IsConnected;

            m_isAnswered = true;
            Activating?.Invoke(this);
            await TryActivateAsync().ConfigureAwait(false);

            if (IsConnecting)
            {
                // The handler fires on any connectivity change. SendAcceptCommandAsync rechecks
                // IsConnected and unsubscribes only after a successful accept; DisposeInternal
                // also unsubscribes.
                m_callNetworkService.IsConnectedChanged += OnIsConnectedChanged;
                return;
            }

            // Queued as a job rather than awaited, so AcceptCallAsync returns once activation is
            // done.
            m_jobs.Add("IncomingCall.SendAcceptCommandAsync", SendAcceptCommandAsync());
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, $"Call {CallInfo}: Error accepting call");
            FinishWithDelay();
        }
    }

    protected override bool CanBeActivated() => m_isAnswered;

    /// <summary>
    /// Passes true for the second argument, where OutgoingCall passes false.
    /// </summary>
    protected override Task SendFinishCommandAsync(CallState callStateBeforeFinish) =>
        m_callNetworkService.FinishCallAsync(CallInfo, true, callStateBeforeFinish, m_callSoundProcessor.MaxLatency);

    /// <summary>
    /// Nothing is sent right after activation; the accept command goes out through
    /// SendAcceptCommandAsync.
    /// </summary>
    protected override Task SendCommandAfterActivationAsync() => Task.CompletedTask;

    private void OnIsConnectedChanged() => m_jobs.Add("IncomingCall.OnIsConnectedChanged", SendAcceptCommandAsync());

    private async Task SendAcceptCommandAsync()
    {
        try
        {
            if (m_isFinished != 0 || !m_callNetworkService.IsConnected)
                return;

            await SendSwitchCommandAsync(false).ConfigureAwait(false);

            // Finishing can happen while the switch command is awaited; this check prevents
            // accepting a call that has already ended.
            if (m_isFinished != 0)
                return;

            var result = await m_callNetworkService.AcceptIncomingCallAsync(CallInfo).ConfigureAwait(false);
            // A rejected accept finishes the call instead of leaving it half-answered.
            if (!result.IsSuccess)
            {
                FinishWithDelay();
                return;
            }

            m_callNetworkService.IsConnectedChanged -= OnIsConnectedChanged;
            IsConnecting = false;
            ActivatedAt = DateTime.Now;
            TriggerCallStateChanged();

            await UpdateAudioAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, $"Call {CallInfo}: Failed to accept call internal");
        }
    }

    protected override void DisposeInternal() => m_callNetworkService.IsConnectedChanged -= OnIsConnectedChanged;
}
