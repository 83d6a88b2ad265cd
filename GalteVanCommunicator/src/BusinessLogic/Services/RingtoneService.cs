/*
 * Plays short WAV sounds, embedded as assembly resources, for call and chat events on the selected
 * audio devices. Initialize starts a preload of players: busy, hold and ringtone on the speaker
 * device, plus, when event sounds are enabled, the configured sounds on the ringing device. Every
 * later public method awaits that task and does nothing if Initialize was never called.
 * StartPlayingAsync maps a ringtone type to a wave file and a play mode, reuses or rebuilds a
 * player, and records which player sounds for that type so StopPlayingAsync can stop it.
 */
using System.Reflection;
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Extensions;
using GalteVan.Communicator.BusinessLogic.Models;
using GalteVan.Communicator.BusinessLogic.Models.Settings;
using GalteVan.Communicator.Sound;

namespace GalteVan.Communicator.BusinessLogic.Services;

public class RingtoneService : IAsyncDisposable
{
    public RingtoneService(DeviceService deviceService, Jobs jobs, ILogger<RingtoneService> logger, SettingsService settingsService)
    {
        m_deviceService = deviceService;
        m_waveTypeToWavBuffersMap = [];
        m_waveTypeToWavePlayerMap = [];
        m_ringtoneTypeToStartedWavePlayerMap = [];
        m_jobs = jobs;
        m_logger = logger;
        m_settingsService = settingsService;
    }

    public void Initialize()
    {
        m_initializeTask = InitializeAsync();
    }

    public async Task InitializeAsync()
    {
        try
        {
            // Either device id may be empty. That group of players is then skipped here and built
            // on demand by GetWavePlayerAsync.
            SelectedDevicesInfo selectedDeviceInfo = await m_deviceService.GetSelectedDevicesAsync().ConfigureAwait(false);
            string? speakerDeviceId = selectedDeviceInfo.GetSoundDeviceId();
            if (!string.IsNullOrEmpty(speakerDeviceId))
            {
                await InitializeWavePlayerAsync(WaveFileType.Busy, speakerDeviceId).ConfigureAwait(false);
                await InitializeWavePlayerAsync(WaveFileType.Hold, speakerDeviceId).ConfigureAwait(false);
                await InitializeWavePlayerAsync(WaveFileType.Ringtone, speakerDeviceId).ConfigureAwait(false);
            }

            // Only the sound types chosen in settings are preloaded. While sounds are disabled,
            // GetWaveType maps these ringtone types to None, so they do not play.
            if (m_settingsService.EventsSettings.SoundsEnabled)
            {
                string? ringingDeviceId = selectedDeviceInfo.RingingId;
                if (!string.IsNullOrEmpty(ringingDeviceId))
                {
                    await InitializeWavePlayerAsync(m_settingsService.EventsSettings.CallRingtone, ringingDeviceId).ConfigureAwait(false);
                    await InitializeWavePlayerAsync(m_settingsService.EventsSettings.ChatMessageRingtone, ringingDeviceId).ConfigureAwait(false);
                    await InitializeWavePlayerAsync(m_settingsService.EventsSettings.EventRingtone, ringingDeviceId).ConfigureAwait(false);
                    await InitializeWavePlayerAsync(m_settingsService.EventsSettings.ChatRingtone, ringingDeviceId).ConfigureAwait(false);
                }
            }
        }
        catch (Exception exception)
        {
            // Errors are logged rather than rethrown, so callers awaiting m_initializeTask are not
            // faulted by a failed preload.
            m_logger?.LogError(exception, "Error initializing RingtoneService");
            return;
        }

        m_logger?.LogInformation("Ringtones are initialized.");
    }

    public async Task StartPlayingAsync(RingtoneType ringtoneType, string deviceId)
    {
        if (m_initializeTask == null)
            return;

        // Waiting for the preload keeps it and this method from touching the dictionaries at the
        // same time.
        await m_initializeTask.ConfigureAwait(false);

        m_logger?.LogDebug("Starting play ringtone {0} on '{1}'", ringtoneType, deviceId);

        await m_semaphore.WaitAsync().ConfigureAwait(false);
        try
        {
            var waveType = GetWaveType(ringtoneType);
            var player = await GetWavePlayerAsync(waveType, deviceId).ConfigureAwait(false);
            var wavePlayType = GetWavePlayType(ringtoneType);

            // A player registered under this type that differs from the one returned now is
            // stopped and removed. When the type maps to None, player is null: the old sound stops
            // and nothing new plays.
            if (m_ringtoneTypeToStartedWavePlayerMap.TryGetValue(ringtoneType, out var startedPlayer) && !ReferenceEquals(startedPlayer, player))
            {
                startedPlayer.Stop();
                m_ringtoneTypeToStartedWavePlayerMap.Remove(ringtoneType);
            }

            if (player != null)
            {
                // Recorded so StopPlayingAsync can find and stop this player.
                m_ringtoneTypeToStartedWavePlayerMap[ringtoneType] = player;
                await player.PlayAsync(wavePlayType).ConfigureAwait(false);
            }
        }
        catch (Exception exception)
        {
            m_logger?.LogError(exception, $"Error start playing ringtone {ringtoneType} on'{deviceId}'");
        }
        finally
        {
            m_semaphore.Release();
        }
    }

