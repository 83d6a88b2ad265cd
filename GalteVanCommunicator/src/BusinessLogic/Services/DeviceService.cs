/*
 * Chooses the speaker, ringing device and microphone from the Windows audio endpoints and drives
 * an optional USB handset: it starts the handset, updates its screen and turns its buttons into
 * events. Initialize starts a task that subscribes to the handset manager, starts it and runs
 * UpdateSelectedDevicesAsync. That method resolves each audio role from settings, the handset's
 * endpoints or the system default, writes settings back when needed, raises SelectedDevicesChanged
 * and queues TryStartUsbPhoneAsync. Call-state and calls-journal handlers share m_hasActiveCall to
 * decide when the handset may show its home screen. Two version counters let the newest
 * device-change or phone-start request supersede older ones still waiting or retrying.
 */
using GalteVan.Communicator.Sound;
using GalteVan.Communicator.Sound.Media;
using GalteVan.Communicator.BusinessLogic.UsbPhones;
using GalteVan.Communicator.BusinessLogic.Models;
using GalteVan.Communicator.BusinessLogic.Models.Settings;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.ApplicationModel;
using GalteVan.Communicator.BusinessLogic.Execution;
using System.Linq;
using Windows.Devices.Enumeration;
using System.Text;
using GalteVan.Communicator.BusinessLogic.Models.CallsJournal;

namespace GalteVan.Communicator.BusinessLogic.Services
{
	public class DeviceService: IDisposable
	{
		/// <summary>
		/// Bounds each DeviceInformation.CreateFromIdAsync call in GetDeviceFullInfoAsync; when it
		/// expires, the lookup gives up and returns the bare id.
		/// </summary>
		private const int DEVICE_INFORMATION_TIMEOUT_MS = 1000; // 1 sec
		/// <summary>
		/// Windows property holding the container GUID, which groups the endpoints of one physical
		/// device; it is used to match endpoints to a handset.
		/// </summary>
		private const string CONTAINER_ID_PROPERTY_KEY = "System.Devices.ContainerId";
		/// <summary>
		/// Wait after a handset change notification before choosing devices again, so that bursts
		/// of notifications collapse into one refresh.
		/// </summary>
		private const int AUDIO_DEVICES_SETTLING_DELAY_MS = 1000; // 1 sec
		private const int USB_PHONE_START_RETRY_DELAY_MS = 3000; // 3 sec
		/// <summary>
		/// With a 3000 ms pause between tries, 20 attempts give 19 pauses, or 57 s of waiting plus
		/// the time the attempts themselves take.
		/// </summary>
		private const int USB_PHONE_START_ATTEMPTS = 20; // 1 min

		/// <summary>
		/// Input for one audio role (speaker, ringing or microphone) passed to
		/// GetSelectedOrDefaultDeviceAsync.
		/// </summary>
		private class SelectedOrDefaultRequest
		{
			/// <summary>
			/// Saved id from settings: either a raw endpoint id or the "container/name/id" form
			/// built by GetDeviceIdForSettings.
			/// </summary>
			public string DeviceId { get; init; }

			public IReadOnlyList<MediaDeviceInfo> Devices { get; init; }

			/// <summary>
			/// Endpoint ids of the selected handset in this direction; these are the second choice
			/// when the saved device cannot be found.
			/// </summary>
			public IReadOnlyList<string> UsbPhoneDeviceIds { get; init; }

			public string DeviceTypeName { get; init; }

			public bool IsSetByUser { get; init; }

			/// <summary>
			/// Handset container GUID, copied into the result when a handset endpoint is chosen.
			/// </summary>
			public Guid ContainerId { get; init; }

			/// <summary>
			/// Endpoint class used for the Windows container search, which must match the role's
			/// direction.
			/// </summary>
			public DeviceClass DeviceClass { get; init; }
		}



		/// <summary>
		/// Result of resolving one role; when ShouldUpdateSettings is true, the caller rebuilds the
		/// saved id from ContainerId, DeviceName and DeviceId.
		/// </summary>
		private class SelectedOrDefaultResult
		{
			public string DeviceId { get; init; }

			public bool ShouldUpdateSettings { get; init; }

			public string DeviceName { get; init; }

			public Guid ContainerId { get; init; }
		}



		private readonly ApplicationTokens m_applicationTokens;
		private readonly Jobs m_jobs;
		private readonly SettingsService m_settingsService;
		private readonly SoundDeviceManager m_soundDeviceManager;
		private readonly UserService m_userService;
		private readonly ILogger<DeviceService> m_logger;
		/// <summary>
		/// Last resolved raw ids; null until the first update finishes. It is returned by
		/// GetSelectedDevicesAsync and compared against by LogSelectedDeviceChange.
		/// </summary>
		private SelectedDevicesInfo m_selectedDevices;
		private readonly CallsJournalService m_callsJournalService;
		private readonly UsbPhonesManager m_usbPhonesManager;
		/// <summary>
		/// True from call start, incoming or outgoing until the call finishes, login or logout;
		/// while set, missed-call updates and handset restarts leave the handset screen alone.
		/// </summary>
		private bool m_hasActiveCall = false;
		/// <summary>
		/// Set once login has drawn the home screen, so a handset that reconnects later can replay
		/// OnLoginAsync.
		/// </summary>
		private bool m_isLoginShown = false;
		/// <summary>
		/// Incremented for each handset change notification; a delayed refresh proceeds only if its
		/// version is still the latest.
		/// </summary>
		private int m_audioDevicesChangeVersion = 0;
		/// <summary>
		/// Incremented by each TryStartUsbPhoneAsync and each TryStopUsbPhone; retry loops holding
		/// an older version quit at their next check.
		/// </summary>
		private int m_usbPhoneStartVersion = 0;
		/// <summary>
		/// Assigned only by Initialize; GetSelectedDevicesAsync and OnLoginAsync await it, so
		/// Initialize has to run first.
		/// </summary>
		private Task m_initializeTask;



