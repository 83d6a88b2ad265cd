/*
 * Runs the audio side of one call around a single SoundManager with one input. Voice packets from
 * the network are queued until playback starts, then flushed in order and written straight to that
 * input. Captured microphone frames are read by one background loop, which passes them to the call
 * network service only while transmission is on. UpdateAudioAsync drives playback, capture and the
 * three ringtones together. PrepareAsync can create the manager and start capture early with
 * transmission off. SetCallInfo must come before the loop can start. Dispose stops the loop before
 * disposing the manager, and most shared flags change under one lock.
 */
using System.Buffers;
using System.Buffers.Binary;
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Services;
using GalteVan.Communicator.Sound;
using GalteVan.Communicator.Sound.Codecs.Abstractions;
using GalteVan.Communicator.Sound.Media;
using SoundActionResult = GalteVan.Communicator.Sound.Abstractions.ActionResult;

namespace GalteVan.Communicator.BusinessLogic.Models.Calls;

public class CallSoundProcessor : IDisposable
{
  public CallSoundProcessor(
    ICodecFactory     codecFactory,
    Jobs              jobs,
    ApplicationTokens applicationTokens,
    ICallNetworkService callNetworkService,
    ILoggerFactory    loggerFactory,
    RingtoneService   ringtoneService,
    SettingsService   settingsService,
    DeviceService     deviceService,
    VolumeService     volumeService)
  {
    m_codecFactory      = codecFactory;
    m_jobs              = jobs;
    m_callNetworkService = callNetworkService;
    m_applicationTokens = applicationTokens;

    m_loggerFactory = loggerFactory;
    m_settingsService = settingsService;
    m_deviceService = deviceService;
    m_ringtoneService = ringtoneService;
    m_volumeService = volumeService;
    m_logger = loggerFactory.CreateLogger<CallSoundProcessor>();
  }

  /// <summary>
  /// Set only after a write to the input is accepted, and only ever raised to the larger latency.
  /// Nothing here resets it, so it holds the worst playing latency seen since construction.
  /// </summary>
  public int MaxLatency { get; private set; }

  /// <summary>
  /// The recording loop reads this field on every send, and StartRecordingLoop refuses to start
  /// while it is still default. A later call here changes where subsequent frames are sent.
  /// </summary>
  public void SetCallInfo(CallInfo callInfo)
  {
    m_callInfo = callInfo;
  }

  /// <summary>
  /// Runs under the shared lock so that it cannot interleave with the flush in StartPlayingAsync or
  /// with Dispose.
  /// </summary>
  public void ProcessVoiceData(Span<byte> data)
  {
    lock (m_receivedVoiceLock)
    {
      if (m_isDisposed)
        return;

      if (!m_isPlaying)
      {
        // The span is copied because its memory belongs to the caller. After one successful
        // playback start the queue is null, so packets that arrive while playback is stopped again
        // are dropped rather than buffered.
        m_initialVoicePackets?.Enqueue(data.ToArray());
        return;
      }

      var soundManager = m_soundManager;
      if (soundManager?.Write(CallSoundProcessor.INPUT_ID, data) == true)
        MaxLatency = Math.Max(MaxLatency, soundManager.GetPlayingLatency(CallSoundProcessor.INPUT_ID));
    }
  }

