/*
 * Drives a USB phone over HID: it shows call screens, text, icons and date and time on the phone's
 * display, and turns the phone's key reports into button events. InitAsync opens a telephony HID
 * device (required) and a vendor HID device (optional). It then reads two feature reports that
 * give the display size and the text fields the display supports, and queues a display init. Every
 * display change is built as a report and put on a concurrent queue. ProcessAsync drains that
 * queue, sends a periodic display refresh, and reconnects after a send fails. Input reports raise
 * OnButtonPressed, and the hook, flash and confirm flags they share are read and written under the
 * base class lock.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using Microsoft.Extensions.Logging;
using Windows.Devices.HumanInterfaceDevice;
using Windows.Storage.Streams;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Logging;
using GalteVan.Communicator.Platforms.Windows.UsbPhones.Devices;
using static GalteVan.Communicator.BusinessLogic.Logging.UILogger;

namespace GalteVan.Communicator.BusinessLogic.UsbPhones;

internal class UsbPhoneSkypeShared : UsbPhone
{
	private readonly HidHandleCommandService m_hidHandleCommandService;
	/// <summary>
	/// Many producers add to this queue, some from thread-pool tasks in the text methods, and the
	/// ProcessAsync loop is the only consumer. Reports are sent in the order they were added.
	/// </summary>
	private readonly ConcurrentQueue<HidCommand> m_commands = new();
	private HidDevice? m_hidDeviceTelephony;
	private HidDevice? m_hidDeviceVendor;

	/// <summary>
	/// Time in milliseconds between the refresh reports queued by ProcessTimeoutsAsync.
	/// </summary>
	protected const double TIMEOUT_SCREEN_REFRESH = 5000;
	protected DateTime m_timeScreenRefresh = DateTime.UtcNow;

	#region Properties

	protected ushort VendorId { get; set; }

	protected byte DisplayRows { get; set; }

	protected byte DisplayColumns { get; set; }

	protected ushort DisplayFields { get; set; }

	protected byte DisplayVersion { get; set; }

	/// <summary>
	/// Number of text bytes carried by each TextSet report. Bytes 2 to 17 of an 18-byte report hold
	/// them.
	/// </summary>
	protected ushort TextBlockSize => 16;

	/// <summary>
	/// Every output report is one byte of report id, one byte of flags or index, then 16 data
	/// bytes.
	/// </summary>
	protected ushort OutputReportLen => 18;

	protected bool IsHookOn { get; set; }

	protected bool IsFlashPressed { get; set; }

	protected bool IsWaitButtonConfirm { get; set; }

	protected bool IsRestartNeeded { get; set; }

	#endregion

	#region Nested types

	/// <summary>
	/// These values go in byte 0 of each report, and are also passed as the id when a feature
	/// report is read.
	/// </summary>
	protected enum ReportId : ushort
	{
		VendorExtension = 17,
		DisplayAttributes = 18,
		DisplaySet = 19,
		TextPrepare = 20,
		TextSet = 21,
		IconsSet = 22,
		DisplayInit = 23,
	}

	/// <summary>
	/// Each field is one bit, so a value can be tested against the DisplayFields bitmask that the
	/// device reports. GetUsageIndex turns a bit into its position plus one.
	/// </summary>
	protected enum DisplayField : ushort
	{
		LocalUserName = 1 << 0,
		LocalUserStatus = 1 << 1,
		Date = 1 << 2,
		Time = 1 << 3,
		CallStatus = 1 << 4,
		OtherPartyName = 1 << 5,
		OtherPartyTitle = 1 << 6,
		Subject = 1 << 7,
		Duration = 1 << 8,
		Number = 1 << 9,
		OtherPartyNumber = 1 << 10,
		ConversationId = 1 << 11
	}

	protected enum PresenceIcon : byte
	{
		NotSet = 0,
		Online = 1,
		Idle = 2,
		Busy = 3,
		BusyIdle = 4,
		Away = 5,
		DontDisturb = 6,
		Offline = 7,
		OfflineIdle = 8
	}

	protected enum IconState
	{
		Off = 0,
		NoChange = 1,
		On = 2
	}

	#endregion

	/// <summary>
	/// Screen ids fill bits 3 to 7 of the DisplaySet flags byte. Any screen not listed here maps to
	/// 0, the same as NoChange.
	/// </summary>
	protected static byte GetScreenId(UsbPhoneScreen screen)
	{
		return screen switch
		{
			UsbPhoneScreen.NoChange => 0,
			UsbPhoneScreen.Home => 1,
			UsbPhoneScreen.ReadyToCall => 2,
			UsbPhoneScreen.OutgoingCall => 3,
			UsbPhoneScreen.IncomingCall => 4,
			UsbPhoneScreen.Call => 5,
			UsbPhoneScreen.HoldCall => 6,
			UsbPhoneScreen.EndCall => 7,
			_ => 0,
		};
	}

	/// <summary>
	/// Text for a field the device did not advertise is skipped. If the attributes report was never
	/// read, DisplayFields stays 0 and every text write is skipped.
	/// </summary>
	protected bool HasDisplayField(DisplayField field)
	{
		return (DisplayFields & (ushort)field) > 0;
	}

	/// <summary>
	/// Counts shifts until the value reaches zero, which gives the highest set bit's position plus
	/// one. For example, Time is 8: it shifts to 4, 2, 1 and then 0, so the result is 4.
	/// LocalUserName gives 1, and a zero field gives 0.
	/// </summary>
	protected static byte GetUsageIndex(DisplayField field)
	{
		byte usageIndex = 0;
		for (ushort value = (ushort)field; value > 0; value >>= 1)
		{
			usageIndex++;
		}

		return usageIndex;
	}

	public UsbPhoneSkypeShared(HidHandleCommandService hidHandleCommandService, Jobs jobs, Microsoft.Extensions.Logging.ILogger logger) :
		base(jobs, logger)
	{
		m_hidHandleCommandService = hidHandleCommandService;
	}

	/// <summary>
	/// Feature reports are read from the vendor device when it is open, and from the telephony
	/// device otherwise.
	/// </summary>
	private HidDevice? HidDevice => m_hidDeviceVendor ?? m_hidDeviceTelephony;

	/// <summary>
	/// Closes any open devices first, so it can be called again safely during a reconnect. Only the
	/// telephony device is required. The result is whatever the command service returns when it
	/// opens its own handle.
	/// </summary>
	private async Task<bool> HidOpenAsync()
	{
		HidClose();

		try
		{
			if (Info.TelephonyHid != null)
			{
				m_hidDeviceTelephony = await HidDevice.FromIdAsync(Info.TelephonyHid.Id, Windows.Storage.FileAccessMode.Read);
			}
			if (Info.VendorHid != null)
			{
				m_hidDeviceVendor = await HidDevice.FromIdAsync(Info.VendorHid.Id, Windows.Storage.FileAccessMode.Read);
			}

			if (m_hidDeviceTelephony == null)
			{
				m_logger?.LogError("[USB phone '{Name}'] failed to open HID-devices", Info.Name);
				return false;
			}

			return m_hidHandleCommandService.OpenHidHandle(Info);
		}
		catch (Exception ex)
		{
			m_logger?.LogError(ex, "[USB phone '{Name}'] error on open HID-devices", Info.Name);
		}
		return false;
	}

	private async Task<IBuffer?> GetFeatureReportAsync(ushort reportId)
	{
		try
		{
			HidDevice? hidDevice = HidDevice;
			if (hidDevice == null)
			{
				return null;
			}

			HidFeatureReport? report = await hidDevice.GetFeatureReportAsync(reportId);

			return report?.Data;
		}
		catch (Exception ex)
		{
			m_logger?.LogError(ex, "[USB phone '{Name}'] error on get feature report", Info.Name);
		}
		return null;
	}

	/// <summary>
	/// The handler is removed before disposing, so a disposed device stops raising input events
	/// into this object. Both fields end null, and HidOpenAsync depends on that when it checks for
	/// the telephony device.
	/// </summary>
	private void HidClose()
	{
		try
		{
			m_hidHandleCommandService.HidClose();

			if (m_hidDeviceTelephony != null)
			{
				m_hidDeviceTelephony.InputReportReceived -= OnInputReportReceived;
			}
			m_hidDeviceTelephony?.Dispose();
			m_hidDeviceVendor?.Dispose();
			m_hidDeviceTelephony = null;
			m_hidDeviceVendor = null;
		}
		catch (Exception ex)
		{
			m_logger?.LogError(ex, "[USB phone '{Name}'] error on close HID-devices", Info.Name);
		}
	}

	/// <summary>
	/// The restart flag is cleared first, so a send that fails during reconnection can request
	/// another one. The method makes up to five attempts, each after a 2 s delay, and stops early
	/// if sync stops. When every attempt fails, the devices stay closed.
	/// </summary>
	private async Task HidReconnect()
	{
		m_logger?.LogInformation("[USB phone '{Name}'] reconnect", Info.Name);

		if (await LockAsync().ConfigureAwait(false))
		{
			IsRestartNeeded = false;
			Unlock();
		}
		HidClose();

		for (int i = 0; i < 5; i++)
		{
			if (IsSyncStopped)
			{
				break;
			}
			await SyncDelay(2000).ConfigureAwait(false);
			if (await HidOpenAsync().ConfigureAwait(false))
			{
				await InitializeInputStateAsync(m_hidDeviceTelephony!).ConfigureAwait(false);

				// The handler is attached only after the input state has been set up, matching the
				// order in InitAsync.
				m_hidDeviceTelephony!.InputReportReceived += OnInputReportReceived;
				break;
			}
		}
	}

	protected override async Task ProcessAsync()
	{
		try
		{
			OnStateChanged(UsbPhoneState.Started);
			while (IsCancellationRequested == false)
			{
				if (await LockAsync().ConfigureAwait(false))
				{
					// The flag is copied and the lock released before HidReconnect runs, because
					// HidReconnect takes the lock again itself.
					var isNeededRestart = IsRestartNeeded;
					Unlock();

					if (isNeededRestart)
					{
						await HidReconnect().ConfigureAwait(false);
					}
				}

				// Each send is followed by a 50 ms delay inside SendCommandAsync, so a long text
				// sends its chunks about 20 per second. Cancellation is checked between sends.
				while (IsCancellationRequested == false
					&& m_commands.Count > 0
					&& m_commands.TryDequeue(out var command))
				{
					await SendCommandAsync(command).ConfigureAwait(false);
				}

				await ProcessTimeoutsAsync().ConfigureAwait(false);

				await SyncDelay(50).ConfigureAwait(false);
			}
		}
		catch (OperationCanceledException)
		{
		}
		catch (Exception ex)
		{
			m_logger?.LogError(ex, "[USB phone '{Name}', {ContainerId}] error on process", Info.Name, Info.ContainerId);
		}
		await SwitchScreenToHomeAsync().ConfigureAwait(false);

		Shutdown();
	}

	protected virtual Task ProcessTimeoutsAsync()
	{
		// Every 5 s this queues a DisplaySet with screen NoChange and clear false, so the flags
		// byte is 0x01: display enabled with no screen switch and no clearing.
		if (DateTime.UtcNow - m_timeScreenRefresh > TimeSpan.FromMilliseconds(TIMEOUT_SCREEN_REFRESH))
		{
			CmdDisplaySet(enabled: true, clear: false, backlight: false, UsbPhoneScreen.NoChange);
			m_timeScreenRefresh = DateTime.UtcNow;
		}

		return Task.CompletedTask;
	}

	/// <summary>
	/// Closes the devices before resetting the flags, so no input report can set them again
	/// afterward.
	/// </summary>
	protected override void Shutdown()
	{
		HidClose();
		if (Lock())
		{
			IsHookOn = false;
			IsFlashPressed = false;
			IsWaitButtonConfirm = false;
			IsRestartNeeded = false;
			Unlock();
		}
		OnStateChanged(UsbPhoneState.Stopped);
	}

	protected override async Task<bool> InitAsync()
	{
		// If the device cannot be opened, initialization stops before any state is reset or any
		// report is queued.
		if (await HidOpenAsync().ConfigureAwait(false) == false)
		{
			return false;
		}
		
		if (await LockAsync().ConfigureAwait(false))
		{
			m_isOnline = false;
			m_countMissedCalls = 0;
			m_isIconsUpdated = false;
			IsHookOn = false;
			IsFlashPressed = false;
			IsWaitButtonConfirm = false;
			IsRestartNeeded = false;
			Unlock();
		}

		// The two feature reads must finish before any text is queued, because they set
		// DisplayColumns and DisplayFields, and the text methods and the label choice below depend
		// on those.
		await CmdVendorExtensionAsync().ConfigureAwait(false);
		await CmdDisplayAttributesAsync().ConfigureAwait(false);
		CmdDisplayInit();
		
		if (!string.IsNullOrEmpty(m_labelMissedCalls))
		{
			m_labelMissedCalls += ": ";
		}
		// Displays with 50 or more columns get the longer program name.
		m_labelProgramName = DisplayColumns >= 50 ? "GalteVan Communicator" : "GalteVan";

		await SwitchScreenToHomeAsync().ConfigureAwait(false);
		await InitializeInputStateAsync(m_hidDeviceTelephony!).ConfigureAwait(false);

		// The null-forgiving operator holds here because HidOpenAsync returns true only after the
		// telephony device has opened.
		m_hidDeviceTelephony!.InputReportReceived += OnInputReportReceived;
		return true;
	}

	protected virtual Task InitializeInputStateAsync(HidDevice hidDevice)
	{
		return Task.CompletedTask;
	}

	/// <summary>
	/// Builds two lines joined by a newline and writes them to LocalUserName. The first line is the
	/// title, or the sign-in label if the title is blank. The second is the status, or else the
	/// missed-calls label and count, or else the program name. For example, with no title, no
	/// status and 3 missed calls, the text is the sign-in label, a newline, the label with ": "
	/// appended, and 3.
	/// </summary>
	public override async Task<bool> SwitchScreenToHomeAsync(string? title = null, string? status = null)
	{
		CmdDisplaySet(enabled: true, clear: false, backlight: true, UsbPhoneScreen.Home);
		await UpdateIconsAsync().ConfigureAwait(false);
		await UpdateDateTimeAsync().ConfigureAwait(false);

		var buffer = new StringBuilder(1024);

		try
		{
			/* Text */
			buffer.Append(string.IsNullOrWhiteSpace(title) ? m_labelSignIn : title);
			buffer.Append('\n');

			if (!string.IsNullOrWhiteSpace(status))
			{
				buffer.Append(status);
			}
			else if (m_countMissedCalls > 0)
			{
				buffer.Append(m_labelMissedCalls);
				buffer.Append(m_countMissedCalls);
			}
			else
			{
				buffer.Append(m_labelProgramName);
			}
		}
		catch (Exception ex)
		{
			buffer.Clear();
			m_logger?.LogError(ex, "[USB phone '{Name}'] error on prepare text for Home screen", Info.Name);
		}
		await CmdTextSetAsync(DisplayField.LocalUserName, buffer.ToString()).ConfigureAwait(false);

		return true;
	}

	public override async Task<bool> SwitchScreenToOutgoingCallAsync(string? title = null, string? status = null)
	{
		CmdDisplaySet(enabled: true, clear: false, backlight: true, UsbPhoneScreen.OutgoingCall);
		// The status goes to both OtherPartyTitle and OtherPartyNumber; CmdTextSetAsync skips
		// whichever the device does not advertise. A null title or status queues nothing for that
		// field.
		await CmdTextSetAsync(DisplayField.OtherPartyName, title).ConfigureAwait(false);
		await CmdTextSetAsync(DisplayField.OtherPartyTitle, status).ConfigureAwait(false);
		await CmdTextSetAsync(DisplayField.OtherPartyNumber, status).ConfigureAwait(false);
		return true;
	}

	public override async Task<bool> SwitchScreenToIncomingCallAsync(string? title = null, string? status = null)
	{
		CmdDisplaySet(enabled: true, clear: false, backlight: true, UsbPhoneScreen.IncomingCall);
		await CmdTextSetAsync(DisplayField.OtherPartyName, title).ConfigureAwait(false);
		await CmdTextSetAsync(DisplayField.OtherPartyTitle, status).ConfigureAwait(false);
		await CmdTextSetAsync(DisplayField.OtherPartyNumber, status).ConfigureAwait(false);
		return true;
	}

	public override async Task<bool> SwitchScreenToCallAsync(string? title = null, string? status = null)
	{
		CmdDisplaySet(enabled: true, clear: false, backlight: true, UsbPhoneScreen.Call);
		await CmdTextSetAsync(DisplayField.OtherPartyName, title).ConfigureAwait(false);
		await CmdTextSetAsync(DisplayField.OtherPartyTitle, status).ConfigureAwait(false);
		await CmdTextSetAsync(DisplayField.OtherPartyNumber, status).ConfigureAwait(false);
		return true;
	}

	public override async Task<bool> SwitchScreenToHoldCallAsync(string? title = null)
	{
		CmdDisplaySet(enabled: true, clear: false, backlight: true, UsbPhoneScreen.HoldCall);
		await CmdTextSetAsync(DisplayField.OtherPartyName, title).ConfigureAwait(false);
		await CmdTextSetAsync(DisplayField.CallStatus, title).ConfigureAwait(false);
		return true;
	}

	public override async Task<bool> SwitchScreenToEndCallAsync(string? title = null)
	{
		CmdDisplaySet(enabled: true, clear: false, backlight: true, UsbPhoneScreen.EndCall);
		await CmdTextSetAsync(DisplayField.OtherPartyName, title).ConfigureAwait(false);
		// An empty string is not skipped: it sends one empty final chunk, which blanks the field.
		await CmdTextSetAsync(DisplayField.OtherPartyTitle, "").ConfigureAwait(false);
		await CmdTextSetAsync(DisplayField.OtherPartyNumber, "").ConfigureAwait(false);
		return true;
	}

	/// <summary>
	/// Icons change only when m_isIconsUpdated is set, and the flag is then cleared. Otherwise the
	/// Online icon is sent without the mail icon. While the flag is set, online maps to Idle and
	/// offline to DontDisturb, and the mail icon is shown when there are missed calls.
	/// </summary>
	protected async Task UpdateIconsAsync()
	{
		bool isMissedCalls = false;
		PresenceIcon icon = PresenceIcon.Online;

		if (await LockAsync().ConfigureAwait(false))
		{
			if (m_isIconsUpdated)
			{
				icon = m_isOnline ? PresenceIcon.Idle : PresenceIcon.DontDisturb;
				isMissedCalls = m_countMissedCalls > 0;
				m_isIconsUpdated = false;
			}
			Unlock();
		}

		CmdPresenceIcon(icon, onIconForward: false, onIconMail: isMissedCalls, IconState.NoChange);
	}

	protected virtual async Task UpdateDateTimeAsync()
	{
		// Uses local time. The date has a two-digit day and month, and the time has no leading
		// zero on the hour, such as "9:05".
		var now = DateTime.Now;
		await CmdTextSetAsync(DisplayField.Date, now.ToString("dd/MM/yyyy").Trim()).ConfigureAwait(false);
		await CmdTextSetAsync(DisplayField.Time, now.ToString("H:mm")).ConfigureAwait(false);
	}

	/// <summary>
	/// Runs on the device's event thread and takes the lock synchronously. When the lock cannot be
	/// taken, the report is dropped.
	/// </summary>
	protected virtual void OnInputReportReceived(HidDevice sender, HidInputReportReceivedEventArgs args)
	{
		var controls = args?.Report?.ActivatedBooleanControls;
		if (controls == null || controls.Count <= 0)
		{
			return;
		}
		
		int countControls = controls.Count;

		if (Lock() == false)
		{
			return;
		}

		try
		{
			// After a recognised press, the next report is thrown away and clears the flag, so one
			// press produces one button event.
			if (IsWaitButtonConfirm)
			{
				IsWaitButtonConfirm = false;
				m_logger?.LogInformation("[USB phone '{Name}'] skip input report by wait button confirm", Info.Name);
				return;
			}

			UsbPhoneButton button = UsbPhoneButton.Unknown;
			// The button is chosen from the last activated control. A null control counts as usage
			// 32.
			ushort usageId = controls[^1]?.UsageId ?? 32;
			if (countControls <= 0)
			{
				countControls = 1;
			}

			// HOOK switch processing. This block must be upper other!
			if (countControls == 1)
			{
				// When a report carries exactly one control, usage 151 means hook on and usage 32
				// means hook off. When it carries several, usage 32 while the hook is on means
				// Dial. For any other usage the code falls through to the key table.
				if (usageId == 151)
				{
					button = UsbPhoneButton.HookOn;
					IsHookOn = true;
					IsWaitButtonConfirm = true;
				}
				else if (usageId == 32)
				{
					button = UsbPhoneButton.HookOff;
					IsHookOn = false;
					IsWaitButtonConfirm = false;
				}
			}
			else if (IsHookOn && usageId == 32)
			{
				button = UsbPhoneButton.Dial;
				IsWaitButtonConfirm = false;
			}

			// Dial button and DTMF processing
			if (button == UsbPhoneButton.Unknown)
			{
				switch (usageId)
				{
					case 176:
						button = UsbPhoneButton.B0;
						break;
					case 177:
						button = UsbPhoneButton.B1;
						break;
					case 178:
						button = UsbPhoneButton.B2;
						break;
					case 179:
						button = UsbPhoneButton.B3;
						break;
					case 180:
						button = UsbPhoneButton.B4;
						break;
					case 181:
						button = UsbPhoneButton.B5;
						break;
					case 182:
						button = UsbPhoneButton.B6;
						break;
					case 183:
						button = UsbPhoneButton.B7;
						break;
					case 184:
						button = UsbPhoneButton.B8;
						break;
					case 185:
						button = UsbPhoneButton.B9;
						break;
					case 186:
						button = UsbPhoneButton.Star;
						break;
					case 187:
						button = UsbPhoneButton.Pound;
						break;
					case 7:
						button = UsbPhoneButton.Clear;
						break;
					case 33:
						button = UsbPhoneButton.Flash;
						break;
					case 36:
						button = UsbPhoneButton.Redial;
						break;
					case 43:
						button = UsbPhoneButton.Speaker;
						break;
					case 47:
						button = UsbPhoneButton.Mute;
						break;
				}

				// Each recognised key asks for the next report to be skipped. Clear never does,
				// and Flash does so only on alternate presses.
				if (button != UsbPhoneButton.Unknown)
				{
					IsWaitButtonConfirm = true;
				}

				if (button == UsbPhoneButton.Clear)
				{
					IsWaitButtonConfirm = false;
				}

				if (button == UsbPhoneButton.Flash)
				{
					// Flash toggles: the first press sets IsFlashPressed and keeps the skip, and
					// the second clears both.
					IsFlashPressed = !IsFlashPressed;
					if (!IsFlashPressed)
					{
						IsWaitButtonConfirm = false;
					}
				}
			}

			if (button != UsbPhoneButton.Unknown)
			{
				// The event is raised while the lock is still held, which is released in the
				// finally block.
				OnButtonPressed(button);
			}
		}
		catch (Exception ex)
		{
			m_logger?.LogError(ex, "[USB phone '{Name}'] error on parse input report", Info.Name);
		}
		finally
		{
			Unlock();
		}
	}

	private async Task<bool> SendCommandAsync(HidCommand command)
	{
		try
		{
			// If sending throws, the command is dropped, and setting the restart flag makes the
			// next loop pass in ProcessAsync reconnect.
			m_hidHandleCommandService.SendCommand(command);
			await SyncDelay(50).ConfigureAwait(false);
		}
		catch (Exception ex)
		{
			if (await LockAsync().ConfigureAwait(false))
			{
				IsRestartNeeded = true;
				Unlock();
			}

			// The failed report's bytes are logged as hex.
			m_logger?.LogError(ex, "[USB phone '{Name}'] failed to send report '{Data}'", Info.Name, Convert.ToHexString(command.Data));
			return false;
		}
		return true;
	}

	/// <summary>
	/// Returns an 18-byte zeroed array with the report id in byte 0. Callers fill in the bytes
	/// after it.
	/// </summary>
	protected byte[]? CreateOutputReport(ReportId reportId)
	{
		try
		{
			byte[] data = new byte[OutputReportLen];

			Array.Clear(data);

			data[0] = (byte)reportId;

			return data;
		}
		catch (Exception ex)
		{
			m_logger?.LogError(ex, "[USB phone '{Name}'] failed to create output report", Info.Name);
		}
		return null;
	}

	private async Task<bool> CmdVendorExtensionAsync()
	{
		try
		{
			IBuffer? response = await GetFeatureReportAsync((ushort)ReportId.VendorExtension).ConfigureAwait(false);
			if (response == null)
			{
				return false;
			}

			// Five bytes are needed because the reply is read up to index 4. VendorId comes from
			// bytes 1 and 2, and the display protocol version from byte 4.
			if (response.Length < 5)
			{
				return false;
			}
			VendorId = MakeUShort(response.GetByte(1), response.GetByte(2), m_logger!);
			DisplayVersion = response.GetByte(4);

			m_logger?.LogInformation("[USB phone '{Name}'] received vendor extension: VendorId #{VendorId}, Display protocol version #{VendorVer}", Info.Name, VendorId, DisplayVersion);
			return true;
		}
		catch (Exception ex)
		{
			m_logger?.LogError(ex, "[USB phone '{Name}'] error on get vendor extension", Info.Name);
		}
		return false;
	}

	private async Task<bool> CmdDisplayAttributesAsync()
	{
		try
		{
			IBuffer? response = await GetFeatureReportAsync((ushort)ReportId.DisplayAttributes).ConfigureAwait(false);
			if (response == null)
			{
				return false;
			}

			if (response.Length < 5)
			{
				return false;
			}
			DisplayRows = response.GetByte(1);
			DisplayColumns = response.GetByte(2);
			// DisplayFields comes from bytes 3 and 4 and is a bitmask of DisplayField values.
			// HasDisplayField tests it before any text is queued.
			DisplayFields = MakeUShort(response.GetByte(3), response.GetByte(4), m_logger!);

			m_logger?.LogInformation("[USB phone '{Name}'] received display attributes: Rows = {DisplayRows}, Columns = {DisplayColumns}, Display fields = {DisplayFields}", Info.Name, DisplayRows, DisplayColumns, DisplayFields);
			return true;
		}
		catch (Exception ex)
		{
			m_logger?.LogError(ex, "[USB phone '{Name}'] error on get display attributes", Info.Name);
		}
		return false;
	}

	private bool CmdDisplayInit()
	{
		try
		{
			byte[]? data = CreateOutputReport(ReportId.DisplayInit);
			if (data == null)
			{
				return false;
			}

			// HID Display Brightness
			data[1] = 0x09;
			// HID Usage Tablet Backlight
			data[2] = 0x04;
			// Enumerator2
			data[3] = 0x01;
			data[4] = 0x02;

			// The queued feature report is five bytes long: the DisplayInit id followed by the
			// same four values described above.
			m_commands.Enqueue(new HidCommand()
			{
				CommandType = HidCommandType.Feature,
				Data = new byte[] { (byte)ReportId.DisplayInit, 0x09, 0x04, 0x01, 0x02 }
			});
			return true;
		}
		catch (Exception ex)
		{
			m_logger?.LogError(ex, "[USB phone '{Name}'] error on init display", Info.Name);
		}
		return false;
	}

	protected bool CmdDisplaySet(bool enabled, bool clear, bool backlight, UsbPhoneScreen screen)
	{
		try
		{
			// Switching to a real screen, or disabling the display, always forces a clear. Only an
			// enabled NoChange request honours the caller's clear argument.
			if (enabled && screen != UsbPhoneScreen.NoChange) clear = true;
			else if (!enabled) clear = true;
			m_logger?.LogInformation(
				"[USB phone '{Phone}'] display requested: screen={Screen}, enabled={Enabled}, clear={Clear}, backlight={Backlight}, hookOn={HookOn}, queuedCommands={QueuedCommands}",
				Info.Name,
				screen,
				enabled,
				clear,
				backlight,
				IsHookOn,
				m_commands.Count);
			// Bit 0 is enabled, bit 1 is clear, bit 2 is backlight, and bits 3 to 7 hold the
			// screen id. For example, Home with backlight gives 1|2|4 = 7, plus screen id 1
			// shifted to bit 3 (8), which makes 15 (0x0F).
			byte displayFlags = 0;
			if (enabled) displayFlags |= 1;
			if (clear) displayFlags |= 1 << 1;
			if (backlight) displayFlags |= 1 << 2;

			byte screenId = GetScreenId(screen);
			for (byte bitPos = 0; bitPos <= 4; bitPos++)
			{
				byte bitVal = (byte)((screenId >> bitPos) & 1);
				displayFlags |= (byte)(bitVal << (bitPos + 3));
			}

			byte[]? data = CreateOutputReport(ReportId.DisplaySet);
			if (data == null)
			{
				return false;
			}
			data[1] = displayFlags;

			m_commands.Enqueue(new HidCommand()
			{
				CommandType = HidCommandType.Output,
				Data = data
			});
			return true;
		}
		catch (Exception ex)
		{
			m_logger?.LogError(ex, "[USB phone '{Name}'] error on set display", Info.Name);
		}
		return false;
	}

	/// <summary>
	/// Bit 0 is forward. The mail flag sets bit 1 and its update bit, bit 3. Any mute state other
	/// than NoChange sets bit 4, and Off also sets bit 5. Byte 1 holds the presence icon value.
	/// </summary>
	private bool CmdPresenceIcon(PresenceIcon icon, bool onIconForward, bool onIconMail, IconState mute)
	{
		try
		{
			byte flags = 0;
			if (onIconForward)
			{
				flags |= 1;
			}
			if (onIconMail)
			{
				flags |= 1 << 1; // OnIconMail
				flags |= 1 << 3; // OnIconMailEnableUpdate
			}
			if (mute != IconState.NoChange)
			{
				flags |= 1 << 4; // OnIconMuteEnableUpdate
				if (mute == IconState.Off)
				{
					flags |= 1 << 5; // OnIconMute
				}
			}

			byte[]? data = CreateOutputReport(ReportId.IconsSet);
			if (data == null)
			{
				return false;
			}
			data[1] = (byte)icon;
			data[2] = flags;

			m_commands.Enqueue(new HidCommand()
			{
				CommandType = HidCommandType.Output,
				Data = data
			});
			return true;
		}
		catch (Exception ex)
		{
			m_logger?.LogError(ex, "[USB phone '{Name}'] error on set icons", Info.Name);
		}
		return false;
	}

	private async Task<bool> CmdTextPrepareAsync(DisplayField field, bool isText)
	{
		return await Task.Run(() =>
		{
			try
			{
				byte usageIndex = GetUsageIndex(field);

				if (usageIndex == 0)
				{
					return false;
				}

				byte[]? data = CreateOutputReport(ReportId.TextPrepare);
				if (data == null)
				{
					return false;
				}
				// Byte 1 names the field by its usage index, and bit 7 of byte 2 marks the content
				// as text. A field with no bits set gives index 0 and queues nothing.
				data[1] = usageIndex;
				data[2] = (byte)(isText ? 1 << 7 : 0);

				m_commands.Enqueue(new HidCommand()
				{
					CommandType = HidCommandType.Output,
					Data = data
				});
				return true;
			}
			catch (Exception ex)
			{
				m_logger?.LogError(ex, "[USB phone '{Name}'] error on set text prepare", Info.Name);
			}
			return false;
		}).ConfigureAwait(false);
	}

	protected async Task<bool> CmdTextSetAsync(DisplayField field, string? text)
	{
		if (text == null)
		{
			return false;
		}

		if (!HasDisplayField(field))
		{
			return false;
		}
		// The prepare report is awaited before the chunks are queued, so it is added ahead of this
		// field's text.
		await CmdTextPrepareAsync(field, isText: true).ConfigureAwait(false);

		return await Task.Run(() =>
		{
			try
			{
				m_logger?.LogTrace("[USB phone '{Name}'] set text '{Text}'", Info.Name, text);

				// Encoding.Unicode is UTF-16 little-endian, so a character in the Basic
				// Multilingual Plane takes two bytes and one 16-byte chunk holds eight such
				// characters.
				byte[] buffer = Encoding.Unicode.GetBytes(text);
				int i = 0;
				int length = buffer.Length;
				bool isLast = false;

				while (!isLast)
				{
					// A chunk is last when fewer than 16 bytes remain. "Hello" is 10 bytes, so it
					// fits in one chunk flagged 0x80. Exactly 16 bytes gives a full chunk and then
					// an empty chunk flagged last, and an empty string gives a single empty last
					// chunk.
					isLast = i + TextBlockSize > length;

					byte[]? data = CreateOutputReport(ReportId.TextSet);
					if (data == null)
					{
						return false;
					}
					data[1] = (byte)(isLast ? 1 << 7 : 0);

					// A final chunk copies only the bytes that remain. The rest of the report
					// stays zero from CreateOutputReport.
					Array.Copy(buffer, i, data, 2, isLast ? length - i : TextBlockSize);

					m_commands.Enqueue(new HidCommand()
					{
						CommandType = HidCommandType.Output,
						Data = data
					});
					i += TextBlockSize;
				}
				return true;
			}
			catch (Exception ex)
			{
				m_logger?.LogError(ex, "[USB phone '{Name}'] error on set text", Info.Name);
			}
			return false;
		}).ConfigureAwait(false);
	}

	#region IDisposable

	/// <inheritdoc/>
	public override void Dispose()
	{
		try
		{
			m_hidDeviceTelephony?.Dispose();
			m_hidDeviceVendor?.Dispose();
		}
		catch (Exception ex)
		{
			m_logger?.LogError(ex, "[USB phone '{Name}'] failed to dispose", Info.Name);
		}
		base.Dispose();
	}

	#endregion
}