    public async Task StopPlayingAsync(RingtoneType ringtoneType)
    {
        if (m_initializeTask == null)
            return;

        await m_initializeTask.ConfigureAwait(false);

        m_logger?.LogDebug("Stopping play ringtone {0}", ringtoneType);

        await m_semaphore.WaitAsync().ConfigureAwait(false);
        try
        {
            // Only the player recorded by StartPlayingAsync for this type is stopped. A type that
            // was never started is a no-op.
            if (m_ringtoneTypeToStartedWavePlayerMap.TryGetValue(ringtoneType, out var wavePlayer))
            {
                wavePlayer.Stop();
                m_ringtoneTypeToStartedWavePlayerMap.Remove(ringtoneType);
            }
        }
        catch (Exception exception)
        {
            m_logger?.LogError(exception, $"Failed to stop playing ringtone {ringtoneType}");
        }
        finally
        {
            m_semaphore.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Nothing was created if Initialize was never called. Otherwise the preload is awaited so
        // it cannot add players while they are being disposed.
        if (m_initializeTask == null)
            return;
        await m_initializeTask.ConfigureAwait(false);

        try
        {
            foreach (var player in m_ringtoneTypeToStartedWavePlayerMap.Values)
                player.Dispose();
            foreach (var wavePlayer in m_waveTypeToWavePlayerMap.Values)
                wavePlayer.Dispose();
        }
        catch (Exception exception)
        {
            m_logger?.LogError(exception, "Error disposing RingtoneService");
        }
    }

    private WaveFileType GetWaveType(RingtoneType ringtoneType)
    {
        // Busy, hold and the waiting ringtone are fixed sounds. The four event-driven types use
        // the wave type chosen in settings, or None when sounds are disabled, which makes
        // GetWavePlayerAsync return null.
        var waveFileType = ringtoneType switch
        {
            RingtoneType.CallBusyRingtone => WaveFileType.Busy,
            RingtoneType.CallHoldRingtone => WaveFileType.Hold,
            RingtoneType.ChatMessageSignal => m_settingsService.EventsSettings.SoundsEnabled ? m_settingsService.EventsSettings.ChatMessageRingtone : WaveFileType.None,
            RingtoneType.ChatSignal => m_settingsService.EventsSettings.SoundsEnabled ? m_settingsService.EventsSettings.ChatRingtone : WaveFileType.None,
            RingtoneType.EventSignal => m_settingsService.EventsSettings.SoundsEnabled ? m_settingsService.EventsSettings.EventRingtone : WaveFileType.None,
            RingtoneType.IncomingCallRingtone => m_settingsService.EventsSettings.SoundsEnabled ? m_settingsService.EventsSettings.CallRingtone : WaveFileType.None,
            RingtoneType.WaitAnswerRingtone => WaveFileType.Ringtone,
            _ => WaveFileType.None
        };

        return waveFileType;
    }

    private string? GetFileName(WaveFileType waveType)
    {
        return waveType switch
        {
            WaveFileType.Event => "event.wav",
            WaveFileType.Ringtone => "ringtone.wav",
            WaveFileType.Call => "call.wav",
            WaveFileType.ChatMessage => "chat_msg.wav",
            WaveFileType.Chat => "chat.wav",
            WaveFileType.Busy => "busy.wav",
            WaveFileType.Hold => "hold.wav",
            _ => null
        };
    }

    /// <summary>
    /// Call-state sounds (incoming, waiting, busy, hold) loop. Chat and event signals, and any
    /// unlisted type, play once.
    /// </summary>
    private WavePlayType GetWavePlayType(RingtoneType ringtoneType)
    {
        var wavePlayType = ringtoneType switch
        {
            RingtoneType.EventSignal => WavePlayType.Once,
            RingtoneType.WaitAnswerRingtone => WavePlayType.Loop,
            RingtoneType.IncomingCallRingtone => WavePlayType.Loop,
            RingtoneType.ChatMessageSignal => WavePlayType.Once,
            RingtoneType.ChatSignal => WavePlayType.Once,
            RingtoneType.CallBusyRingtone => WavePlayType.Loop,
            RingtoneType.CallHoldRingtone => WavePlayType.Loop,
            _ => WavePlayType.Once
        };

        return wavePlayType;
    }

    /// <summary>
    /// Returns the cached player for the wave type while its device id and WASAPI setting still
    /// match. Otherwise it removes, stops and disposes that player and builds a new one through
    /// InitializeWavePlayerAsync. For example, a player created for device "A" and requested for
    /// "B" is rebuilt. The WAV bytes stay cached, so only the player is recreated. The WASAPI
    /// comparison applies only to the concrete WavePlayer type.
    /// </summary>
    private async Task<IWavePlayer?> GetWavePlayerAsync(WaveFileType waveType, string deviceId)
    {
        try
        {
            if (waveType == WaveFileType.None || deviceId == null)
                return null;

            if (m_waveTypeToWavePlayerMap.TryGetValue(waveType, out var player))
            {
                bool deviceIdChanged = player?.DeviceId != deviceId;
                bool wasapiChanged = player is WavePlayer wavePlayer && wavePlayer.UseWasapi != m_settingsService.AudioSettings.UseWasapi;
                if (deviceIdChanged || wasapiChanged)
                {
                    m_waveTypeToWavePlayerMap.Remove(waveType);
                    player.Stop();
                    player.Dispose();
                    player = null;
                }
            }

            player ??= await InitializeWavePlayerAsync(waveType, deviceId).ConfigureAwait(false);
            return player;
        }
        catch (Exception exception)
        {
            m_logger?.LogError(exception, $"Error while reading ringtone file for '{waveType}'");
        }

        return null;
    }

    /// <summary>
    /// Reads the WAV bytes once per wave type from the resource named by the fixed prefix plus
    /// GetFileName, and keeps them in m_waveTypeToWavBuffersMap. Each call still creates a new
    /// WavePlayer and stores it as that type's player, replacing any existing entry. Returns null
    /// for None, an unmapped type or a missing resource.
    /// </summary>
    private async Task<IWavePlayer?> InitializeWavePlayerAsync(WaveFileType waveType, string deviceId)
    {
        try
        {
            if (waveType == WaveFileType.None || deviceId == null)
                return null;

            byte[] ringtoneBytes;
            if (!m_waveTypeToWavBuffersMap.TryGetValue(waveType, out ringtoneBytes))
            {
                string? waveFileName = GetFileName(waveType);
                if (waveFileName == null)
                    return null;

                using var wavStream = m_assembly.GetManifestResourceStream("GalteVan.Communicator.Resources.Raw." + waveFileName);
                if (wavStream == null)
                {
                    m_logger?.LogDebug("Ringtone file '" + waveFileName + "' not found in resources.");
                    return null;
                }

                // The buffer is sized from the resource stream's length, cast to int.
                var wavStreamLength = (int)wavStream.Length;
                ringtoneBytes = new byte[wavStreamLength];
                await wavStream.ReadAsync(ringtoneBytes, 0, wavStreamLength).ConfigureAwait(false);

                m_waveTypeToWavBuffersMap.Add(waveType, ringtoneBytes);
            }

            var wavePlayer = new WavePlayer(deviceId, ringtoneBytes, m_logger, m_settingsService.AudioSettings.UseWasapi);
            m_waveTypeToWavePlayerMap[waveType] = wavePlayer;
            return wavePlayer;
        }
        catch (Exception exception)
        {
            m_logger?.LogError(exception, $"Error while reading ringtone file for '{waveType}'");
        }

        return null;
    }

    private static readonly Assembly m_assembly = typeof(RingtoneService).Assembly;
    /// <summary>
    /// Serializes StartPlayingAsync and StopPlayingAsync, because the plain dictionaries they share
    /// are not thread-safe.
    /// </summary>
    private readonly SemaphoreSlim m_semaphore = new SemaphoreSlim(1);
    private readonly DeviceService m_deviceService;
    private readonly Jobs m_jobs;
    private readonly ILogger m_logger;
    private readonly SettingsService m_settingsService;
    /// <summary>
    /// Raw WAV bytes per wave type, kept when a player is rebuilt.
    /// </summary>
    private readonly Dictionary<WaveFileType, byte[]> m_waveTypeToWavBuffersMap;
    /// <summary>
    /// Current player per wave type, replaced when the device or WASAPI setting changes.
    /// </summary>
    private readonly Dictionary<WaveFileType, IWavePlayer?> m_waveTypeToWavePlayerMap;
    /// <summary>
    /// Player currently sounding for each ringtone type, used to stop it later.
    /// </summary>
    private readonly Dictionary<RingtoneType, IWavePlayer> m_ringtoneTypeToStartedWavePlayerMap;

    private Task? m_initializeTask;
}