  /// <summary>
  /// If an earlier PrepareAsync already set up audio, that result is reused and only the recording
  /// loop is started, skipping initialization and the buffer reset. A failed preparation is cleared
  /// so that a later PrepareAsync retries it, and this call falls through to a fresh
  /// initialization.
  /// </summary>
  public async Task<bool> StartAsync(SelectedDevices selectedDevices, IEnumerable<long> participantIds)
  {
    if (m_isDisposed)
    {
      m_logger?.LogWarning("Call {0}: Attempt to start disposed sound processor", m_callInfo);
      return false;
    }

    m_logger?.LogDebug("Call {0}: Call sound processor starting", m_callInfo);

    try
    {
      LogVolume(selectedDevices);

      if (m_audioPreparation != null)
      {
        var audioReady = await m_audioPreparation.ConfigureAwait(false);
        if (!audioReady)
          m_audioPreparation = null;

        if (audioReady)
          return StartRecordingLoop();
      }

      // Returns true at once when a manager already exists, so a repeated start does not create a
      // second one.
      if (!await InitializeSoundManagerAsync(selectedDevices).ConfigureAwait(false))
        return false;

      m_soundManager?.ResetPlayingBuffers();
      if (!StartRecordingLoop())
        return false;
    }
    catch (Exception ex)
    {
      m_logger?.LogError(ex, "Call {0}: Failed to start sound manager in call sound processor: {1}", m_callInfo, ex.Message);
      return false;
    }

    m_logger?.LogDebug("Call {0}: Call sound processor started", m_callInfo);
    return true;
  }

  /// <summary>
  /// Builds and initializes a manager in a local, then publishes it under the lock only if the
  /// processor is not disposed and no other call has published one first. In every other outcome
  /// the finally block disposes the local instance, so at most one manager is ever stored.
  /// </summary>
  private async Task<bool> InitializeSoundManagerAsync(SelectedDevices selectedDevices)
  {
    if (Volatile.Read(ref m_isDisposed))
      return false;

    if (m_soundManager != null)
      return true;

    SoundManager soundManager = null;
    try
    {
      // Stored even when initialization later fails. StartRecordingLoop takes the frame size from
      // it, and the loop's signal check uses its sample rate and size.
      m_soundOptions = new SoundOptions
      {
        BitsPerSample        = SoundOptions.Default.BitsPerSample,
        SampleRate           = SoundOptions.Default.SampleRate,
        ChannelsCount        = SoundOptions.Default.ChannelsCount,
        FrameLengthMs        = SoundOptions.Default.FrameLengthMs,
        UseDeepNoiseSuppression = m_settingsService.AudioSettings.UseDeepNoiseSuppression,
        UseWasapi               = m_settingsService.AudioSettings.UseWasapi,
        UseAec                = SoundOptions.Default.UseAec,
        UseCodec              = SoundOptions.Default.UseCodec,
      };

      soundManager = new SoundManager(m_codecFactory, m_loggerFactory);
      var initResult = await soundManager.InitAsync(m_soundOptions, selectedDevices).ConfigureAwait(false);
      if (initResult != SoundManagerInitResult.OK)
      {
        m_logger?.LogError("Call {0}: Failed to initialize the sound manager in call sound processor. Error {1}", m_callInfo, initResult);
        return false;
      }

      if (await soundManager.AddInputAsync(CallSoundProcessor.INPUT_ID).ConfigureAwait(false) != SoundActionResult.OK)
        return false;

      lock (m_receivedVoiceLock)
      {
        if (m_isDisposed)
          return false;

        if (m_soundManager != null)
          return true;

        m_soundManager = soundManager;
        // Clearing the local hands ownership to the field, so the finally block does not dispose
        // the published manager.
        soundManager = null;
        m_selectedDevices = selectedDevices;
      }

      return true;
    }
    catch (Exception ex)
    {
      m_logger?.LogError(ex, "Call {0}: Failed to initialize sound manager in call sound processor: {1}", m_callInfo, ex.Message);
      return false;
    }
    finally
    {
      soundManager?.Dispose();
    }
  }

