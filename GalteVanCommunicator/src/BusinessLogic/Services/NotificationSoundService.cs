/*
 * Plays short signals for chats, chat messages and events. Each method does nothing while
 * CallsService has a main call. Otherwise it asks DeviceService for the selected devices and
 * starts the matching ringtone on the ringing device. Errors are logged and swallowed, so callers
 * can await these methods without handling exceptions.
 */
using GalteVan.Communicator.BusinessLogic.Models;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace GalteVan.Communicator.BusinessLogic.Services;

public class NotificationSoundService
{
    private readonly CallsService m_callsService;
    private readonly DeviceService m_deviceService;
    private readonly RingtoneService m_ringtoneService;
    private readonly SettingsService m_settingsService;

    private readonly ILogger m_logger;

    public NotificationSoundService(CallsService callsService,
        DeviceService deviceService,
        RingtoneService ringtoneService,
        SettingsService settingsService,
        ILogger<NotificationSoundService> logger)
    {
        m_callsService = callsService;
        m_deviceService = deviceService;
        m_ringtoneService = ringtoneService;
        m_settingsService = settingsService;
        m_logger = logger;
    }
        
    public async Task PlayChatAsync()
    {
        try
        {
            // A main call takes priority: while one exists the signal is skipped, not queued.
            if (m_callsService.MainCall == null)
            {
                SelectedDevicesInfo selectedDevicesInfo = await m_deviceService.GetSelectedDevicesAsync().ConfigureAwait(false);
                // Plays on the ringing device of the current selection, which is read again on
                // every call.
                await m_ringtoneService.StartPlayingAsync(RingtoneType.ChatSignal, selectedDevicesInfo.RingingId).ConfigureAwait(false);
                m_logger.LogDebug("Play chat sound");
            }
        }
        catch (Exception ex)
        {
            // Any failure, including the device lookup, ends here, and the method still completes
            // normally.
            m_logger.LogError(ex, "Error playing chat sound");
        }
    }

    public async Task PlayChatMessageAsync()
    {
        try
        {
            // Same gate and device lookup as PlayChatAsync; only the ringtone type differs.
            if (m_callsService.MainCall == null)
            {
                SelectedDevicesInfo selectedDevicesInfo = await m_deviceService.GetSelectedDevicesAsync().ConfigureAwait(false);
                await m_ringtoneService.StartPlayingAsync(RingtoneType.ChatMessageSignal, selectedDevicesInfo.RingingId).ConfigureAwait(false);
                m_logger.LogDebug("Play chat message sound");
            }
        }
        catch (Exception ex)
        {
            m_logger.LogError(ex, "Error playing chat message sound");
        }
    }

    public async Task PlayEventAsync()
    {
        try
        {
            // Same pattern again, with the event signal as the ringtone type.
            if (m_callsService.MainCall == null)
            {
                SelectedDevicesInfo selectedDevicesInfo = await m_deviceService.GetSelectedDevicesAsync().ConfigureAwait(false);
                await m_ringtoneService.StartPlayingAsync(RingtoneType.EventSignal, selectedDevicesInfo.RingingId).ConfigureAwait(false);
                m_logger.LogDebug("Play event sound");
            }
        }
        catch (Exception ex)
        {
            m_logger.LogError(ex, "Error playing event sound");
        }
    }
}