		public event Action CallAccepted;

		public event Action CallFinished;

		public event Action Dial;

		public event Action<char> SymbolPressed;

		public event Action BackspacePressed;

		public event Action<bool> ExternalDeviceAvailabilityChanged;

		public event Action SelectedDevicesChanged;

		/// <summary>
		/// Null until the first report, so the first SetUsbDeviceAvailability call always raises
		/// ExternalDeviceAvailabilityChanged.
		/// </summary>
		public bool? IsUsbDeviceAvailable = null;



		/// <summary>
		/// Subscribes only to the calls journal here; the handset events are subscribed later, in
		/// InitializeAsync.
		/// </summary>
		public DeviceService(ApplicationTokens applicationTokens, Jobs jobs, SettingsService settingsService, SoundDeviceManager soundDeviceManager
			, UserService userService, CallsJournalService callsJournalService, UsbPhonesManager usbPhonesManager, ILogger<DeviceService> logger)
		{
			m_applicationTokens = applicationTokens;
			m_jobs = jobs;
			m_settingsService = settingsService;
			m_soundDeviceManager = soundDeviceManager;
			m_userService = userService;
			m_logger = logger;

			m_callsJournalService = callsJournalService;
			m_callsJournalService.CallsUpdated += OnCallsUpdated;
			m_callsJournalService.LastViewTimeUpdated += OnLastViewTimeUpdated;

			m_usbPhonesManager = usbPhonesManager;
		}

		#region IDisposable members

		/// <summary>
		/// Unsubscribes before stopping the manager, so that button or phone-change events raised
		/// during shutdown do not reach this instance.
		/// </summary>
		public void Dispose()
		{
			m_callsJournalService.CallsUpdated -= OnCallsUpdated;
			m_callsJournalService.LastViewTimeUpdated -= OnLastViewTimeUpdated;

			m_usbPhonesManager.ButtonPressed -= OnUsbPhoneButtonPressed;
			m_usbPhonesManager.PhonesChaged -= OnPhonesChanged;

			m_usbPhonesManager.Stop();
		}

		#endregion



		#region Public methods

		/// <summary>
		/// The task is stored before it is registered with the job list, so callers that await it
		/// see a non-null task.
		/// </summary>
		public void Initialize()
		{
			m_initializeTask = InitializeAsync();
			m_jobs.Add("Audio initialization", m_initializeTask);
		}

		public async Task<SelectedDevicesInfo> GetSelectedDevicesAsync()
		{
			// Awaiting a completed task with ForceYielding continues on the thread pool, so the
			// rest of the method never blocks the UI thread; the public methods below repeat this
			// step.
			if (MainThread.IsMainThread)
				await Task.CompletedTask.ConfigureAwait(ConfigureAwaitOptions.ForceYielding);
			// InitializeAsync catches its own errors, so this await always completes;
			// m_selectedDevices can still be null if the first selection failed.
			await m_initializeTask.ConfigureAwait(false);

			return m_selectedDevices;
		}

		public async Task OnLoginAsync()
		{
			if (MainThread.IsMainThread)
				await Task.CompletedTask.ConfigureAwait(ConfigureAwaitOptions.ForceYielding);

			m_hasActiveCall = false;
			// Without a positive user id, login does nothing and m_isLoginShown stays false.
			if (m_userService.CurrentUserId > 0)
			{
				await m_initializeTask.ConfigureAwait(false);
				await m_usbPhonesManager.SetOnlineAsync(true).ConfigureAwait(false);

				var user = m_userService.GetCurrentUser();
				// Reloads the user service once if it has no current user yet; the name passed on
				// may still be null.
				if (user is null)
				{
					await m_userService.InitializeAsync().ConfigureAwait(false);
					user = m_userService.GetCurrentUser();
				}
				await m_usbPhonesManager.SwitchScreenToHomeAsync((user)?.Name, null).ConfigureAwait(false);
				// Set only after the home screen was sent, which is what TryStartUsbPhoneAsync
				// later checks before replaying login.
				m_isLoginShown = true;
			}
		}

		public async Task OnLogoutAsync()
		{
			if (MainThread.IsMainThread)
				await Task.CompletedTask.ConfigureAwait(ConfigureAwaitOptions.ForceYielding);

			m_hasActiveCall = false;
			m_isLoginShown = false;
			await m_usbPhonesManager.SetOnlineAsync(false).ConfigureAwait(false);
			// Stopping also bumps the start version, so any start retry loop still running quits
			// instead of bringing the handset back.
			TryStopUsbPhone();
		}

		public async Task OnCallStartedAsync(string title)
		{
			try
			{
				if (MainThread.IsMainThread)
					await Task.CompletedTask.ConfigureAwait(ConfigureAwaitOptions.ForceYielding);

				// The flag is set before the screen switch, so a missed-call update racing with it
				// does not redraw the home screen over the call screen.
				m_hasActiveCall = true;
				await m_usbPhonesManager.SwitchScreenToCallAsync(title, null).ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				m_logger?.LogError(ex, $"Failed on call started in device service");
			}
		}
		
		public async Task OnCallFinishedAsync()
		{
			try
			{
				if (MainThread.IsMainThread)
					await Task.CompletedTask.ConfigureAwait(ConfigureAwaitOptions.ForceYielding);

				m_hasActiveCall = false;
				var user = m_userService.GetCurrentUser();
				if (user != null)
					await m_usbPhonesManager.SwitchScreenToHomeAsync(user.Name, null).ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				m_logger?.LogError(ex, $"Failed on call finished in device service");
			}
		}