  /// <summary>
  /// Does nothing and reports success when playback is already on.
  /// </summary>
  public async Task<ActionResult> StartPlayingAsync()
  {
    m_logger?.LogDebug("Call {0}: Playing sound is starting", m_callInfo);

    if (!m_isPlaying)
    {
      LogVolume(m_selectedDevices);

      var soundManager = m_soundManager;
      if (soundManager is null)
      {
        m_logger?.LogError("Call {0}: Can't start playing sound as call sound processor isn't initialized", m_callInfo);
        return ActionResult.Error("Can't start playing sound as call sound processor isn't initialized");
      }

      // The flush and the flag change share one lock with ProcessVoiceData. A packet therefore
      // lands either in the queue before the flush or directly after it, which keeps arrival
      // order.
      lock (m_receivedVoiceLock)
      {
        if (m_isDisposed)
          return ActionResult.Error("Can't start playing sound as call sound processor is disposed");

        // The result of Write is ignored here, so queued packets are not counted toward
        // MaxLatency.
        while (m_initialVoicePackets?.Count > 0)
          soundManager.Write(CallSoundProcessor.INPUT_ID, m_initialVoicePackets.Dequeue());

        m_isPlaying = true;
      }

      var result = await soundManager.StartPlayingAsync(null).ConfigureAwait(false);
      // On failure the flag is turned back off, and the now empty queue is kept so that packets
      // buffer again for a retry.
      lock (m_receivedVoiceLock)
      {
        if (result == SoundActionResult.OK)
          m_initialVoicePackets = null;
        else
          m_isPlaying = false;
      }

      if (result != SoundActionResult.OK)
      {
        m_logger?.LogError("Call {0}: Failed starting playing sound in call sound processor", m_callInfo);
        return ActionResult.Error("Failed starting playing sound in call sound processor");
      }
    }
    
    m_logger?.LogDebug("Call {0}: Playing sound started in call sound processor", m_callInfo);
    return ActionResult.Success();
  }

  /// <summary>
  /// Does nothing and reports success when playback is already off.
  /// </summary>
  public async Task<ActionResult> StopPlayingSoundAsync()
  {
    m_logger?.LogDebug("Call {0}: Playing sound is stopping in call sound processor", m_callInfo);

    if (m_isPlaying)
    {
      LogVolume(m_selectedDevices);

      var soundManager = m_soundManager;
      if (soundManager is null)
      {
        m_logger?.LogError("Call {0}: Can't stop playing sound as call sound processor isn't initialized", m_callInfo);
        return ActionResult.Error("Can't stop playing sound as call sound processor isn't initialized");
      }

      // The flag is cleared before the manager stops, so ProcessVoiceData stops writing first. It
      // stays cleared even when the stop fails.
      lock (m_receivedVoiceLock)
      {
        m_isPlaying = false;
      }

      if (await soundManager.StopPlayingAsync().ConfigureAwait(false) != SoundActionResult.OK)
      {
        m_logger?.LogError("Call {0}: Failed stopping playing sound in call sound processor", m_callInfo);
        return ActionResult.Error("Failed stopping playing sound in call sound processor");
      }
    }

    m_logger?.LogDebug("Call {0}: Playing sound stopped in call sound processor", m_callInfo);
    return ActionResult.Success();
  }

  /// <summary>
  /// Transmission is turned off before anything else, even when capture is not running or no
  /// manager exists, so the loop discards frames at once.
  /// </summary>
  public async Task<ActionResult> StopRecordingAsync()
  {
    m_logger?.LogDebug("Call {0}: Recording is stopping in call sound processor", m_callInfo);

    SetRecordingTransmission(false);

    if (m_isRecording)
    {
      var soundManager = m_soundManager;
      if (soundManager is null)
      {
        m_logger?.LogError("Call {0}: Can't stop recording as call sound processor isn't initialized", m_callInfo);
        return ActionResult.Error("Can't stop recording as call sound processor isn't initialized");
      }
      
      // Cleared before awaiting the stop, so a failed stop still leaves capture marked as stopped
      // and a later start will try again.
      m_isRecording = false;
      if (await soundManager.StopRecordingAsync().ConfigureAwait(false) != SoundActionResult.OK)
      {
        m_logger?.LogError("Call {0}: Failed stopping recording", m_callInfo);
        return ActionResult.Error("Failed stopping recording");
      }
    }

    m_logger?.LogDebug("Call {0}: Recording stopped", m_callInfo);
    return ActionResult.Success();
  }

