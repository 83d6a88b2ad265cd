/*
 * Backs an audio settings screen. InitAsync reads USB phones, output and input devices and the
 * saved selections away from the UI thread, one run at a time under a one-slot semaphore. It then
 * publishes the lists and selections to bindable properties in a single main-thread callback.
 * Choosing a real USB phone pre-selects the microphone, speaker and ringing device whose IDs
 * belong to that phone. ToSettingsAsync turns the current choices and flags back into an
 * AudioSettings. A SelectedDevicesChanged event from DeviceService reruns InitAsync with the
 * settings service's current audio settings.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Logging;
using GalteVan.Communicator.BusinessLogic.Models;
using GalteVan.Communicator.BusinessLogic.Models.Settings;
using GalteVan.Communicator.BusinessLogic.Services;
using GalteVan.Communicator.BusinessLogic.UsbPhones;
using GalteVan.Communicator.Sound;
using GalteVan.Communicator.Sound.Media;
using GalteVan.Communicator.Sound.Codecs.Abstractions;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.ApplicationModel;

namespace GalteVan.Communicator.Controls.Settings;

/// <summary>
/// Every setter below raises PropertyChanged only when the value really changes. Lists and devices
/// are compared by reference and flags by value, so assigning an equal but new list instance still
/// notifies.
/// </summary>
public class AudioSettingsViewModel
    : INotifyPropertyChanged
{
    readonly DeviceService m_deviceService;
    readonly ICodecFactory m_codecFactory;
    private readonly ILogger m_logger;
    private IReadOnlyList<MediaDeviceInfo>? m_microphones;
    private IReadOnlyList<MediaDeviceInfo>? m_speakers;
    private IReadOnlyList<MediaDeviceInfo>? m_ringingDevices;
    private IReadOnlyList<MediaDeviceInfo>? m_communicationDevices;
    private MediaDeviceInfo? m_selectedMicrophone;
    private MediaDeviceInfo? m_selectedSpeaker;
    private MediaDeviceInfo? m_selectedRinging;
    private MediaDeviceInfo? m_selectedCommunicationDevice;
    private bool m_isCommunicationDevicePanelVisible;
    private bool m_isMicrophoneAndSpeakerPanelVisible;
    /// <summary>
    /// Holds one slot, so overlapping InitAsync calls, for example one from the screen and one from
    /// a device-change event, run their reading phase one after another instead of interleaving.
    /// </summary>
    private SemaphoreSlim m_semaphoreSlim;
    private readonly Jobs m_jobs;
    private readonly UsbPhonesManager m_usbPhonesManager;
    private readonly SettingsService m_settingsService;
    private IReadOnlyList<UsbPhoneInfo>? m_usbPhones;
    private UsbPhoneInfo? m_selectedUsbPhone;
    private bool m_useDeepNoiseSuppression;
    private bool m_useWasapi;
    private bool m_usePhoneSharedMode;

    /// <inheritdoc />
    public AudioSettingsViewModel(
        ICodecFactory codecFactory,
        DeviceService deviceService,
        Jobs jobs,
        UsbPhonesManager usbPhonesManager,
        SettingsService settingsService,
        ILoggerFactory loggerFactory)
    {
        m_codecFactory = codecFactory;
        m_deviceService = deviceService;
        m_logger = loggerFactory.CreateLogger<AudioSettingsViewModel>();
        m_semaphoreSlim = new SemaphoreSlim(1, 1);
        m_jobs = jobs;
        m_usbPhonesManager = usbPhonesManager;
        // Each time DeviceService reports changed selections, OnSelectedDevicesChanged queues a
        // fresh InitAsync.
        m_deviceService.SelectedDevicesChanged += OnSelectedDevicesChanged;
        m_settingsService = settingsService;
    }

    public IReadOnlyList<UsbPhoneInfo>? UsbPhones {
        get => m_usbPhones;
        set {
            if (!ReferenceEquals(m_usbPhones, value)) {
                m_usbPhones = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UsbPhones)));
            }
        }
    }

    public UsbPhoneInfo? SelectedUsbPhone {
        get => m_selectedUsbPhone;
        set {
            // Runs only on a real reference change, after the notification, so bound controls
            // already show the new phone before the device lists are matched against it.
            if (!ReferenceEquals(m_selectedUsbPhone, value)) {
                m_selectedUsbPhone = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedUsbPhone)));
                OnSelectedPhoneChanged();
            }
        }
    }

    public bool UseWasapi {
        get => m_useWasapi;
        set {
            if (m_useWasapi != value) {
                m_useWasapi = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UseWasapi)));
            }
        }
    }

    public bool UseDeepNoiseSuppression {
        get => m_useDeepNoiseSuppression;
        set {
            if (m_useDeepNoiseSuppression != value) {
                m_useDeepNoiseSuppression = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UseDeepNoiseSuppression)));
            }
        }
    }

    public bool UsePhoneSharedMode {
        get => m_usePhoneSharedMode;
        set {
            if (m_usePhoneSharedMode != value) {
                m_usePhoneSharedMode = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UsePhoneSharedMode)));
            }
        }
    }

    public bool IsCommunicationDevicePanelVisible
    {
        get => m_isCommunicationDevicePanelVisible;
        set {
            if (m_isCommunicationDevicePanelVisible != value) {
                m_isCommunicationDevicePanelVisible = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsCommunicationDevicePanelVisible)));
            }
        }
    }

    public bool IsMicrophoneAndSpeakerPanelVisible {
        get => m_isMicrophoneAndSpeakerPanelVisible;
        set {
            if (m_isMicrophoneAndSpeakerPanelVisible != value) {
                m_isMicrophoneAndSpeakerPanelVisible = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsMicrophoneAndSpeakerPanelVisible)));
            }
        }
    }

    public IReadOnlyList<MediaDeviceInfo>? Microphones {
        get => m_microphones;
        set {
            if (!ReferenceEquals(m_microphones, value)) {
                m_microphones = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Microphones)));
            }
        }
    }


    public IReadOnlyList<MediaDeviceInfo>? Speakers {
        get => m_speakers;
        set {
            if (!ReferenceEquals(m_speakers, value)) {
                m_speakers = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Speakers)));
            }
        }
    }

    public IReadOnlyList<MediaDeviceInfo>? RingingDevices {
        get => m_ringingDevices;
        set {
            if (!ReferenceEquals(m_ringingDevices, value)) {
                m_ringingDevices = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RingingDevices)));
            }
        }
    }

    public IReadOnlyList<MediaDeviceInfo>? CommunicationDevices {
        get => m_communicationDevices;
        set {
            if (!ReferenceEquals(m_communicationDevices, value)) {
                m_communicationDevices = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CommunicationDevices)));
            }
        }
    }

    public MediaDeviceInfo? SelectedMicrophone {
        get => m_selectedMicrophone;
        set {
            if (!ReferenceEquals(m_selectedMicrophone, value)) {
                m_selectedMicrophone = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedMicrophone)));
            }
        }
    }

    public MediaDeviceInfo? SelectedSpeaker {
        get => m_selectedSpeaker;
        set {
            if (!ReferenceEquals(m_selectedSpeaker, value)) {
                m_selectedSpeaker = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedSpeaker)));
            }
        }
    }

    public MediaDeviceInfo? SelectedRinging
    {
        get => m_selectedRinging;
        set {
            if (!ReferenceEquals(m_selectedRinging, value)) {
                m_selectedRinging = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedRinging)));
            }
        }
    }

    public MediaDeviceInfo? SelectedCommunicationDevice {
        get => m_selectedCommunicationDevice;
        set {
            if (!ReferenceEquals(m_selectedCommunicationDevice, value)) {
                m_selectedCommunicationDevice = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedCommunicationDevice)));
            }
        }
    }

    /// <summary>
    /// Raised directly on the thread that runs the setter; InitAsync routes the list and selection
    /// updates through the main thread.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    public async Task InitAsync(AudioSettings audioSettings)
    {
        try
        {
            // When called from the UI thread, ForceYielding without a captured context moves the
            // rest of the method to the thread pool, so the semaphore wait and the device
            // enumeration do not block the UI.
            if (MainThread.IsMainThread)
            {
                await Task.CompletedTask.ConfigureAwait(ConfigureAwaitOptions.ForceYielding);
            }

            // Waits for any earlier InitAsync run to finish its reading phase; the finally below
            // releases the slot even when loading throws.
            await m_semaphoreSlim.WaitAsync().ConfigureAwait(false);

            try
            {
                try
                {
                    using var deviceManager = new SoundDeviceManager();

                    UseWasapi = audioSettings.UseWasapi;

                    // Prepare USB Phones list
                    var noneUsbPhone = new UsbPhoneInfo("none") { Name = "None" };
                    var phones = await m_usbPhonesManager.GetPhonesAsync().ConfigureAwait(false);
                    // Capacity is the phone count plus one for the "none" entry. For example, 2
                    // phones give capacity 3 and the list [None, p1, p2], so the None entry is
                    // always first.
                    var usbPhonesList = new List<UsbPhoneInfo>((phones?.Count ?? 0) + 1);
                    usbPhonesList.Add(noneUsbPhone);
                    if (phones != null && phones.Count > 0)
                    {
                        usbPhonesList.AddRange(phones);
                    }

                    // Determine selected USB phone
                    UsbPhoneInfo? selectedUsbPhone = null;
                    // If no PhoneId is saved, or the saved ID matches no connected phone, the
                    // fallback below picks the None entry at index 0.
                    if (audioSettings.PhoneId is not null)
                    {
                        selectedUsbPhone = usbPhonesList.FirstOrDefault(i => i.Id == audioSettings.PhoneId);
                    }
                    if (selectedUsbPhone == null)
                    {
                        selectedUsbPhone = usbPhonesList.First();
                    }

                    IReadOnlyList<MediaDeviceInfo>? speakers = null;
                    MediaDeviceInfo? selectedSpeaker = null;
                    IReadOnlyList<MediaDeviceInfo>? ringingDevices = null;
                    MediaDeviceInfo? selectedRinging = null;
                    IReadOnlyList<MediaDeviceInfo>? microphones = null;
                    MediaDeviceInfo? selectedMicrophone = null;

                    // Without device switching, both panels are hidden and all three device lists
                    // stay null; the main-thread block below then leaves the device properties
                    // untouched.
                    if (!deviceManager.CanChangeDevices)
                    {
                        IsCommunicationDevicePanelVisible = false;
                        IsMicrophoneAndSpeakerPanelVisible = false;
                    }
                    else
                    {
                        // Saved IDs come from DeviceService, not from the audioSettings argument.
                        // A saved ID with no matching device yields a null selection.
                        var selectedDevicesInfo = await m_deviceService.GetSelectedDevicesAsync().ConfigureAwait(false);
                        IsMicrophoneAndSpeakerPanelVisible = true;
                        // In this branch only the microphone and speaker panel is shown; the
                        // communication device panel stays hidden.
                        IsCommunicationDevicePanelVisible = false;

                        speakers = await deviceManager.GetSpeakersAsync().ConfigureAwait(false);
                        selectedSpeaker = speakers.FirstOrDefault(s => s.Id == selectedDevicesInfo.SpeakerId);

                        // Ringing reuses the same speaker list instance, so the ringing device is
                        // always chosen among the output devices.
                        ringingDevices = speakers;
                        selectedRinging = ringingDevices.FirstOrDefault(s => s.Id == selectedDevicesInfo.RingingId);

                        microphones = await deviceManager.GetMicrophonesAsync().ConfigureAwait(false);
                        selectedMicrophone = microphones.FirstOrDefault(m => m.Id == selectedDevicesInfo.MicrophoneId);
                    }

                    // These two flags come from the settings service rather than the argument;
                    // UseWasapi above comes from the argument. When OnSelectedDevicesChanged calls
                    // InitAsync, both read m_settingsService.AudioSettings.
                    UseDeepNoiseSuppression = m_settingsService.AudioSettings.UseDeepNoiseSuppression;
                    UsePhoneSharedMode = m_settingsService.AudioSettings.UsePhoneSharedMode;

                    // Apply all changes on the main thread
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        try
                        {
                            // Each selection is cleared, then its list replaced, then the
                            // selection set, so a bound picker never holds an item missing from
                            // its new source. Setting SelectedUsbPhone calls
                            // OnSelectedPhoneChanged against the previous device lists. The
                            // assignments below then overwrite those picks with the saved
                            // selections, so saved devices take precedence.
                            SelectedUsbPhone = null;
                            UsbPhones = usbPhonesList;
                            SelectedUsbPhone = selectedUsbPhone;

                            if (deviceManager.CanChangeDevices)
                            {
                                SelectedSpeaker = null;
                                Speakers = speakers;
                                SelectedSpeaker = selectedSpeaker;

                                SelectedRinging = null;
                                RingingDevices = ringingDevices;
                                SelectedRinging = selectedRinging;

                                SelectedMicrophone = null;
                                Microphones = microphones;
                                SelectedMicrophone = selectedMicrophone;
                            }
                        }
                        catch (Exception ex)
                        {
                            // Exceptions here occur after InitAsync's own try blocks have been
                            // left, so they are caught and logged inside the callback.
                            UILogger.LogError(ex, "Failed to initialize audio settings");
                        }
                    });
                }
                catch (Exception ex)
                {
                    // Loading failures are logged and swallowed, so the properties keep their
                    // previous values.
                    m_logger.LogError(ex, "Failed to initialize audio settings view model internal");
                }
            }
            finally
            {
                m_semaphoreSlim.Release();
            }
        }
        catch (Exception ex)
        {
            m_logger.LogError(ex, "Failed to initialize audio settings view model");
        }
    }

    /// <summary>
    /// Captures the current selections and flags into a new AudioSettings, with DeviceService
    /// building the base settings from the phone and device IDs.
    /// </summary>
    public async Task<AudioSettings> ToSettingsAsync()
    {
        // The None entry yields the string "none" here; null appears only when no phone is
        // selected at all.
        var id = SelectedUsbPhone?.Id;
        var selectedDevices = new SelectedDevicesInfo {
            MicrophoneId = SelectedMicrophone?.Id,
            SpeakerId = SelectedSpeaker?.Id,
            RingingId = SelectedRinging?.Id
        };
        var audioSettings = await m_deviceService.ToAudioSettingsAsync(id, selectedDevices, true).ConfigureAwait(false);

        // Produces a copy of the record with the view model's three flags, so DeviceService's
        // values for them are always replaced.
        audioSettings = audioSettings with { UseDeepNoiseSuppression = UseDeepNoiseSuppression,
        UseWasapi = UseWasapi,
        UsePhoneSharedMode = UsePhoneSharedMode };

        return audioSettings;
    }

    /// <summary>
    /// Applies only to a real phone; choosing None or null leaves the current device selections as
    /// they are.
    /// </summary>
    private void OnSelectedPhoneChanged()
    {
        if(this.SelectedUsbPhone is not null && this.SelectedUsbPhone.Id != "none") {
            // Picks the first microphone, in list order, whose Id is among the phone's capture
            // IDs. For example, capture IDs {"m2"} and Microphones [m1, m2] select m2. With no
            // match the previous selection is kept, and with a null list it is cleared.
            var audioCaptureIDs = this.SelectedUsbPhone.AudioCaptureIDs;
            // A phone with no capture IDs leaves the microphone selection unchanged.
            if (audioCaptureIDs is { Count: > 0 }) {
                if (this.Microphones != null) {
                    foreach (var microphone in this.Microphones) {
                        if (audioCaptureIDs.Contains(microphone.Id)) {
                            this.SelectedMicrophone = microphone;
                            break;
                        }
                    }
                } else {
                    this.SelectedMicrophone = null;
                }
            }

            // Speaker and ringing selections are matched against the same render IDs, so a phone
            // with one output device sets both to it when it is listed.
            var audioRenderIDs = this.SelectedUsbPhone.AudioRenderIDs;
            if(audioRenderIDs is { Count: > 0 }) {
                if (this.Speakers != null) {
                    foreach (var speaker in this.Speakers) {
                        if (audioRenderIDs.Contains(speaker.Id)) {
                            this.SelectedSpeaker = speaker;
                            break;
                        }
                    }
                }
                else {
                    this.SelectedSpeaker = null;
                }
                if(this.RingingDevices != null) {
                    foreach (var ringingDevice in this.RingingDevices) {
                        if (audioRenderIDs.Contains(ringingDevice.Id)) {
                            this.SelectedRinging = ringingDevice;
                            break;
                        }
                    }
                } else {
                    this.SelectedRinging = null;
                }
            }
        }
    }

    private void OnSelectedDevicesChanged()
    {
        // Calling InitAsync starts it immediately; Jobs receives the running task under the name
        // "AudioSettingsViewModel.OnSelectedDevicesChanged". InitAsync catches and logs its own
        // failures.
        m_jobs.Add(nameof(AudioSettingsViewModel) + "." + nameof(OnSelectedDevicesChanged), InitAsync(m_settingsService.AudioSettings));
    }
}