		public async Task OnIncomingCallAsync(string title)
		{
			try
			{
				if (MainThread.IsMainThread)
					await Task.CompletedTask.ConfigureAwait(ConfigureAwaitOptions.ForceYielding);

				m_hasActiveCall = true;
				await m_usbPhonesManager.SwitchScreenToIncomingCallAsync(title, null).ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				m_logger?.LogError(ex, $"Failed on incoming call in device service");
			}
		}

		public async Task OnOutgoingCallAsync(string title)
		{
			try
			{
				if (MainThread.IsMainThread)
					await Task.CompletedTask.ConfigureAwait(ConfigureAwaitOptions.ForceYielding);

				m_hasActiveCall = true;
				await m_usbPhonesManager.SwitchScreenToOutgoingCallAsync(title, null).ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				m_logger?.LogError(ex, $"Failed on outgoing call in device service");
			}
		}

		public async Task OnHoldAsync(string title)
		{
			try
			{
				if (MainThread.IsMainThread)
					await Task.CompletedTask.ConfigureAwait(ConfigureAwaitOptions.ForceYielding);
				// Hold leaves m_hasActiveCall unchanged, so the call is still treated as active.
				await m_usbPhonesManager.SwitchScreenToHoldCallAsync(title).ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				m_logger?.LogError(ex, $"Failed on outgoing call in device service");
			}
		}

		public async Task UpdateSelectedDevicesAsync()
		{
			try
			{
				m_logger?.LogDebug("Audio settings before updating selected devices in device service: {0}", m_settingsService.AudioSettings);

				if (MainThread.IsMainThread)
					await Task.CompletedTask.ConfigureAwait(ConfigureAwaitOptions.ForceYielding);

				// When the sound manager refuses changes, nothing is selected, no event is raised
				// and no handset start is queued.
				if (!m_soundDeviceManager.CanChangeDevices)
				{
					return;
				}

				// Item1 is never null: it is the kept phone, the first available phone or a "none"
				// placeholder. Item2 is true only when the saved phone was replaced.
				var phoneResult = await GetSelectedOrDefaultUsbPhoneInfoAsync().ConfigureAwait(false);

				var speakers = await m_soundDeviceManager.GetSpeakersAsync().ConfigureAwait(false);

				// Speaker and ringing device resolve against the same endpoint list and the same
				// handset render ids, so both can end up on one endpoint.
				var speakerIdResult = await GetSelectedOrDefaultDeviceAsync(new SelectedOrDefaultRequest
				{
					DeviceId = m_settingsService.AudioSettings.SpeakerId,
					Devices = speakers,
					DeviceTypeName = "Speaker",
					UsbPhoneDeviceIds = phoneResult.Item1.AudioRenderIDs,
					IsSetByUser = m_settingsService.AudioSettings.IsSpeakerSetByUser,
					ContainerId = phoneResult.Item1?.ContainerId ?? default,
					DeviceClass = DeviceClass.AudioRender
				}).ConfigureAwait(false);

				var ringingIdResult = await GetSelectedOrDefaultDeviceAsync(new SelectedOrDefaultRequest
				{
					DeviceId = m_settingsService.AudioSettings.RingingId,
					Devices = speakers,
					DeviceTypeName = "Ringing device",
					UsbPhoneDeviceIds = phoneResult.Item1.AudioRenderIDs,
					IsSetByUser = m_settingsService.AudioSettings.IsRingingSetByUser,
					ContainerId = phoneResult.Item1?.ContainerId ?? default,
					DeviceClass = DeviceClass.AudioRender
				}).ConfigureAwait(false);

				var microphones = await m_soundDeviceManager.GetMicrophonesAsync().ConfigureAwait(false);

				var microphoneIdResult = await GetSelectedOrDefaultDeviceAsync(new SelectedOrDefaultRequest
				{
					DeviceId = m_settingsService.AudioSettings.MicrophoneId,
					Devices = microphones,
					DeviceTypeName = "Microphone",
					UsbPhoneDeviceIds = phoneResult.Item1.AudioCaptureIDs,
					IsSetByUser = m_settingsService.AudioSettings.IsMicrophoneSetByUser,
					ContainerId = phoneResult.Item1?.ContainerId ?? default,
					DeviceClass = DeviceClass.AudioCapture
				}).ConfigureAwait(false);

				// If a role's resolution threw, its result is empty and its id here is null.
				var selectedDevices = new SelectedDevicesInfo
				{
					MicrophoneId = microphoneIdResult.DeviceId,
					RingingId = ringingIdResult.DeviceId,
					SpeakerId = speakerIdResult.DeviceId
				};

				// These logs must run before m_selectedDevices is replaced, because they compare
				// the new ids with the previous ones.
				LogSelectedDeviceChange(
					deviceTypeName: "Microphone",
					previousDeviceId: m_selectedDevices?.MicrophoneId,
					deviceId: selectedDevices.MicrophoneId,
					preferredDeviceId: m_settingsService.AudioSettings.MicrophoneId);
				LogSelectedDeviceChange(
					deviceTypeName: "Ringing device",
					previousDeviceId: m_selectedDevices?.RingingId,
					deviceId: selectedDevices.RingingId,
					preferredDeviceId: m_settingsService.AudioSettings.RingingId);
				LogSelectedDeviceChange(
					deviceTypeName: "Speaker",
					previousDeviceId: m_selectedDevices?.SpeakerId,
					deviceId: selectedDevices.SpeakerId,
					preferredDeviceId: m_settingsService.AudioSettings.SpeakerId);

				m_selectedDevices = selectedDevices;

				// Settings are written only when the phone or a role actually needs a new saved
				// value.
				if (phoneResult.Item2 || speakerIdResult.ShouldUpdateSettings || ringingIdResult.ShouldUpdateSettings || microphoneIdResult.ShouldUpdateSettings)
				{
					m_settingsService.UpdateCommonSettings(settings =>
					{
						// with { } copies the settings record, and the copy's Audio is then
						// replaced as a whole.
						var newSettings = settings with { };

						// Each role either gets a new composite id and its set-by-user flag
						// cleared, or keeps its current values. For example, container G, name
						// "Headset Mic" and id X give "G/Headset Mic/X".
						var audioSettings = new AudioSettings()
						{
							PhoneId = phoneResult.Item2 ? phoneResult.Item1.Id : settings.Audio.PhoneId,
							UsePhoneSharedMode = settings.Audio.UsePhoneSharedMode,
							MicrophoneId = microphoneIdResult.ShouldUpdateSettings ? GetDeviceIdForSettings(microphoneIdResult.ContainerId, microphoneIdResult.DeviceName, microphoneIdResult.DeviceId) : m_settingsService.AudioSettings.MicrophoneId,
							IsMicrophoneSetByUser = microphoneIdResult.ShouldUpdateSettings ? false : m_settingsService.AudioSettings.IsMicrophoneSetByUser,
							RingingId = ringingIdResult.ShouldUpdateSettings ? GetDeviceIdForSettings(ringingIdResult.ContainerId, ringingIdResult.DeviceName, ringingIdResult.DeviceId) : m_settingsService.AudioSettings.RingingId,
							IsRingingSetByUser = ringingIdResult.ShouldUpdateSettings ? false : m_settingsService.AudioSettings.IsRingingSetByUser,
							SpeakerId = speakerIdResult.ShouldUpdateSettings ? GetDeviceIdForSettings(speakerIdResult.ContainerId, speakerIdResult.DeviceName, speakerIdResult.DeviceId) : m_settingsService.AudioSettings.SpeakerId,
							IsSpeakerSetByUser = speakerIdResult.ShouldUpdateSettings ? false : m_settingsService.AudioSettings.IsSpeakerSetByUser,
							UseDeepNoiseSuppression = settings.Audio.UseDeepNoiseSuppression,
							UseWasapi = settings.Audio.UseWasapi
						};
						newSettings.Audio = audioSettings;

						return newSettings;
					});
				}

				// Raised after every update that gets this far, even when no id changed.
				SelectedDevicesChanged?.Invoke();

				// The handset start is queued, not awaited, so this method returns while the retry
				// loop may still be running.
				m_jobs.Add("DeviceService.TryStartUsbPhoneAsync", TryStartUsbPhoneAsync());

				m_logger?.LogDebug("Audio settings after updating selected devices in device service: {0}", m_settingsService.AudioSettings);
			}
			catch (Exception ex)
			{
				m_logger.LogError(ex, "Failed to update selected devices in device service");
			}
		}