  /// <summary>
  /// Capture comes first and transmission second. If capture fails, transmission keeps its previous
  /// state. This does not start the recording loop; StartAsync and PrepareAsync do that.
  /// </summary>
  public async Task<ActionResult> StartRecordingAsync()
  {
    var captureResult = await StartCaptureAsync().ConfigureAwait(false);
    if (captureResult.IsSuccess && !SetRecordingTransmission(true))
      return ActionResult.Error("Call sound processor is disposed");

    return captureResult;
  }

  /// <summary>
  /// Idempotent through m_isRecording. A capture that is already running returns success without
  /// touching the manager.
  /// </summary>
  private async Task<ActionResult> StartCaptureAsync()
  {
    m_logger?.LogDebug("Call {0}: Recording is starting in call sound processor", m_callInfo);

    if (Volatile.Read(ref m_isDisposed))
      return ActionResult.Error("Call sound processor is disposed");

    if (!m_isRecording)
    {
      var soundManager = m_soundManager;
      if (soundManager is null)
      {
        m_logger?.LogError("Call {0}: Can't start recording as call sound processor isn't initialized", m_callInfo);
        return ActionResult.Error("Can't start recording as call sound processor isn't initialized");
      }

      if (await soundManager.StartRecordingAsync().ConfigureAwait(false) != SoundActionResult.OK)
      {
        m_logger?.LogError("Call {0}: Failed starting recording in call sound processor", m_callInfo);
        return ActionResult.Error("Failed starting recording in call sound processor");
      }

      m_isRecording = true;
    }

    m_logger?.LogDebug("Call {0}: Recording started in call sound processor", m_callInfo);
    return ActionResult.Success();
  }

  /// <summary>
  /// When no manager exists, or it reports anything other than OK, an error carrying the result's
  /// text is returned and the stored devices keep their old value.
  /// </summary>
  public ActionResult ChangeSelectedDevices(SelectedDevices selectedDevices)
  {
    m_logger?.LogDebug("Call {0}: Selected devices changing", m_callInfo);

    var result = m_soundManager?.ChangeSelectedDevices(selectedDevices);
    if (result == SoundActionResult.OK)
    {
      m_selectedDevices = selectedDevices;
        
      m_logger?.LogDebug("Call {0}: Selected devices changed", m_callInfo);
      return ActionResult.Success();
    }

    var message = result.ToString();
    m_logger?.LogDebug("Call {0}: Failed changing selected Devices: {1}", m_callInfo, message);
    return ActionResult.Error(message);
  }

  /// <summary>
  /// Setting the flag under the lock makes every locked path that checks it stop at once. A second
  /// Dispose returns early.
  /// </summary>
  public void Dispose()
  {
    lock (m_receivedVoiceLock)
    {
      if (m_isDisposed)
        return;

      m_isDisposed = true;
      m_initialVoicePackets = null;
    }

    m_logger?.LogDebug("Call {0}: Call sound processor is disposing", m_callInfo);

    // The exchange takes the token exactly once, and only a processor whose loop was started has
    // one.
    var stopRecordingToken = Interlocked.Exchange(ref m_stopRecordingToken, null);
    if (stopRecordingToken != null)
    {
      try
      {
        // Cancelling stops the recording loop, and waiting lets it exit before the sound manager it
        // reads from is disposed below.
        stopRecordingToken?.Cancel();
        m_recordingTask?.Wait();
        stopRecordingToken?.Dispose();

        m_logger?.LogDebug("Call {0}: Recording token disposed in call sound processor", m_callInfo);
      }
      catch (Exception ex)
      {
        m_logger?.LogError(ex, $"Call {m_callInfo}: Error disposing sound recording token in call sound processor: {ex.Message}");
      }
    }

    // The field is cleared before disposing. The loop already holds its own reference and has
    // exited by this point.
    var soundManager = Interlocked.Exchange(ref m_soundManager, null);
    if (soundManager is not null)
    {
      try
      {
        soundManager.Dispose();
        m_logger?.LogDebug("Call {0}: Sound manager disposed in call sound processor", m_callInfo);
      }
      catch (Exception ex)
      {
        m_logger?.LogError(ex, $"Call {m_callInfo}: Error disposing sound manager in call sound processor: {ex.Message}");
      }
    }
    
    m_logger?.LogDebug("Call {0}: Call sound processor disposing finished", m_callInfo);
  }

