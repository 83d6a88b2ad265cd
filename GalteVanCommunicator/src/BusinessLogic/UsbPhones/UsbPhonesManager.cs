/*
 * Tracks USB telephony phones through Windows device watchers and drives at most one active phone
 * at a time. Start creates a HID interface watcher and two audio endpoint watchers, and each of
 * them feeds device events into background jobs. Those jobs either refresh the phone list at once
 * or, until the HID watcher's first enumeration completes, set a deferred-refresh flag. Every
 * public operation runs under the inherited lock and waits for that enumeration where it calls
 * WaitStart. The active phone's button and state events are forwarded through this manager's own
 * events, and a list change raises PhonesChaged.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using Microsoft.Extensions.Logging;
using Windows.Devices.Enumeration;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.Platforms.Windows.UsbPhones;
using GalteVan.Communicator.Platforms.Windows.UsbPhones.Devices;

namespace GalteVan.Communicator.BusinessLogic.UsbPhones;

public class UsbPhonesManager
	: UsbSync
{
	private readonly Jobs m_jobs;
	/// <summary>
	/// Last published phone list. It starts as an empty list and is replaced, never edited in
	/// place, whenever a search finds a difference.
	/// </summary>
	private IReadOnlyList<UsbPhoneInfo> m_phones;
	/// <summary>
	/// The single active phone. It is null when no phone is selected, and that is what
	/// HasActivePhone reports.
	/// </summary>
	private UsbPhone m_phone;
	/// <summary>
	/// Cached missed-call count. It is kept even with no active phone so that StartPhoneAsync can
	/// push it to the next phone that starts.
	/// </summary>
	private int m_missedCallsCount;

	private readonly HidHandleCommandService m_hidHandleCommandService;
	private readonly UsbPhoneExclusiveSearchService m_usbPhoneExclusiveSearchService;
	private readonly UsbPhoneSharedSearchService m_usbPhoneSharedSearchService;

	private DeviceWatcher m_hidDeviceWatcher;
	private DeviceWatcher m_audioRenderWatcher;
	private DeviceWatcher m_audioCaptureWatcher;
	/// <summary>
	/// Set by device events that arrive before the first HID enumeration completes.
	/// OnUsbDeviceEnumerationCompletedAsync then turns it into one refresh.
	/// </summary>
	private bool m_isRefreshNeeded = false;
	private bool m_isEnumerationCompleted = false;
	/// <summary>
	/// Chooses both the search service and the shared or exclusive phone classes in CreatePhone. It
	/// is fixed on each Start call.
	/// </summary>
	private bool m_useSharedMode = false;

	public bool IsStarted { get; private set; }
	public bool HasActivePhone => null != m_phone;

	public UsbPhonesManager(HidHandleCommandService hidHandleCommandService,
		Jobs jobs, ILogger<UsbPhonesManager> logger,
		UsbPhoneSharedSearchService usbPhoneSharedSearchService,
		UsbPhoneExclusiveSearchService usbPhoneExclusiveSearchService)
		: base(logger)
	{
		m_hidHandleCommandService = hidHandleCommandService;
		m_jobs = jobs;
		m_phones = new List<UsbPhoneInfo>(4);
		m_usbPhoneExclusiveSearchService = usbPhoneExclusiveSearchService;
		m_usbPhoneSharedSearchService = usbPhoneSharedSearchService;
	}

	/// <summary>
	/// Returns true once the watchers have started, but IsStarted stays false until the HID watcher
	/// reports EnumerationCompleted. Callers of WaitStart block until then. The mode is stored
	/// before the lock is taken.
	/// </summary>
	public bool Start(bool useSharedMode, CancellationToken cancellationToken)
	{
		m_useSharedMode = useSharedMode;
		if (!SyncStart(cancellationToken))
		{
			m_logger?.LogError("Failed to init synchronization on start USB phone manager");
			return false;
		}
		if (!Lock())
		{
			m_logger?.LogError("Failed to start synchronization on start USB phone manager");
			return false;
		}

		try
		{
			IsStarted = false;

			// Watchers already started earlier
			if (null != m_hidDeviceWatcher)
			{
				IsStarted = m_isEnumerationCompleted;
				return false;
			}

			// Advanced Query Syntax filter that limits the watcher to device interfaces whose
			// interface class GUID equals UsbConsts.HidGuid.
			var aqs = "System.Devices.InterfaceClassGuid:=\"{" + UsbConsts.HidGuid.ToString() + "}\"";
			m_isEnumerationCompleted = false;
			m_hidDeviceWatcher = DeviceInformation.CreateWatcher(aqs);
			if (null == m_hidDeviceWatcher)
			{
				m_logger?.LogError("Failed to start watching USB phones");
				return false;
			}
			// Handlers are attached before Start so that no Added event from the initial
			// enumeration is missed.
			m_hidDeviceWatcher.Added += OnUsbDeviceAdded;
			m_hidDeviceWatcher.Removed += OnUsbDeviceRemoved;
			m_hidDeviceWatcher.Updated += OnUsbDeviceUpdated;
			m_hidDeviceWatcher.EnumerationCompleted += OnUsbDeviceEnumerationCompleted;

			m_audioRenderWatcher = CreateAudioDeviceWatcher(DeviceClass.AudioRender);
			m_audioCaptureWatcher = CreateAudioDeviceWatcher(DeviceClass.AudioCapture);

			StartDeviceWatcher(m_hidDeviceWatcher, "HID");
			StartDeviceWatcher(m_audioRenderWatcher, "AudioRender");
			StartDeviceWatcher(m_audioCaptureWatcher, "AudioCapture");

			return true;
		}
		catch (Exception exc)
		{
			m_logger?.LogError(exc, "Failed to start USB phones manager");
			// Detaches and stops whatever watchers were already created, so that a later Start
			// sees a null HID watcher and builds them again.
			StopDeviceWatchers();
		}
		finally
		{
			Unlock();
		}
		return false;
	}
	public bool Stop()
	{
		bool isLocked = Lock();
		// Stop still proceeds without the lock when cancellation has been requested. The finally
		// block unlocks only if the lock was really taken, and it always calls SyncStop.
		if (null == m_cancellationToken || (false == isLocked && false == m_cancellationToken.IsCancellationRequested))
		{
			m_logger?.LogError("Failed to start synchronization on stop USB phone manager");
			return false;
		}

		try
		{
			StopDeviceWatchers();
			ClearCurrentPhone();

			IsStarted = false;
			m_isRefreshNeeded = false;

			return true;
		}
		catch (Exception exc)
		{
			m_logger?.LogError(exc, "Failed to stop USB phone manager");
		}
		finally
		{
			if (isLocked)
			{
				Unlock();
			}
			if (false == SyncStop())
			{
				m_logger?.LogError("Failed to stop synchronization on stop USB phone manager");
			}
		}
		return false;
	}

	/// <summary>
	/// Polls every 200 (passed to SyncDelay) until IsStarted becomes true or cancellation is
	/// requested. The flag is read under the lock and released before the delay, so the
	/// enumeration-completed job can take the lock and set it.
	/// </summary>
	protected async Task WaitStart()
	{
		try
		{
			while (false == IsCancellationRequested)
			{
				if (await LockAsync().ConfigureAwait(false))
				{
					bool res = IsStarted;
					Unlock();
					if (res)
					{
						break;
					}
				}
				await SyncDelay(200).ConfigureAwait(false);
			}
		}
		catch (Exception exc)
		{
			m_logger?.LogError(exc, "Failed to wait start in usb phones manager");
		}
	}

	/// <summary>
	/// Returns a copy of the list, so callers can't see later replacements. It returns null if the
	/// lock can't be taken or the search throws. An empty list triggers a search first.
	/// </summary>
	public async Task<IReadOnlyList<UsbPhoneInfo>> GetPhonesAsync()
	{
		await WaitStart().ConfigureAwait(false);

		List<UsbPhoneInfo> res = null;
		if (await LockAsync().ConfigureAwait(false))
		{
			try
			{
				if (null == m_phones || m_phones.Count <= 0)
				{
					await SearchPhonesAsync().ConfigureAwait(false);
				}
				res = new List<UsbPhoneInfo>(m_phones);
			}
			catch (Exception exc)
			{
				m_logger?.LogError(exc, "Failed to get phones in usb phones manager");
			}
			Unlock();
		}
		return res;
	}

	/// <summary>
	/// Runs a full search under the lock and clears the deferred flag. Callers must not hold the
	/// lock, because this method takes it itself.
	/// </summary>
	internal async Task RefreshPhonesAsync()
	{
		m_logger?.LogInformation("Refresh USB phones");
		if (await LockAsync().ConfigureAwait(false))
		{
			try
			{
				await SearchPhonesAsync().ConfigureAwait(false);
				m_isRefreshNeeded = false;
			}
			catch (Exception exc)
			{
				m_logger?.LogError(exc, "Failed to refresh phones in usb phones manager");
			}
			Unlock();
		}
	}

	/// <summary>
	/// Must run under the lock, since it reads and replaces m_phones and reads m_phone.
	/// PhonesChaged is raised while the lock is still held.
	/// </summary>
	private async Task SearchPhonesAsync()
	{
		m_logger?.LogInformation("Search USB phones: started");

		var newPhones = m_useSharedMode
			? await m_usbPhoneSharedSearchService.SearchPhonesAsync(UsbHelper.DeviceSelectors)
				.ConfigureAwait(false)
			: await m_usbPhoneExclusiveSearchService.SearchPhonesAsync(UsbHelper.DeviceSelectors)
				.ConfigureAwait(false);

		// Keeps the active phone in the list when the search no longer reports it. The active
		// phone is added as a copied snapshot instead of its live info object.
		if (m_phone is not null
			&& !newPhones.Any(i => i.Id == m_phone.Info.Id))
		{
			newPhones.Add(CreatePhoneSnapshot(m_phone.Info));
		}

		foreach (var phoneInfo in newPhones)
		{
			// Audio IDs the search left null or empty are filled by matching audio endpoints on
			// the phone's ContainerId. SearchAudioDevicesAsync always returns a non-null list, so
			// the Count reads below are valid.
			if (null == phoneInfo.AudioCaptureIDs || 0 == phoneInfo.AudioCaptureIDs.Count)
			{
				phoneInfo.AudioCaptureIDs = await SearchAudioDevicesAsync(phoneInfo.ContainerId, DeviceClass.AudioCapture).ConfigureAwait(false);
			}
			if (null == phoneInfo.AudioRenderIDs || 0 == phoneInfo.AudioRenderIDs.Count)
			{
				phoneInfo.AudioRenderIDs = await SearchAudioDevicesAsync(phoneInfo.ContainerId, DeviceClass.AudioRender).ConfigureAwait(false);
			}
			if (0 == phoneInfo.AudioCaptureIDs.Count || 0 == phoneInfo.AudioRenderIDs.Count)
			{
				m_logger?.LogWarning("USB phone audio devices are incomplete: Name='{0}', ContainerId={1}, RenderCount={2}, CaptureCount={3}",
					phoneInfo.Name, phoneInfo.ContainerId, phoneInfo.AudioRenderIDs.Count, phoneInfo.AudioCaptureIDs.Count);
			}
		}

		// The list counts as changed if the counts differ, for example 2 new against 1 old. It
		// also counts as changed if some new phone has no old entry with the same Id, the same HID
		// ids and the same render and capture IDs, where the IDs are compared by count and
		// containment. Only a change republishes the list and raises PhonesChaged.
		if (newPhones.Count != m_phones.Count
			|| newPhones.Any(newPhone => !m_phones.Any(p => newPhone.Id == p.Id
			&& newPhone.VendorHid?.Id == p.VendorHid?.Id
			&& newPhone.TelephonyHid?.Id == p.TelephonyHid?.Id
			&& newPhone.AudioCaptureIDs.Count == p.AudioCaptureIDs.Count
			&& newPhone.AudioCaptureIDs.All(r => p.AudioCaptureIDs.Contains(r))
			&& newPhone.AudioRenderIDs.Count == p.AudioRenderIDs.Count
			&& newPhone.AudioRenderIDs.All(r => p.AudioRenderIDs.Contains(r)))))
		{
			// The list is stored as an array snapshot, so later edits to newPhones can't reach it.
			m_phones = newPhones.ToArray();
			var sbLog = new StringBuilder();
			sbLog.AppendLine("Search USB phones: updated");
			foreach (var phone in m_phones)
			{
				sbLog.Append('\t').Append("Name: ").Append(phone.Name).Append(", Id: ").Append(phone.Id)
					.Append(", ContainerId: ").Append(phone.ContainerId).AppendLine();
				sbLog.Append("\t\tAudioRenderIDs: ");
				foreach (var i in phone.AudioRenderIDs)
				{
					sbLog.Append(i).Append(", ");
				}
				sbLog.AppendLine();
				sbLog.Append("\t\tAudioCaptureIDs: ");
				foreach (var i in phone.AudioCaptureIDs)
				{
					sbLog.Append(i).Append(", ");
				}
			}
			m_logger?.LogInformation(sbLog.ToString());

			PhonesChaged?.Invoke();
		}
		else
		{
			m_logger?.LogInformation("Search USB phones: completed");
		}
	}

	/// <summary>
	/// The ID is matched case-insensitively. The same ID returns true without a restart. Any other
	/// ID first stops the current phone, so an empty ID means deselect and returns true. An ID
	/// missing from m_phones returns false, which leaves no phone active.
	/// </summary>
	public async Task<bool> StartPhoneAsync(string id, CancellationToken cancellationToken)
	{
		await WaitStart().ConfigureAwait(false);

		if (!await LockAsync().ConfigureAwait(false))
		{
			m_logger?.LogError("Failed to start synchronization on start USB phone by Id='" + id + "'");
			return false;
		}

		try
		{
			if (null != m_phone)
			{
				if (0 == string.Compare(id, m_phone.Info.Id, true))
				{
					return true; //requested same
				}
				ClearCurrentPhone();
			}

			// Deselection is only possible here because the previous phone has already been
			// cleared above.
			if (string.IsNullOrEmpty(id))
			{
				//cancel selection
				m_logger?.LogInformation("USB phone is not selected");
				return true;
			}

			var phoneInfo = m_phones.FirstOrDefault(rec => 0 == string.Compare(id, rec.Id, true));
			if (null == phoneInfo)
			{
				m_logger?.LogError("Not found USB phone to start by Id='" + id + "'");
				return false;
			}

			var phone = CreatePhone(phoneInfo);
			// CreatePhone yields null for any type other than Plantronics and Skype.
			if (null == phone)
			{
				m_logger?.LogError($"Unknown type '{phoneInfo.Type}' for start USB phone by Id='{id}'");
				return false;
			}

			// The phone is stored and its handlers attached before StartAsync, so events raised
			// during start are forwarded. A failed start detaches and stops it again.
			m_phone = phone;
			m_phone.ButtonPressed += OnPhoneButtonPressed;
			m_phone.StateChanged += OnPhoneStateChanged;
			if (!await m_phone.StartAsync(phoneInfo, cancellationToken).ConfigureAwait(false))
			{
				ClearCurrentPhone();
				return false;
			}

			// Applies the missed-call count cached by SetMissedCalls, which may have been set
			// while no phone was active.
			await m_phone.SetMissedCallsAsync(m_missedCallsCount).ConfigureAwait(false);
			return true;
		}
		catch (Exception exc)
		{
			m_logger?.LogError(exc, "Failed to start USB phone by Id='" + id + "'");
			ClearCurrentPhone();
		}
		finally
		{
			Unlock();
		}
		return false;
	}
	public void StopPhone()
	{
		// The phone is cleared even when the lock could not be taken. Unlock is called only for a
		// lock that was really acquired.
		bool isLocked = Lock();
		try
		{
			ClearCurrentPhone();
		}
		catch (Exception exc)
		{
			m_logger?.LogError(exc, "Failed to stop USB phone in usb phones manager");
		}
		if (isLocked)
		{
			Unlock();
		}
	}
	/// <summary>
	/// The field is cleared before unsubscribing and stopping, so the manager no longer reports the
	/// phone even if Stop throws.
	/// </summary>
	private void ClearCurrentPhone()
	{
		var phone = m_phone;
		if (null == phone)
		{
			return;
		}
		m_phone = null;
		phone.ButtonPressed -= OnPhoneButtonPressed;
		phone.StateChanged -= OnPhoneStateChanged;
		phone.Stop();
	}
	private UsbPhone CreatePhone(UsbPhoneInfo phoneInfo)
	{
		if (null == phoneInfo)
			return null;

		UsbPhone res = null;
		try
		{
			// Shared-mode variants receive the HID handle command service. Exclusive-mode ones
			// take only the jobs and the logger.
			switch (phoneInfo.Type)
			{
				case UsbPhoneType.Plantronics:
					res = !m_useSharedMode
						? new UsbPhonePlantronics(m_jobs, m_logger)
						: new UsbPhonePlantronicsShared(m_hidHandleCommandService, m_jobs, m_logger);
					break;
				case UsbPhoneType.Skype:
					res = !m_useSharedMode
						? new UsbPhoneSkype(m_jobs, m_logger)
						: new UsbPhoneSkypeShared(m_hidHandleCommandService, m_jobs, m_logger);
					break;
			}
		}
		catch (Exception exc)
		{
			m_logger?.LogError(exc, $"Failed to create phone by Type='{phoneInfo.Type}'");
		}
		return res;
	}
	/// <summary>
	/// The count is stored before the null check, so it survives until a phone starts.
	/// </summary>
	public async Task SetMissedCalls(int count)
	{
		if (await LockAsync().ConfigureAwait(false))
		{
			try
			{
				m_missedCallsCount = count;
				if (m_phone != null)
				{
					await m_phone.SetMissedCallsAsync(m_missedCallsCount).ConfigureAwait(false);
				}
			}
			catch (Exception exc)
			{
				m_logger?.LogError(exc, "Failed to set missed calls in usb phones manager");
			}
			Unlock();
		}
	}
	public async Task SetOnlineAsync(bool online)
	{
		if (await LockAsync().ConfigureAwait(false))
		{
			try
			{
				if (m_phone != null)
				{
					await m_phone.SetOnlineAsync(online).ConfigureAwait(false);
				}
			}
			catch (Exception exc)
			{
				m_logger?.LogError(exc, "Failed to set online in usb phones manager");
			}
			Unlock();
		}
	}

	public event EventHandler<UsbPhoneButtonPressedEventArgs> ButtonPressed;
	public event EventHandler<UsbPhoneStateChangedEventArgs> StateChanged;
	public event Action PhonesChaged;

	/// <summary>
	/// All screen-switch methods return false when the lock can't be taken, no phone is active, or
	/// the phone call throws. Otherwise they return the phone's own result.
	/// </summary>
	public async Task<bool> SwitchScreenToHomeAsync(string title = null, string status = null)
	{
		bool res = false;
		if (await LockAsync().ConfigureAwait(false))
		{
			try
			{
				if (m_phone != null)
				{
					res = await m_phone.SwitchScreenToHomeAsync(title, status).ConfigureAwait(false);
				}
			}
			catch (Exception exc)
			{
				m_logger?.LogError(exc, "Failed to switch screen to home in usb phones manager");
			}
			Unlock();
		}
		return res;
	}
	public async Task<bool> SwitchScreenToOutgoingCallAsync(string title = null, string status = null)
	{
		bool res = false;
		if (await LockAsync().ConfigureAwait(false))
		{
			try
			{
				if (m_phone != null)
				{
					res = await m_phone.SwitchScreenToOutgoingCallAsync(title, status).ConfigureAwait(false);
				}
			}
			catch (Exception exc)
			{
				m_logger?.LogError(exc, "Failed to switch screen to outgoing call in usb phones manager");
			}
			Unlock();
		}
		return res;
	}
	public async Task<bool> SwitchScreenToIncomingCallAsync(string title = null, string status = null)
	{
		bool res = false;
		if (await LockAsync().ConfigureAwait(false))
		{
			try
			{
				if (m_phone != null)
				{
					res = await m_phone.SwitchScreenToIncomingCallAsync(title, status).ConfigureAwait(false);
				}
			}
			catch (Exception exc)
			{
				m_logger?.LogError(exc, "Failed to switch screen to incoming call in usb phones manager");
			}
			Unlock();
		}
		return res;
	}
	public async Task<bool> SwitchScreenToCallAsync(string title = null, string status = null)
	{
		bool res = false;
		if (await LockAsync().ConfigureAwait(false))
		{
			try
			{
				if (m_phone != null)
				{
					res = await m_phone.SwitchScreenToCallAsync(title, status).ConfigureAwait(false);
				}
			}
			catch (Exception exc)
			{
				m_logger?.LogError(exc, "Failed to switch screen to call in usb phones manager");
			}
			Unlock();
		}
		return res;
	}
	public async Task<bool> SwitchScreenToHoldCallAsync(string title = null)
	{
		bool res = false;
		if (await LockAsync().ConfigureAwait(false))
		{
			try
			{
				if (m_phone != null)
				{
					res = await m_phone.SwitchScreenToHoldCallAsync(title).ConfigureAwait(false);
				}
			}
			catch (Exception exc)
			{
				m_logger?.LogError(exc, "Failed to switch screen to hold call in usb phones manager");
			}
			Unlock();
		}
		return res;
	}
	public async Task<bool> SwitchScreenToEndCallAsync(string title = null)
	{
		bool res = false;
		if (await LockAsync().ConfigureAwait(false))
		{
			try
			{
				if (m_phone != null)
				{
					res = await m_phone.SwitchScreenToEndCallAsync(title).ConfigureAwait(false);
				}
			}
			catch (Exception exc)
			{
				m_logger?.LogError(exc, "Failed to switch screen to end call in usb phones manager");
			}
			Unlock();
		}
		return res;
	}

	/// <summary>
	/// Vendor membership is checked first, and only for usage pages 0x0b and 0xff99. Other devices
	/// on usage page 0x0b, or on 0xff99 with usage ID 0x01, become Skype. Example: usage page
	/// 0xff99 with usage ID 0x02 from an unlisted vendor gives Unknown.
	/// </summary>
	private UsbPhoneType GetPhoneType(UsbPhoneHid hid)
	{
		if (null == hid)
			return UsbPhoneType.Unknown;

		var plantronicsVendors = new ushort[] { 0x047f, 0x095d, 0x25c1, 0x251c };
		if (hid.UsagePage == 0x0b || hid.UsagePage == 0xff99)
		{
			if (plantronicsVendors.Any(vendorId => vendorId == hid.VendorId))
			{
				return UsbPhoneType.Plantronics;
			}
		}

		if (hid.UsagePage == 0x0b || (hid.UsagePage == 0xff99 && hid.UsageId == 0x01))
		{
			return UsbPhoneType.Skype;
		}

		return UsbPhoneType.Unknown;
	}

	/// <summary>
	/// The phone object is passed on as sender, so subscribers see the phone and not the manager.
	/// </summary>
	private void OnPhoneButtonPressed(object sender, UsbPhoneButtonPressedEventArgs e)
	{
		ButtonPressed?.Invoke(sender, e);
	}
	private void OnPhoneStateChanged(object sender, UsbPhoneStateChangedEventArgs e)
	{
		StateChanged?.Invoke(sender, e);
	}

	/// <summary>
	/// A failing phone dispose is logged so that base.Dispose still runs.
	/// </summary>
	public override void Dispose()
	{
		try
		{
			m_phone?.Dispose();
		}
		catch (Exception exc)
		{
			m_logger?.LogError(exc, "Failed to dispose UsbPhonesBaseManager");
		}
		base.Dispose();
	}

	/// <summary>
	/// Watcher callbacks never block. The refresh task starts here and is handed to m_jobs, and
	/// NeedRefresh decides whether to search now or defer.
	/// </summary>
	private void OnUsbDeviceAdded(DeviceWatcher sender, DeviceInformation device)
	{
		m_logger?.LogInformation("On usb device added: {0}({1})", device?.Id, device.Kind);
		m_jobs.Add("UsbPhonesManager.OnUsbDeviceAdded", NeedRefresh());
	}

	private void OnUsbDeviceUpdated(DeviceWatcher sender, DeviceInformationUpdate device)
	{
		m_logger?.LogInformation("On usb device updated: {0}({1})", device?.Id, device.Kind);
		m_jobs.Add("UsbPhonesManager.OnUsbDeviceUpdated", OnUsbDeviceUpdatedAsync(device));
	}
	/// <summary>
	/// Only updates that carry the InterfaceEnabled property matter. An enabled interface triggers
	/// a refresh, and a disabled one is handled like a removal of that interface.
	/// </summary>
	private async Task OnUsbDeviceUpdatedAsync(DeviceInformationUpdate device)
	{
		if (null == device)
			return;

		try
		{
			if (!device.Properties.ContainsKey("System.Devices.InterfaceEnabled"))
				return;

			if (Convert.ToBoolean(device.Properties["System.Devices.InterfaceEnabled"]))
			{
				await NeedRefresh().ConfigureAwait(false);
			}
			else
			{
				await NeedCheckStopPhone(device).ConfigureAwait(false);
			}
		}
		catch (Exception exc)
		{
			m_logger?.LogError(exc, "Failed on usb device updated in usb phones manager on Windows");
		}
	}

	private void OnUsbDeviceRemoved(DeviceWatcher sender, DeviceInformationUpdate device)
	{
		m_logger?.LogInformation("On usb device removed: {0}({1})", device?.Id, device.Kind);
		m_jobs.Add("UsbPhonesManager.OnUsbDeviceRemoved", NeedCheckStopPhone(device));
	}

	/// <summary>
	/// Audio endpoint watchers don't feed the HID enumeration state. Each of their events only
	/// requests a phone-list refresh so that audio IDs are matched again.
	/// </summary>
	private DeviceWatcher CreateAudioDeviceWatcher(DeviceClass deviceClass)
	{
		var watcher = DeviceInformation.CreateWatcher(deviceClass);
		watcher.Added += OnAudioDeviceAdded;
		watcher.Removed += OnAudioDeviceRemoved;
		watcher.Updated += OnAudioDeviceUpdated;
		return watcher;
	}

	private void StartDeviceWatcher(DeviceWatcher watcher, string name)
	{
		watcher.Start();
		m_logger?.LogInformation("Started device watcher: {0}", name);
	}

	/// <summary>
	/// Stop is called only while the watcher is running, meaning Started or EnumerationCompleted.
	/// Any other status is just logged.
	/// </summary>
	private void StopDeviceWatcher(DeviceWatcher watcher, string name)
	{
		var status = watcher.Status;
		if (status == DeviceWatcherStatus.Started || status == DeviceWatcherStatus.EnumerationCompleted)
		{
			watcher.Stop();
		}
		m_logger?.LogInformation("Device watcher shutdown: {0}, PreviousStatus={1}", name, status);
	}

	private void StopDeviceWatchers()
	{
		// Interlocked.Exchange takes the watcher and nulls the field in one step, so a second call
		// finds nothing to stop. Start also relies on that null to allow a restart.
		var hidDeviceWatcher = System.Threading.Interlocked.Exchange(ref m_hidDeviceWatcher, null);
		if (null != hidDeviceWatcher)
		{
			hidDeviceWatcher.Added -= OnUsbDeviceAdded;
			hidDeviceWatcher.Removed -= OnUsbDeviceRemoved;
			hidDeviceWatcher.Updated -= OnUsbDeviceUpdated;
			hidDeviceWatcher.EnumerationCompleted -= OnUsbDeviceEnumerationCompleted;
			StopDeviceWatcher(hidDeviceWatcher, "HID");
		}
		StopAudioDeviceWatcher(ref m_audioRenderWatcher, DeviceClass.AudioRender);
		StopAudioDeviceWatcher(ref m_audioCaptureWatcher, DeviceClass.AudioCapture);
	}

	private void StopAudioDeviceWatcher(ref DeviceWatcher field, DeviceClass deviceClass)
	{
		var watcher = System.Threading.Interlocked.Exchange(ref field, null);
		if (null == watcher)
			return;
		watcher.Added -= OnAudioDeviceAdded;
		watcher.Removed -= OnAudioDeviceRemoved;
		watcher.Updated -= OnAudioDeviceUpdated;
		StopDeviceWatcher(watcher, deviceClass.ToString());
	}

	private void OnAudioDeviceAdded(DeviceWatcher sender, DeviceInformation device)
	{
		OnAudioDeviceChanged(sender, device?.Id, "added");
	}
	private void OnAudioDeviceRemoved(DeviceWatcher sender, DeviceInformationUpdate device)
	{
		OnAudioDeviceChanged(sender, device?.Id, "removed");
	}
	private void OnAudioDeviceUpdated(DeviceWatcher sender, DeviceInformationUpdate device)
	{
		OnAudioDeviceChanged(sender, device?.Id, "updated");
	}
	private void OnAudioDeviceChanged(DeviceWatcher sender, string deviceId, string change)
	{
		// The class is inferred by reference. Any sender other than the current render watcher,
		// including one whose field is already nulled, is labelled AudioCapture. The label is used
		// only in the log and the job name.
		var deviceClass = ReferenceEquals(sender, m_audioRenderWatcher)
			? DeviceClass.AudioRender
			: DeviceClass.AudioCapture;
		m_logger?.LogInformation("Audio device {0}: Class={1}, Id='{2}'; refreshing USB phone audio devices",
			change, deviceClass, deviceId);
		m_jobs.Add($"UsbPhonesManager.OnAudioDeviceChanged({deviceClass}, {change})", NeedRefresh());
	}

	private void OnUsbDeviceEnumerationCompleted(DeviceWatcher sender, object args)
	{
		m_logger?.LogInformation("On usb device enumeration completed");
		m_jobs.Add("UsbPhonesManager.OnUsbDeviceEnumerationCompleted", OnUsbDeviceEnumerationCompletedAsync());
	}

	/// <summary>
	/// Setting IsStarted releases WaitStart callers. A deferred refresh is read under the lock, but
	/// it runs after Unlock because RefreshPhonesAsync takes the lock itself.
	/// </summary>
	private async Task OnUsbDeviceEnumerationCompletedAsync()
	{
		try
		{
			bool isRefreshNeeded = false;
			if (await LockAsync().ConfigureAwait(false))
			{
				IsStarted = true;
				isRefreshNeeded = m_isRefreshNeeded;
				m_isEnumerationCompleted = true;
				Unlock();
			}
			if (isRefreshNeeded)
			{
				await RefreshPhonesAsync().ConfigureAwait(false);
			}
		}
		catch (Exception exc)
		{
			m_logger?.LogError(exc, "Failed on usb device enumeration completed in usb phones manager on Windows");
		}
	}

	/// <summary>
	/// Before the first HID enumeration completes, this only sets m_isRefreshNeeded. That coalesces
	/// the burst of initial Added events into one refresh at EnumerationCompleted.
	/// </summary>
	private async Task NeedRefresh()
	{
		bool isRefreshNeededJustNow = false;
		if (await LockAsync().ConfigureAwait(false))
		{
			if (m_isEnumerationCompleted)
			{
				isRefreshNeededJustNow = true;
			}
			else
			{
				m_isRefreshNeeded = true;
			}
			Unlock();
		}
		if (isRefreshNeededJustNow)
		{
			await RefreshPhonesAsync().ConfigureAwait(false);
		}
	}

	private async Task NeedCheckStopPhone(DeviceInformationUpdate device)
	{
		if (null == device)
			return;

		bool isRefreshNeededJustNow = false;
		if (!await LockAsync().ConfigureAwait(false))
		{
			return;
		}
		try
		{
			if (m_phone != null)
			{
				// An interface counts as the active phone's when its ID equals the phone's
				// telephony or vendor HID ID, compared case-sensitively. An ID missing from the
				// phone is treated as an empty string.
				if (0 == string.Compare(device.Id, m_phone.Info.TelephonyHid?.Id ?? string.Empty)
					|| 0 == string.Compare(device.Id, m_phone.Info.VendorHid?.Id ?? string.Empty))
				{
					m_logger?.LogInformation($"USB phone '{m_phone.Info.Name}' [{m_phone.Info.ContainerId}] removed");
					m_phone.Stop();
					m_phone = null;
				}
			}

			// The same rule as in NeedRefresh applies: refresh now if enumeration has completed,
			// otherwise defer. The refresh runs after the lock is released.
			if (m_isEnumerationCompleted)
			{
				isRefreshNeededJustNow = true;
			}
			else
			{
				m_isRefreshNeeded = true;
			}
		}
		catch (Exception exc)
		{
			m_logger?.LogError(exc, "Failed to check phones to stop in usb phones manager on Windows");
		}
		finally
		{
			Unlock();
		}

		if (isRefreshNeededJustNow)
		{
			await RefreshPhonesAsync().ConfigureAwait(false);
		}
	}

	/// <summary>
	/// Audio ID lists are copied into new arrays so later changes to the source don't alter the
	/// snapshot. Null lists become empty.
	/// </summary>
	private static UsbPhoneInfo CreatePhoneSnapshot(UsbPhoneInfo source)
	{
		return new UsbPhoneInfo
		{
			Name = source.Name,
			Type = source.Type,
			ContainerId = source.ContainerId,
			TelephonyHid = source.TelephonyHid,
			VendorHid = source.VendorHid,
			AudioCaptureIDs = source.AudioCaptureIDs?.ToArray() ?? Array.Empty<string>(),
			AudioRenderIDs = source.AudioRenderIDs?.ToArray() ?? Array.Empty<string>(),
		};
	}

	/// <summary>
	/// Enumerates every endpoint of the class and keeps those whose System.Devices.ContainerId
	/// parses to the phone's container GUID. Example: two render endpoints where only one shares
	/// the GUID give a one-element list. Errors or no devices give an empty list, never null.
	/// </summary>
	private async Task<IReadOnlyList<string>> SearchAudioDevicesAsync(Guid phoneContainerId, DeviceClass deviceClass)
	{
		try
		{
			const string ContainerIdProperty = "System.Devices.ContainerId";
			var info = await DeviceInformation.FindAllAsync(deviceClass);
			if (null == info || 0 == info.Count)
			{
				return Array.Empty<string>();
			}
			var containerId = Guid.Empty;
			var res = new List<string>();
			foreach (var device in info)
			{
				if (null != device
					&& null != device.Properties
					&& device.Properties.ContainsKey(ContainerIdProperty)
					&& Guid.TryParse(device.Properties[ContainerIdProperty].ToString(), out containerId)
					&& phoneContainerId.CompareTo(containerId) == 0)
				{
					res.Add(device.Id);
				}
			}
			return res;
		}
		catch (Exception exc)
		{
			m_logger?.LogError(exc, $"Failed to search audio devices for USB container '{phoneContainerId}'");
		}
		return Array.Empty<string>();
	}
}