		/// <summary>
		/// Converts raw endpoint ids into saved composite ids. The three lookups run one after
		/// another, each limited by the info timeout, and all roles get the same set-by-user flag.
		/// </summary>
		public async Task<AudioSettings> ToAudioSettingsAsync(string phoneId, SelectedDevicesInfo selectedDevicesInfo, bool isSetByUser)
		{
			if (MainThread.IsMainThread)
				await Task.CompletedTask.ConfigureAwait(ConfigureAwaitOptions.ForceYielding);

			var resultSpeaker = await GetDeviceFullInfoAsync(selectedDevicesInfo.SpeakerId).ConfigureAwait(false);
			var resultRinging = await GetDeviceFullInfoAsync(selectedDevicesInfo.RingingId).ConfigureAwait(false);
			var resultMicrophone = await GetDeviceFullInfoAsync(selectedDevicesInfo.MicrophoneId).ConfigureAwait(false);

			var result = new AudioSettings
			{
				PhoneId = phoneId,
				UsePhoneSharedMode = m_settingsService.AudioSettings.UsePhoneSharedMode,
				SpeakerId = GetDeviceIdForSettings(resultSpeaker.Item1, resultSpeaker.Item2, resultSpeaker.Item3),
				IsSpeakerSetByUser = isSetByUser,
				RingingId = GetDeviceIdForSettings(resultRinging.Item1, resultRinging.Item2, resultRinging.Item3),
				IsRingingSetByUser = isSetByUser,
				MicrophoneId = GetDeviceIdForSettings(resultMicrophone.Item1, resultMicrophone.Item2, resultMicrophone.Item3),
				IsMicrophoneSetByUser = isSetByUser,
				UseDeepNoiseSuppression = m_settingsService.AudioSettings.UseDeepNoiseSuppression,
				UseWasapi = m_settingsService.AudioSettings.UseWasapi
			};

			return result;
		}
		#endregion



		#region Private methods

		/// <summary>
		/// Handlers are attached before Start, so that events raised while the manager starts are
		/// not missed.
		/// </summary>
		private async Task InitializeAsync()
		{
			try
			{
				if (MainThread.IsMainThread)
					await Task.CompletedTask.ConfigureAwait(ConfigureAwaitOptions.ForceYielding);

				m_usbPhonesManager.ButtonPressed += OnUsbPhoneButtonPressed;
				m_usbPhonesManager.PhonesChaged += OnPhonesChanged;
				m_usbPhonesManager.Start(m_settingsService.AudioSettings.UsePhoneSharedMode, m_applicationTokens.Stopping);

				// UpdateSelectedDevicesAsync catches its own errors, so a failure there still ends
				// with the success log below.
				await UpdateSelectedDevicesAsync().ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				m_logger?.LogError(ex, "Failed to initialize external devices");
				return;
			}

			m_logger?.LogInformation("Initialized external devices");
		}