  /// <summary>
  /// Returns whether both playback and recording succeeded. Ringtone results are awaited but do not
  /// affect the returned value.
  /// </summary>
  public async Task<bool> UpdateAudioAsync(
    bool   canPlay,
    bool   canReadMic,
    bool?  playBeeps,
    bool?  playBusy,
    bool?  playCallWaiting)
  {
    m_logger?.LogDebug("Update audio: {}, {}, {}, {}, {}", canPlay, canReadMic, playBeeps, playBusy, playCallWaiting);

    // Capture is kept warm when a call is set, playback is off and the wait-answer ringtone is
    // requested. For example, canPlay=false, canReadMic=true and playCallWaiting=true run
    // PrepareAsync and skip StartRecordingAsync, so audio is captured but not sent.
    var keepCaptureWarm = m_callInfo != default
        && !canPlay
        && playCallWaiting == true;
    if (keepCaptureWarm && !await PrepareAsync().ConfigureAwait(false))
      return false;

    // Both tasks start before the device lookup is awaited, so they run alongside it and alongside
    // the ringtone calls.
    var playingTask = canPlay ? StartPlayingAsync() : StopPlayingSoundAsync();
    var recordingTask = keepCaptureWarm
        ? Task.FromResult(ActionResult.Success())
        : (canReadMic ? StartRecordingAsync() : StopRecordingAsync());
    var selectedDevices = await GetSelectedDevicesAsync().ConfigureAwait(false);
    var speakerId = selectedDevices.SpeakerId;
    // A null flag leaves that ringtone untouched. True starts it on the selected speaker and false
    // stops it. The same rule applies to the two ringtones below.
    var holdRingtoneTask = !playBeeps.HasValue
        ? Task.FromResult(true)
        : (playBeeps.Value
          ? m_ringtoneService.StartPlayingAsync(RingtoneType.CallHoldRingtone, speakerId)
          : m_ringtoneService.StopPlayingAsync(RingtoneType.CallHoldRingtone));

    var outgoingRingtoneTask = !playCallWaiting.HasValue
        ? Task.FromResult(true)
        : (playCallWaiting.Value
          ? m_ringtoneService.StartPlayingAsync(RingtoneType.WaitAnswerRingtone, speakerId)
          : m_ringtoneService.StopPlayingAsync(RingtoneType.WaitAnswerRingtone));

    var busyRingtoneTask = !playBusy.HasValue
        ? Task.FromResult(true)
        : (playBusy.Value
          ? m_ringtoneService.StartPlayingAsync(RingtoneType.CallBusyRingtone, speakerId)
          : m_ringtoneService.StopPlayingAsync(RingtoneType.CallBusyRingtone));

    await Task.WhenAll(playingTask, recordingTask, holdRingtoneTask, outgoingRingtoneTask, busyRingtoneTask)
      .ConfigureAwait(false);
    return playingTask.Result.IsSuccess && recordingTask.Result.IsSuccess;
  }

  /// <summary>
  /// Turns transmission off first, so the loop started at the end reads and discards frames until
  /// StartRecordingAsync enables sending.
  /// </summary>
  internal async Task<bool> PrepareAsync()
  {
    if (Volatile.Read(ref m_isDisposed))
      return false;

    if (!SetRecordingTransmission(false))
      return false;

    // Concurrent and later callers share one preparation task. A failed result stays cached, and
    // this method keeps returning false until StartAsync clears it.
    m_audioPreparation ??= PrepareAudioAsync();
    if (!await m_audioPreparation.ConfigureAwait(false) || Volatile.Read(ref m_isDisposed))
      return false;

    var result = await StartCaptureAsync().ConfigureAwait(false);
    return result.IsSuccess && StartRecordingLoop();
  }

  /// <summary>
  /// Turns any exception during device lookup or manager setup into false, so the cached task never
  /// faults.
  /// </summary>
  private async Task<bool> PrepareAudioAsync()
  {
    try
    {
      var selectedDevices = await GetSelectedDevicesAsync().ConfigureAwait(false);
      return await InitializeSoundManagerAsync(selectedDevices).ConfigureAwait(false);
    }
    catch (Exception ex)
    {
      m_logger?.LogError(ex, "Call {Call}: failed to prepare call audio", m_callInfo);
      return false;
    }
  }

  /// <summary>
  /// The version rises only on a real change. It lets the loop notice a toggle that happened during
  /// a read, even one that flipped the flag off and back on. Returns false once disposed.
  /// </summary>
  private bool SetRecordingTransmission(bool enabled)
  {
    lock (m_receivedVoiceLock)
    {
      if (m_isDisposed)
        return false;

      if (m_sendRecording != enabled)
      {
        m_sendRecording = enabled;
        m_recordingVersion++;
      }

      return true;
    }
  }

  /// <summary>
  /// Fetches the devices lazily while the cached value is still default, keeping only the
  /// microphone and speaker ids. Later calls return the cached copy.
  /// </summary>
  public async Task<SelectedDevices> GetSelectedDevicesAsync()
  {
    if (m_selectedDevices.Equals(default(SelectedDevices)))
    {
      var selectedDevices = await m_deviceService.GetSelectedDevicesAsync().ConfigureAwait(false);
      m_selectedDevices = new SelectedDevices
      {
        MicrophoneId = selectedDevices.MicrophoneId,
        SpeakerId = selectedDevices.SpeakerId,
      };
    }

    return m_selectedDevices;
  }

  /// <summary>
  /// Starts at most one loop, because a stored token means one is already running. The loop needs
  /// the processor undisposed, call info set and a manager present.
  /// </summary>
  private bool StartRecordingLoop()
  {
    lock (m_receivedVoiceLock)
    {
      if (m_isDisposed || m_callInfo == default || m_soundManager is null)
        return false;

      if (m_stopRecordingToken is not null)
        return true;

      // Linking to the application's stopping token ends the loop on application shutdown as well
      // as on Dispose.
      m_stopRecordingToken = CancellationTokenSource.CreateLinkedTokenSource(m_applicationTokens.Stopping);
      var token = m_stopRecordingToken.Token;
      // The manager and frame size are captured as locals, so the loop keeps its own instance even
      // after Dispose clears the field.
      var soundManager = m_soundManager;
      var frameSize = (int)m_soundOptions.FrameSize;

      m_recordingTask = Task.Run(() => ProcessRecording(soundManager, frameSize, token));
      m_jobs.Add("ProcessRecording", m_recordingTask);
      return true;
    }
  }