		/// <summary>
		/// Maps handset buttons to the public events, with digit and star keys becoming characters;
		/// buttons not listed are ignored. Handlers run on whatever thread the manager raises the
		/// event on.
		/// </summary>
		private void OnUsbPhoneButtonPressed(object sender, UsbPhoneButtonPressedEventArgs e)
		{
			switch (e.Button)
			{
				case UsbPhoneButton.HookOn:
					CallAccepted?.Invoke();
					break;
				case UsbPhoneButton.HookOff:
					CallFinished?.Invoke();
					break;
				case UsbPhoneButton.Dial:
					Dial?.Invoke();
					break;
				case UsbPhoneButton.B0:
					SymbolPressed?.Invoke('0');
					break;
				case UsbPhoneButton.B1:
					SymbolPressed?.Invoke('1');
					break;
				case UsbPhoneButton.B2:
					SymbolPressed?.Invoke('2');
					break;
				case UsbPhoneButton.B3:
					SymbolPressed?.Invoke('3');
					break;
				case UsbPhoneButton.B4:
					SymbolPressed?.Invoke('4');
					break;
				case UsbPhoneButton.B5:
					SymbolPressed?.Invoke('5');
					break;
				case UsbPhoneButton.B6:
					SymbolPressed?.Invoke('6');
					break;
				case UsbPhoneButton.B7:
					SymbolPressed?.Invoke('7');
					break;
				case UsbPhoneButton.B8:
					SymbolPressed?.Invoke('8');
					break;
				case UsbPhoneButton.B9:
					SymbolPressed?.Invoke('9');
					break;
				case UsbPhoneButton.Star:
					SymbolPressed?.Invoke('*');
					break;
				case UsbPhoneButton.Clear:
					BackspacePressed?.Invoke();
					break;
			}
		}

		private async Task<MediaDeviceInfo> GetMicrophoneByPhoneAsync(SoundDeviceManager deviceManager, UsbPhoneInfo usbPhone)
		{
			var microphones = await deviceManager.GetMicrophonesAsync().ConfigureAwait(false);
			var audioInIds = usbPhone?.AudioCaptureIDs;
			if (audioInIds != null && audioInIds.Count > 0)
			{
				foreach (var microphone in microphones)
				{
					if (audioInIds.Contains(microphone.Id))
						return microphone;
				}
			}

			return deviceManager.GetSelectedOrDefault(microphones, null);
		}

		/// <summary>
		/// Keeps the saved phone if it is still present. Otherwise it takes the first phone: saved
		/// "A" with phones [B, C] gives (B, true). A saved id of "none" or an empty list gives the
		/// placeholder.
		/// </summary>
		private async Task<(UsbPhoneInfo, bool)> GetSelectedOrDefaultUsbPhoneInfoAsync()
		{
			var oldPhoneId = m_settingsService.AudioSettings.PhoneId;
			var phones = await m_usbPhonesManager.GetPhonesAsync().ConfigureAwait(false);
			if (oldPhoneId != "none" && phones is not null && phones.Count > 0)
			{
				var phone = phones.FirstOrDefault(p => p.Id == oldPhoneId);
				if (phone != null)
					return (phone, false);

				phone = phones.First();

				m_logger?.LogDebug("Phone changed from '{0}' to '{1}'", oldPhoneId, phone.Id);

				return (phone, true);
			}

			// The placeholder has no endpoint ids, and false means the saved phone setting is not
			// rewritten.
			return (new UsbPhoneInfo("none") { Name = "None" }, false);
		}

		/// <summary>
		/// Pushes the missed-call count from the updated journal to the handset as a background
		/// job.
		/// </summary>
		private void OnCallsUpdated(CallsJournalItem[] items)
		{
			try
			{
				var missedRecords = m_callsJournalService.FilterMissedCalls(items);

				m_jobs.Add("DeviceService.OnCallsUpdate", SetMissedCallsCountAsync(missedRecords.Count));
			}
			catch (Exception ex)
			{
				m_logger?.LogError(ex, $"Failed on calls updated in DeviceService");
			}
		}

		/// <summary>
		/// Viewing the journal resets the handset's missed-call count to zero.
		/// </summary>
		private void OnLastViewTimeUpdated(DateTime time)
		{
			m_jobs.Add("DeviceService.OnCallsUpdate", SetMissedCallsCountAsync(0));
		}

		private void OnPhonesChanged()
		{
			// Three notifications within the delay produce versions 1, 2 and 3; only the task
			// holding 3 goes on to refresh.
			int changeVersion = Interlocked.Increment(ref m_audioDevicesChangeVersion);

			m_logger?.LogDebug(
				"Audio device refresh scheduled: Version={0}, DelayMs={1}",
				changeVersion,
				AUDIO_DEVICES_SETTLING_DELAY_MS);

			m_jobs.Add(
				"DeviceService.OnPhonesChanged",
				UpdateSelectedDevicesAfterAudioDevicesSettledAsync(changeVersion));
		}

		private async Task UpdateSelectedDevicesAfterAudioDevicesSettledAsync(int changeVersion)
		{
			try
			{
				// Windows may report a stable default audio endpoint before the endpoint list
				// has finished settling. Give the OS a short moment to expose the complete list
				// before selecting an audio device.
				await Task.Delay(
					AUDIO_DEVICES_SETTLING_DELAY_MS,
					m_applicationTokens.Stopping).ConfigureAwait(false);

				// Read after the delay; any notification that arrived meanwhile has raised the
				// counter, and this task then steps aside.
				int currentVersion = Volatile.Read(ref m_audioDevicesChangeVersion);

				if (changeVersion != currentVersion)
				{
					m_logger?.LogDebug(
						"Audio device refresh superseded: Version={0}, CurrentVersion={1}",
						changeVersion,
						currentVersion);
					return;
				}

				m_logger?.LogInformation(
					"Refreshing selected audio devices after endpoint list settled: Version={0}",
					changeVersion);

				await UpdateSelectedDevicesAsync().ConfigureAwait(false);
			}
			catch (OperationCanceledException)
			when (m_applicationTokens.Stopping.IsCancellationRequested)
			{
				// Only cancellation during application stop is swallowed; other exceptions stay on
				// the job's task.
				m_logger?.LogDebug(
					"Audio device refresh canceled because the application is stopping: Version={0}",
					changeVersion);
			}
		}