  /// <summary>
  /// The rented buffer may be larger than the frame, so only frameSize bytes are requested per
  /// read.
  /// </summary>
  private async Task ProcessRecording(SoundManager soundManager, int frameSize, CancellationToken token)
  {
    var sourceBuffer = ArrayPool<byte>.Shared.Rent(frameSize);
    var firstPcmRead = true;
    var signalLogged = false;
    long strongSignalBytes = 0;
    var firstStrongFrameAt = DateTimeOffset.MinValue;
    // Bytes per second of PCM audio. For example, 48000 Hz with a SampleSize of 2 gives 96000.
    var pcmBytesPerSecond = (long)m_soundOptions.SampleRate * m_soundOptions.SampleSize;
    // The mean square that -35 dBFS corresponds to: 32768² × 10^-3.5 ≈ 339,546, which is an RMS of
    // about 583 in 16-bit units.
    var signalMeanSquareThreshold = 32768.0 * 32768.0 * Math.Pow(10, MICROPHONE_SIGNAL_THRESHOLD_DBFS / 10);
    // Callback given to the manager's reads. It logs the first captured frame once, and then logs
    // once more when loud frames have lasted at least 60 ms in a row. After that it does nothing.
    // Its exceptions are swallowed so logging cannot stop the loop.
    void LogCapturedSignal(byte[] capturedBuffer, int capturedLength)
    {
      try
      {
        if (signalLogged || capturedLength <= 0)
          return;

        var readAt = DateTimeOffset.UtcNow;
        if (firstPcmRead)
        {
          firstPcmRead = false;
          m_logger?.LogInformation(
            "Call {Call}: Microphone first PCM frame, bytes={Bytes}, read_at={ReadAt:O}",
            m_callInfo,
            capturedLength,
            readAt);
        }

        if (m_soundOptions.BitsPerSample != 16 || capturedLength < 2 || pcmBytesPerSecond <= 0)
          return;

        double sumSquares = 0;
        var peak = 0;
        // Reads little-endian 16-bit samples. A trailing odd byte is ignored.
        for (var offset = 0; offset + 1 < capturedLength; offset += 2)
        {
          var sample = BinaryPrimitives.ReadInt16LittleEndian(capturedBuffer.AsSpan(offset, 2));
          peak = Math.Max(peak, Math.Abs((int)sample));
          sumSquares += (double)sample * sample;
        }

        var meanSquare = sumSquares / (capturedLength / 2);
        if (meanSquare < signalMeanSquareThreshold)
        {
          // A quiet frame resets the run, so only consecutive loud frames count toward the
          // duration.
          strongSignalBytes = 0;
          return;
        }

        if (strongSignalBytes == 0)
          firstStrongFrameAt = readAt;

        strongSignalBytes += capturedLength;
        // Integer form of duration ≥ 60 ms. At 96000 bytes per second this needs 5760 loud bytes,
        // for example three frames of 1920 bytes.
        if ((strongSignalBytes * 1000) < (pcmBytesPerSecond * MICROPHONE_SIGNAL_DURATION_MS))
          return;

        signalLogged = true;
        // The level logged is that of the last frame only, not the average of the whole run.
        var rmsDbfs = 10 * Math.Log10(meanSquare / (32768.0 * 32768.0));
        m_logger?.LogInformation(
          "Call {Call}: Microphone signal detected before codec, first_frame_at={FirstFrameAt:O}, rms_dbfs={RmsDbfs:F1}, peak={Peak}, threshold_dbfs={ThresholdDbfs}, duration_ms={DurationMs:F0}",
          m_callInfo,
          firstStrongFrameAt,
          rmsDbfs,
          peak,
          MICROPHONE_SIGNAL_THRESHOLD_DBFS,
          strongSignalBytes * 1000.0 / pcmBytesPerSecond);
      }
      catch
      {
        m_logger?.LogError("Failed to log microphone signal");
      }
    }

    // Starts at -1, which differs from any version this class sets, so the first pass with
    // transmission on always drains stale frames.
    var previousVersion = -1;
    try
    {
      while (!token.IsCancellationRequested)
      {
        try
        {
          bool sendRecording;
          int recordingVersion;
          lock (m_receivedVoiceLock)
          {
            sendRecording = m_sendRecording;
            recordingVersion = m_recordingVersion;
          }

          // When transmission has just been turned on, frames buffered during warm-up or silence
          // are read and thrown away first, so old audio is never sent.
          if (sendRecording && recordingVersion != previousVersion)
          {
            while (soundManager.Read(sourceBuffer, frameSize, LogCapturedSignal) > 0)
              token.ThrowIfCancellationRequested();
          }

          var readedData = soundManager.ReadWait(sourceBuffer, frameSize, token, sendRecording, LogCapturedSignal);
          previousVersion = recordingVersion;
          if (token.IsCancellationRequested)
            return;

          // With nothing read and capture stopped, the 20 ms delay keeps the loop from spinning.
          // Cancellation during the delay ends the loop through the handler below.
          if (readedData <= 0)
          {
            if (!soundManager.IsRecording)
              await Task.Delay(20, token).ConfigureAwait(false);
            continue;
          }

          // Checked again after the read: a frame read with sending off, or while transmission was
          // toggled, is dropped.
          lock (m_receivedVoiceLock)
          {
            if (!sendRecording || !m_sendRecording || recordingVersion != m_recordingVersion)
              continue;
          }

          // Awaited before the next read, because the same pooled buffer is refilled on the next
          // pass.
          await m_callNetworkService.SendVoiceAsync(m_callInfo, sourceBuffer, readedData).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
          return;
        }
        catch (Exception ex)
        {
          if (token.IsCancellationRequested)
            break;

          m_logger?.LogError(ex, $"Call {m_callInfo}: Error processing recording voice: {ex.Message}");
          await Task.Delay(20).ConfigureAwait(false);
        }
      }
    }
    finally
    {
      // The pooled buffer goes back on every exit path.
      ArrayPool<byte>.Shared.Return(sourceBuffer);
    }
  }

  private void LogVolume(SelectedDevices selectedDevices)
  {
    var deviceId = selectedDevices.GetSoundDeviceId();
    var volume = m_volumeService.GetVolume(deviceId);
    m_logger?.LogDebug("Call {0}: Sound volume '{1}' for '{2}'", m_callInfo, volume, deviceId);
  }

  /// <summary>
  /// Guards the playing, disposed and transmission flags, the packet queue, the version, the
  /// publication of the manager and the start of the loop.
  /// </summary>
  private readonly object                            m_receivedVoiceLock      = new();
  /// <summary>
  /// Holds packets that arrive before playback starts. It becomes null after a successful start or
  /// after disposal.
  /// </summary>
  private          Queue<byte[]>                     m_initialVoicePackets    = new();
  
  private          CallInfo                          m_callInfo;
  private const string INPUT_ID = "call";
  private const double MICROPHONE_SIGNAL_THRESHOLD_DBFS = -35;
  private const int MICROPHONE_SIGNAL_DURATION_MS = 60;
  private readonly ICodecFactory                     m_codecFactory;
  private bool                      m_isRecording;
  private bool                      m_isPlaying;
  private readonly Jobs                              m_jobs;
  private readonly ICallNetworkService               m_callNetworkService;
  private readonly DeviceService                     m_deviceService;
  private readonly ApplicationTokens                 m_applicationTokens;
  private readonly ILogger                           m_logger;

  private readonly ILoggerFactory m_loggerFactory;
  private readonly SettingsService m_settingsService;
  private readonly RingtoneService m_ringtoneService;
  private          SelectedDevices           m_selectedDevices;
  private          bool                                         m_isDisposed;
  /// <summary>
  /// Shared result of the first preparation. StartAsync clears it only when it failed.
  /// </summary>
  private          Task<bool>               m_audioPreparation;
  private          bool                     m_sendRecording;
  private          int                      m_recordingVersion;
  private          SoundOptions             m_soundOptions;
  private          SoundManager             m_soundManager;
  /// <summary>
  /// Non-null once the loop has started. Only Dispose clears it.
  /// </summary>
  private CancellationTokenSource           m_stopRecordingToken;
  private Task                              m_recordingTask;
  private readonly VolumeService            m_volumeService;
}