		/// <summary>
		/// Always updates the count, but redraws the home screen only while no call is active; the
		/// user name may be null.
		/// </summary>
		private async Task SetMissedCallsCountAsync(int missedCallsCount)
		{
			await m_usbPhonesManager.SetMissedCalls(missedCallsCount).ConfigureAwait(false);

			if (!m_hasActiveCall)
			{
				var user = m_userService.GetCurrentUser();
				await m_usbPhonesManager.SwitchScreenToHomeAsync(user?.Name, null).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Logs only real changes: a return to the preferred device, a temporary substitute while
		/// the preferred one is missing, or a plain change when nothing is preferred. A first
		/// selection that already matches the preference is silent.
		/// </summary>
		private void LogSelectedDeviceChange(string deviceTypeName, string previousDeviceId, string deviceId, string preferredDeviceId)
		{
			if (previousDeviceId == deviceId)
			{
				return;
			}

			if (!string.IsNullOrEmpty(preferredDeviceId))
			{
				if (deviceId == preferredDeviceId && previousDeviceId is not null)
				{
					m_logger?.LogInformation(
						"Preferred {0} '{1}' became available, restoring it",
						deviceTypeName,
						preferredDeviceId);
					return;
				}

				if (deviceId != preferredDeviceId)
				{
					m_logger?.LogInformation(
						"Preferred {0} '{1}' unavailable, temporarily using '{2}'",
						deviceTypeName,
						preferredDeviceId,
						deviceId);
					return;
				}

				return;
			}

			m_logger?.LogInformation(
				"Active {0} changed from '{1}' to '{2}'",
				deviceTypeName,
				previousDeviceId,
				deviceId);
		}

		/// <summary>
		/// Resolves a role in order: exact saved id, then the composite id by id, by container and
		/// by name, then a handset endpoint, then the system default. It returns an empty result if
		/// anything throws.
		/// </summary>
		private async Task<SelectedOrDefaultResult> GetSelectedOrDefaultDeviceAsync(SelectedOrDefaultRequest request)
		{
			try
			{
				// Logs every candidate endpoint with its default flag, to help trace why a device
				// was chosen.
				if (request.Devices?.Any() == true)
				{
					var sb = new StringBuilder();
					foreach (var device in request.Devices)
					{
						sb.AppendLine().Append("DeviceName: ").Append(device.Name).Append(", IsDefault: ").Append(device.IsDefault).Append(", Id: ").Append(device.Id);
					}
					m_logger.LogDebug("Full list of available devices for '{0}': {1}", request.DeviceTypeName, sb);
				} else
				{
					m_logger.LogDebug("List of available devices for '{0}' is empty", request.DeviceTypeName);
				}

				// Step 1: a raw saved id that matches directly is kept, with ShouldUpdateSettings
				// true so that it is stored again in composite form.
				var selectedDevice = request.Devices?.FirstOrDefault(d => d.Id == request.DeviceId);
				if (selectedDevice is not null)
				{
					var info = await GetDeviceFullInfoAsync(selectedDevice.Id);
					return new SelectedOrDefaultResult
					{
						DeviceId = selectedDevice.Id,
						ContainerId = info.Item1,
						DeviceName = info.Item2,
						ShouldUpdateSettings = true
					};
				}

				// reset prepare results
				string newDeviceId = null;
				var newContainerId = default(Guid);
				string newDeviceName = null;
				// Records whether the choice came from the system default, which decides below
				// whether the saved preference is kept.
				var isDefaultFallback = false;
				// if sound device is not found, try to find it by name (dialer changed phone, ID of sound device and phone may change)
				if (request.IsSetByUser)
				{
					// Step 2, only for user-chosen devices: "G/Mic/X" has its first slash after G;
					// G must parse as a GUID, X is the endpoint id and Mic is the name.
					var slashIndex = request.DeviceId?.IndexOf('/') ?? -1;
					if (slashIndex >= 0 && Guid.TryParse(request.DeviceId.Substring(0, slashIndex), out var containerId))
					{
						// The name was stored without slashes, so the second slash ends it and
						// everything after it, including any slashes inside the endpoint id, is
						// the id.
						var secondSlashIndex = request.DeviceId.IndexOf("/", slashIndex + 1);
						var realDeviceId = request.DeviceId.Substring(secondSlashIndex + 1);
						selectedDevice = request.Devices?.FirstOrDefault(d => d.Id == realDeviceId);
						if (selectedDevice is not null)
						{
							// The same endpoint still exists under its old id, so the saved
							// composite value stays as it is.
							return new SelectedOrDefaultResult
							{
								DeviceId = selectedDevice.Id,
								ShouldUpdateSettings = false
							};
						}

						// search device by "containerId"
						var sameContainerDevice = await SearchAudioDevicesAsync(containerId, request.DeviceClass).ConfigureAwait(false);

						// get name part from deviceId
						var deviceName = request.DeviceId.Substring(slashIndex + 1, secondSlashIndex - slashIndex - 1);
						// Within the same physical device, prefers the endpoint whose name, with
						// slashes removed, matches the saved name, else the first endpoint in that
						// container.
						var newSelectedDevice =
								sameContainerDevice?.FirstOrDefault(d => d.Name.Replace("/", "").Equals(deviceName))
								?? sameContainerDevice?.FirstOrDefault()
								?? null;

						if (newSelectedDevice is not null)
						{
							newDeviceId = newSelectedDevice.Id;
							// The container GUID is read from the endpoint that was found, not
							// taken from the saved string.
							newSelectedDevice.Properties.TryGetValue(CONTAINER_ID_PROPERTY_KEY, out var containerIdProperty);
							Guid.TryParse(containerIdProperty.ToString(), out newContainerId);
							newDeviceName = newSelectedDevice.Name;
						}
					}
				}

				// if device was not found, try to use usbphone microphone or speaker
				if (string.IsNullOrEmpty(newDeviceId))
				{
					// Step 3: the first endpoint in the list that belongs to the selected handset.
					if (request.UsbPhoneDeviceIds?.Count > 0)
					{
						if (request.Devices?.Count > 0)
						{
							foreach (var device in request.Devices)
							{
								if (request.UsbPhoneDeviceIds.Contains(device.Id))
								{
									newDeviceId = device.Id;
									newContainerId = request.ContainerId;
									newDeviceName = device.Name;
									break;
								}
							}
						}
					}
				}

				// prepare default device
				if (string.IsNullOrEmpty(newDeviceId))
				{
					// Step 4: the sound manager's default device; it may be null when the list is
					// empty, which leaves the id null.
					isDefaultFallback = true;
					// get default device
					var defaultDevice = m_soundDeviceManager.GetSelectedOrDefault(request.Devices, null);
					if (defaultDevice is not null)
					{
						newDeviceId = defaultDevice.Id;
						var info = await GetDeviceFullInfoAsync(newDeviceId).ConfigureAwait(false);
						newContainerId = info.Item1;
						newDeviceName = info.Item2;
					}
				}

				// has settings changed?
				if (newDeviceId != request.DeviceId)
				{
					// When the preferred device becomes unavailable, its identity remains in
					// AudioSettings. This allows the system default to be used while the device
					// is unavailable and makes restoration possible when the device returns.
					var shouldUpdateSavedPreference = !isDefaultFallback || string.IsNullOrEmpty(request.DeviceId);
					// Saved "G/Mic/X" falling back to default D gives isDefaultFallback true and a
					// non-empty saved id, so the preference is kept and can be restored later. A
					// saved id that was empty lets D be stored.
					if (isDefaultFallback && !shouldUpdateSavedPreference)
					{
						m_logger?.LogInformation(
							"{0} temporarily changed from '{1}' to fallback '{2}'; saved preference is retained",
							request.DeviceTypeName,
							request.DeviceId,
							newDeviceId);
					}
					else
					{
						m_logger?.LogDebug("{0} changed from '{1}' to '{2}' ({3}, {4})", request.DeviceTypeName, request.DeviceId, newDeviceId, newContainerId, newDeviceName);
					}

					return new SelectedOrDefaultResult
					{
						DeviceId = newDeviceId,
						ShouldUpdateSettings = shouldUpdateSavedPreference,
						ContainerId = newContainerId,
						DeviceName = newDeviceName
					};
				}

				// Reached when the new id equals the saved one; container and name are left empty
				// because nothing will be written.
				return new SelectedOrDefaultResult
				{
					DeviceId = newDeviceId,
					ShouldUpdateSettings = false
				};
			}
			catch (Exception ex)
			{
				m_logger.LogError(ex, "Error getting selected or default devices '" + request?.DeviceId + "'");
			}
			// Reached only after an exception; the null DeviceId flows into SelectedDevicesInfo.
			return new SelectedOrDefaultResult();
		}

		/// <summary>
		/// Takes a new version first, so any older retry loop quits at its next check and only this
		/// call reports availability.
		/// </summary>
		public async Task TryStartUsbPhoneAsync()
		{
			int startVersion = Interlocked.Increment(ref m_usbPhoneStartVersion);

			try
			{
				m_logger.LogDebug("TryStartUsbPhoneAsync");

				if (MainThread.IsMainThread)
					await Task.CompletedTask.ConfigureAwait(ConfigureAwaitOptions.ForceYielding);

				var phoneId = m_settingsService.AudioSettings.PhoneId;
				// With no handset configured, the device is stopped and reported as available, so
				// the app is not left waiting on a handset.
				if (string.IsNullOrWhiteSpace(phoneId) || phoneId == "none")
				{
					m_usbPhonesManager.StopPhone();
					SetUsbDeviceAvailability(true);
					return;
				}

				bool isConnected = await TryStartUsbPhoneWithRetryAsync(
					phoneId,
					startVersion).ConfigureAwait(false);

				int currentVersion = Volatile.Read(ref m_usbPhoneStartVersion);

				// Another start or a stop happened during the retries; this result is dropped and
				// availability is left alone.
				if (startVersion != currentVersion)
				{
					m_logger?.LogDebug(
						"USB phone start superseded: PhoneId='{0}', Version={1}, CurrentVersion={2}",
						phoneId,
						startVersion,
						currentVersion);
					return;
				}

				SetUsbDeviceAvailability(isConnected);
				// A handset that comes up after login outside a call gets the home screen again by
				// replaying OnLoginAsync.
				if (isConnected && m_isLoginShown && !m_hasActiveCall)
				{
					m_jobs.Add("DeviceService.TryStartUsbPhoneAsync", OnLoginAsync());
				}
			}
			catch (OperationCanceledException)
			when (m_applicationTokens.Stopping.IsCancellationRequested)
			{
				m_logger?.LogDebug("USB phone start canceled because the application is stopping");
			}
			catch (Exception ex)
			{
				m_logger?.LogError(ex, "Failed to try start usb phone in device service");
			}
		}

		/// <summary>
		/// Raises the event only when the value changes, so repeated failures in the retry loop
		/// report unavailability once.
		/// </summary>
		private void SetUsbDeviceAvailability(bool isAvailable)
		{
			if (IsUsbDeviceAvailable == isAvailable)
				return;

			IsUsbDeviceAvailable = isAvailable;
			ExternalDeviceAvailabilityChanged?.Invoke(isAvailable);
		}

		private async Task<bool> TryStartUsbPhoneWithRetryAsync(
			string phoneId,
			int startVersion)
		{
			for (int attempt = 1; attempt <= USB_PHONE_START_ATTEMPTS; attempt++)
			{
				// The version is checked both before and after each start call, so a stop or newer
				// start that arrives mid-attempt is honoured.
				if (startVersion != Volatile.Read(ref m_usbPhoneStartVersion))
				{
					return false;
				}

				if (attempt > 1)
				{
					// Refresh discovery only for follow-up attempts. The first attempt returns
					// the status already established when this startup sequence was scheduled.
					await m_usbPhonesManager.RefreshPhonesAsync().ConfigureAwait(false);
				}

				// The application stopping token is passed so that shutdown can end a slow start.
				bool result = await m_usbPhonesManager.StartPhoneAsync(
					phoneId,
					m_applicationTokens.Stopping).ConfigureAwait(false);

				if (startVersion != Volatile.Read(ref m_usbPhoneStartVersion))
				{
					return false;
				}

				if (result)
				{
					m_logger?.LogInformation(
						"USB phone started: PhoneId='{0}', Attempt={1}/{2}, Version={3}",
						phoneId,
						attempt,
						USB_PHONE_START_ATTEMPTS,
						startVersion);
					return true;
				}

				// Unavailability is reported right after the first failure, while retries continue
				// in the background.
				SetUsbDeviceAvailability(false);

				if (attempt == USB_PHONE_START_ATTEMPTS)
				{
					break;
				}

				m_logger?.LogWarning(
					"USB phone start failed; retry scheduled: PhoneId='{0}', NextAttempt={1}/{2}, DelayMs={3}, Version={4}",
					phoneId,
					attempt + 1,
					USB_PHONE_START_ATTEMPTS,
					USB_PHONE_START_RETRY_DELAY_MS,
					startVersion);

				// Cancelled on application stop; the OperationCanceledException reaches the
				// filtered catch in TryStartUsbPhoneAsync.
				await Task.Delay(
					USB_PHONE_START_RETRY_DELAY_MS,
					m_applicationTokens.Stopping).ConfigureAwait(false);
			}

			m_logger?.LogError(
				"USB phone start retries exhausted: PhoneId='{0}', Attempts={1}, Version={2}",
				phoneId,
				USB_PHONE_START_ATTEMPTS,
				startVersion);
			return false;
		}

		/// <summary>
		/// Bumps the version before stopping, so an in-flight retry loop cannot start the phone
		/// again afterwards.
		/// </summary>
		public void TryStopUsbPhone()
		{
			Interlocked.Increment(ref m_usbPhoneStartVersion);
			m_usbPhonesManager.StopPhone();
		}

		/// <summary>
		/// Lists every endpoint of the class and keeps those whose container GUID equals the
		/// handset's. Endpoints without that property are skipped, and any error gives an empty
		/// list.
		/// </summary>
		private async Task<IReadOnlyList<DeviceInformation>> SearchAudioDevicesAsync(Guid phoneContainerId, DeviceClass deviceClass)
		{
			try
			{
				var devices = await DeviceInformation.FindAllAsync(deviceClass).AsTask().ConfigureAwait(false);
				if (devices == null || devices.Count == 0)
					return Array.Empty<DeviceInformation>();

				var resultList = new List<DeviceInformation>();
				foreach (var device in devices)
				{
					if (
						device != null
						&& device.Properties != null
						&& device.Properties.TryGetValue(CONTAINER_ID_PROPERTY_KEY, out object deviceContainerIdProperty)
						&& Guid.TryParse(deviceContainerIdProperty?.ToString(), out var deviceContainerId)
						&& phoneContainerId == deviceContainerId
					)
						resultList.Add(device);
				}

				return resultList;
			}
			catch (Exception ex)
			{
				m_logger?.LogError(ex, $"Failed to search audio devices for container '{phoneContainerId}'");
			}

			return Array.Empty<DeviceInformation>();
		}

		/// <summary>
		/// Returns (container, name, id). An empty id gives the all-default tuple; a timeout or
		/// other error gives an empty container and null name but keeps the id.
		/// </summary>
		private async Task<(Guid, string, string)> GetDeviceFullInfoAsync(string deviceId)
		{
			if (string.IsNullOrEmpty(deviceId))
				return default;

			try
			{
				// this code is stuck from time to time, so we use timeout control
				var cts = new CancellationTokenSource(DEVICE_INFORMATION_TIMEOUT_MS);
				var info = await DeviceInformation.CreateFromIdAsync(deviceId).AsTask(cts.Token).ConfigureAwait(false);
				if (info is not null)
				{
					info.Properties.TryGetValue(CONTAINER_ID_PROPERTY_KEY, out var containerIdProperty);
					// TryParse leaves containerId empty when the property value is not a GUID, so
					// the caller still gets the name.
					Guid.TryParse(containerIdProperty.ToString(), out var containerId);
					var name = info.Name;

					return (containerId, name, deviceId);
				}
			}
			catch (OperationCanceledException)
			{ }
			catch (Exception ex)
			{
				m_logger?.LogError(ex, "Error getting device id for settings: " + deviceId);
			}

			return (default, null, deviceId);
		}

		/// <summary>
		/// Slashes are stripped from the name so that the first two slashes delimit the fields that
		/// step 2 of GetSelectedOrDefaultDeviceAsync parses. For example, name "In/Out" gives
		/// "G/InOut/X".
		/// </summary>
		private string GetDeviceIdForSettings(Guid containerId, string deviceName, string deviceId)
		{
			return $"{containerId}/{deviceName?.Replace("/","")}/{deviceId}";
		}

		#endregion
	}
}
