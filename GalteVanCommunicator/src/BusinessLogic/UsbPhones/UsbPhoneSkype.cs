/*
 * Drives a HID phone handset with a text display: it opens the telephony HID device and an
 * optional vendor one, reads display capabilities through feature reports, and turns screen, icon
 * and text requests into byte reports. Those reports are not written right away but placed on a
 * concurrent queue, which ProcessAsync drains one at a time with a 50 ms pause after each send. A
 * failed send sets IsRestartNeeded, and the loop then closes and reopens the devices. Key presses
 * arrive as HID input reports and are mapped to phone buttons under the base class lock, sharing
 * the hook, flash and confirm flags with the rest of the class.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using GalteVan.Communicator.BusinessLogic.Execution;
using Microsoft.Extensions.Logging;
using Windows.Devices.Enumeration;
using Windows.Devices.HumanInterfaceDevice;
using Windows.Devices.Usb;
using Windows.Storage;
using Windows.Storage.Streams;

#pragma warning disable IDE1006 // Стили именования
namespace GalteVan.Communicator.BusinessLogic.UsbPhones
{
	/// <summary>
	/// Output goes to the vendor device when one was opened, and otherwise to the telephony device;
	/// input is read only from the telephony device.
	/// </summary>
	internal class UsbPhoneSkype : UsbPhone
	{
		/// <summary>
		/// Period, in milliseconds, of the keep-alive display report sent by ProcessTimeoutsAsync.
		/// </summary>
		protected const double TIMEOUT_SCREEN_REFRESH = 5000;	// ms

		/// <summary>
		/// Required device: opening counts as failed without it, and the input report handler is
		/// attached to it.
		/// </summary>
		private HidDevice? m_hidDeviceTelephony;
		/// <summary>
		/// Optional device; when present it takes over all feature and output reports through the
		/// HidDevice property.
		/// </summary>
		private HidDevice? m_hidDeviceVendor;


		public UsbPhoneSkype(Jobs jobs, ILogger? logger) : base(jobs, logger)
		{
		}

		/// <summary>
		/// Filled from the vendor-extension feature report during InitAsync; the display values
		/// below come from the display-attributes report.
		/// </summary>
		protected ushort VendorId { get; set; }
		protected byte DisplayRows { get; set; }
		protected byte DisplayColumns { get; set; }
		/// <summary>
		/// Bit mask of DisplayField values that the handset reports it can show; HasDisplayField
		/// tests against it.
		/// </summary>
		protected ushort DisplayFields { get; set; }
		protected byte DisplayVersion { get; set; }

		private HidDevice? HidDevice => m_hidDeviceVendor ?? m_hidDeviceTelephony;
		/// <summary>
		/// Payload bytes per text report. With the report id in byte 0 and the end-of-text flag in
		/// byte 1, 16 text bytes fill the 18-byte report exactly.
		/// </summary>
		protected ushort TextBlockSize => 16;
		protected ushort OutputReportLen => 18;
		protected bool IsHookOn { get; set; }
		protected bool IsFlashPressed { get; set; }
		/// <summary>
		/// When set, the next input report is dropped and the flag is cleared (see
		/// OnInputReportReceived).
		/// </summary>
		protected bool IsWaitButtonConfirm { get; set; }
		protected bool IsRestartNeeded { get; set; }

		/// <summary>
		/// Producers are the screen, icon and text methods, some of which run inside Task.Run; the
		/// only consumer is the ProcessAsync loop. FIFO order keeps each text-prepare report ahead
		/// of its text blocks.
		/// </summary>
		private readonly System.Collections.Concurrent.ConcurrentQueue<HidCommand> m_commands = [];
		protected DateTime m_timeScreenRefresh = DateTime.UtcNow;


		/// <summary>
		/// Succeeds only when the telephony device opened; a missing vendor device is not an error.
		/// Any earlier handles are closed first, so calling it again during a reconnect does not
		/// keep old handles.
		/// </summary>
		private async Task<bool> HidOpenAsync()
		{
			HidClose();

			try
			{
				if (Info.TelephonyHid is not null)
					m_hidDeviceTelephony = await HidDevice.FromIdAsync(Info.TelephonyHid.Id, FileAccessMode.ReadWrite);

				if (Info.VendorHid is not null)
					m_hidDeviceVendor = await HidDevice.FromIdAsync(Info.VendorHid.Id, FileAccessMode.ReadWrite);

				if (m_hidDeviceTelephony is null)
				{
					m_logger?.LogError($"[USB phone '{Info.Name}'] failed to open HID-devices");
					return false;
				}

				return true;
			}
			catch (Exception e)
			{
				m_logger?.LogError(e, $"[USB phone '{Info.Name}'] error on open HID-devices");
			}

			return false;
		}

		/// <summary>
		/// The handler is detached before disposal so a closed device can no longer raise input
		/// events into this object. Both fields end up null even if the vendor device was never
		/// opened.
		/// </summary>
		private void HidClose()
		{
			try
			{
				if (m_hidDeviceTelephony is not null)
					m_hidDeviceTelephony.InputReportReceived -= OnInputReportReceived;

				m_hidDeviceTelephony?.Dispose();
				m_hidDeviceVendor?.Dispose();
				m_hidDeviceTelephony = null;
				m_hidDeviceVendor = null;
			}
			catch (Exception e)
			{
				m_logger?.LogError(e, $"[USB phone '{Info.Name}'] error on close HID-devices");
			}
		}

		/// <summary>
		/// The restart flag is cleared first, so a send error raised during reconnection can ask
		/// for a new restart. Up to five attempts are made, each preceded by a 2 s wait, for at
		/// most about 10 s before the last try; the loop ends early if synchronisation is stopped.
		/// </summary>
		private async Task HidReconnect()
		{
			m_logger?.LogInformation($"[USB phone '{Info.Name}'] reconnect");
			if (await LockAsync().ConfigureAwait(false))
			{
				IsRestartNeeded = false;
				Unlock();
			}
			HidClose();

			for (int i = 0; i < 5; i++)
			{
				if (IsSyncStopped)
					break;
				await SyncDelay(2000).ConfigureAwait(false);

				if (await HidOpenAsync().ConfigureAwait(false))
				{
					// The input state is prepared before the handler is attached again, matching
					// the order used in InitAsync.
					await InitializeInputStateAsync(m_hidDeviceTelephony!).ConfigureAwait(false);
					m_hidDeviceTelephony!.InputReportReceived += OnInputReportReceived;
					break;
				}
			}
		}

		/// <summary>
		/// Each pass checks the restart flag under the lock, reconnects if needed, sends every
		/// queued report, runs the timeout checks and then sleeps 50 ms. Cancellation leaves the
		/// loop quietly; any other exception is logged. Both paths end in the home screen request
		/// and Shutdown.
		/// </summary>
		protected override async Task ProcessAsync()
		{
			try
			{
				OnStateChanged(UsbPhoneState.Started);

				while (!IsCancellationRequested)
				{
					if (await LockAsync().ConfigureAwait(false))
					{
						// The flag is copied and the lock released before reconnecting, because
						// HidReconnect takes the same lock itself.
						bool restart = IsRestartNeeded;
						Unlock();

						if (restart)
							await HidReconnect().ConfigureAwait(false);
					}

					while (!IsCancellationRequested && !m_commands.IsEmpty)
					{
						if (m_commands.TryDequeue(out var command))
							await SendCommandAsync(command).ConfigureAwait(false);
					}

					await ProcessTimeoutsAsync().ConfigureAwait(false);
					await SyncDelay(50).ConfigureAwait(false);
				}
			}
			catch (OperationCanceledException) { }
			catch (Exception e)
			{
				m_logger?.LogError(e, $"[USB phone '{Info.Name}', {Info.ContainerId}] error on process");
			}

			await SwitchScreenToHomeAsync().ConfigureAwait(false);
			Shutdown();
		}

		/// <summary>
		/// Once more than 5 s have passed since the last refresh, it queues an enable-only display
		/// report (flags 0x01: no clear, no backlight, screen id 0), so the current screen is kept.
		/// Derived classes may add their own timeouts.
		/// </summary>
		protected virtual Task ProcessTimeoutsAsync()
		{
			if (DateTime.UtcNow - m_timeScreenRefresh > TimeSpan.FromMilliseconds(TIMEOUT_SCREEN_REFRESH))
			{
				CmdDisplaySet(true, false, false, UsbPhoneScreen.NoChange);
				m_timeScreenRefresh = DateTime.UtcNow;
			}

			return Task.CompletedTask;
		}

		/// <summary>
		/// Closes the devices first so no input handler can change the flags after they have been
		/// reset. If the lock cannot be taken, the flags keep their values, but Stopped is still
		/// reported.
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

		/// <summary>
		/// The order matters: the two feature reads must finish before the labels are formatted,
		/// because the label choice depends on DisplayColumns. The display-init, home screen and
		/// text reports are only queued here and reach the device when ProcessAsync drains the
		/// queue.
		/// </summary>
		protected override async Task<bool> InitAsync()
		{
			if (await HidOpenAsync().ConfigureAwait(false))
			{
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

				await CmdVendorExtensionAsync().ConfigureAwait(false);
				await CmdDisplayAttributesAsync().ConfigureAwait(false);
				CmdDisplayInit();

				// format labels
				if (!string.IsNullOrEmpty(m_labelMissedCalls))
					m_labelMissedCalls += ": ";
				// Displays with at least 50 columns get the longer program label; narrower ones
				// get the short one.
				m_labelProgramName = DisplayColumns >= 50 ? "GalteVan Communicator" : "GalteVan";

				await SwitchScreenToHomeAsync().ConfigureAwait(false);
				await InitializeInputStateAsync(m_hidDeviceTelephony!).ConfigureAwait(false);
				m_hidDeviceTelephony!.InputReportReceived += OnInputReportReceived;
				return true;
			}

			return false;
		}

		/// <summary>
		/// Hook for derived classes to read or set up input state on the telephony device before
		/// input events are handled; the base version does nothing.
		/// </summary>
		protected virtual Task InitializeInputStateAsync(HidDevice hidDevice)
		{
			return Task.CompletedTask;
		}

		/// <summary>
		/// Maps screens to the ids packed into bits 3 and up of the display-set flags; unlisted
		/// screens fall back to 0, the same id as NoChange.
		/// </summary>
		protected static byte GetScreenId(UsbPhoneScreen screen)
		{
			return screen switch
			{
				UsbPhoneScreen.NoChange			=> 0,
				UsbPhoneScreen.Home				=> 1,
				UsbPhoneScreen.ReadyToCall		=> 2,
				UsbPhoneScreen.OutgoingCall		=> 3,
				UsbPhoneScreen.IncomingCall		=> 4,
				UsbPhoneScreen.Call				=> 5,
				UsbPhoneScreen.HoldCall			=> 6,
				UsbPhoneScreen.EndCall			=> 7,
				_ => 0,
			};
		}

		/// <summary>
		/// Builds two lines for the local-user-name field: the title (or the sign-in label when
		/// blank), then the status, or else the missed-call label and count, or else the program
		/// label. For example, a blank title, no status and 3 missed calls give the sign-in label,
		/// a newline, the missed-call label (with ": " added in InitAsync) and "3". If building the
		/// text throws, an empty string is sent.
		/// </summary>
		public override async Task<bool> SwitchScreenToHomeAsync(string? title = null, string? status = null)
		{
			CmdDisplaySet(true, false, true, UsbPhoneScreen.Home);

			await UpdateIconsAsync().ConfigureAwait(false);
			await UpdateDateTimeAsync().ConfigureAwait(false);

			var text = new System.Text.StringBuilder(1024);
			try
			{
				text.Append(string.IsNullOrWhiteSpace(title) ? m_labelSignIn : title);
				text.Append('\n');

				if (!string.IsNullOrWhiteSpace(status))
				{
					text.Append(status);
				}
				else if (m_countMissedCalls > 0)
				{
					text.Append(m_labelMissedCalls);
					text.Append(m_countMissedCalls);
				}
				else
				{
					text.Append(m_labelProgramName);
				}
			}
			catch (Exception e)
			{
				text.Clear();
				m_logger?.LogError(e, $"[USB phone '{Info.Name}'] error on prepare text for Home screen");
			}

			await CmdTextSetAsync(DisplayField.LocalUserName, text.ToString()).ConfigureAwait(false);

			return true;
		}

		/// <summary>
		/// The status text goes into both the title and the number fields. CmdTextSetAsync skips
		/// any field the display did not report, and skips null text.
		/// </summary>
		public override async Task<bool> SwitchScreenToOutgoingCallAsync(string? title = null, string? status = null)
		{
			CmdDisplaySet(true, false, true, UsbPhoneScreen.OutgoingCall);

			await CmdTextSetAsync(DisplayField.OtherPartyName, title).ConfigureAwait(false);
			await CmdTextSetAsync(DisplayField.OtherPartyTitle, status).ConfigureAwait(false);
			await CmdTextSetAsync(DisplayField.OtherPartyNumber, status).ConfigureAwait(false);
			return true;
		}

		public override async Task<bool> SwitchScreenToIncomingCallAsync(string? title = null, string? status = null)
		{
			CmdDisplaySet(true, false, true, UsbPhoneScreen.IncomingCall);

			await CmdTextSetAsync(DisplayField.OtherPartyName, title).ConfigureAwait(false);
			await CmdTextSetAsync(DisplayField.OtherPartyTitle, status).ConfigureAwait(false);
			await CmdTextSetAsync(DisplayField.OtherPartyNumber, status).ConfigureAwait(false);
			return true;
		}

		public override async Task<bool> SwitchScreenToCallAsync(string? title = null, string? status = null)
		{
			CmdDisplaySet(true, false, true, UsbPhoneScreen.Call);

			await CmdTextSetAsync(DisplayField.OtherPartyName, title).ConfigureAwait(false);
			await CmdTextSetAsync(DisplayField.OtherPartyTitle, status).ConfigureAwait(false);
			await CmdTextSetAsync(DisplayField.OtherPartyNumber, status).ConfigureAwait(false);
			return true;
		}

		/// <summary>
		/// The title fills both the party-name field and the call-status field.
		/// </summary>
		public override async Task<bool> SwitchScreenToHoldCallAsync(string? title = null)
		{
			CmdDisplaySet(true, false, true, UsbPhoneScreen.HoldCall);

			await CmdTextSetAsync(DisplayField.OtherPartyName, title).ConfigureAwait(false);
			await CmdTextSetAsync(DisplayField.CallStatus, title).ConfigureAwait(false);
			return true;
		}

		public override async Task<bool> SwitchScreenToEndCallAsync(string? title = null)
		{
			CmdDisplaySet(true, false, true, UsbPhoneScreen.EndCall);

			await CmdTextSetAsync(DisplayField.OtherPartyName, title).ConfigureAwait(false);
			// Empty strings still send one end-of-text report, which blanks these fields rather
			// than leaving the previous call's text.
			await CmdTextSetAsync(DisplayField.OtherPartyTitle, "").ConfigureAwait(false);
			await CmdTextSetAsync(DisplayField.OtherPartyNumber, "").ConfigureAwait(false);
			return true;
		}


		#region Output reports

		/// <summary>
		/// True when any bit of the field is present in the mask the device reported, so fields are
		/// only written when the display says it supports them.
		/// </summary>
		protected bool HasDisplayField(DisplayField field)
		{
			return (DisplayFields & (ushort)field) > 0;
		}

		/// <summary>
		/// Returns a zeroed 18-byte buffer with the report id in byte 0; callers fill bytes 1 and
		/// up.
		/// </summary>
		protected byte[]? CreateOutputReport(ReportId reportId)
		{
			try
			{
				var data = new byte[OutputReportLen];
				Array.Clear(data);
				data[0] = (byte)reportId;
				return data;
			}
			catch (Exception e)
			{
				m_logger?.LogError(e, $"[USB phone '{Info.Name}'] failed to create output report");
			}

			return null;
		}

		/// <summary>
		/// The reply must hold at least 5 bytes: bytes 1 and 2 are combined into VendorId and byte
		/// 4 is the display version. A short or missing reply leaves the previous values and
		/// returns false.
		/// </summary>
		private async Task<bool> CmdVendorExtensionAsync()
		{
			try
			{
				var buffer = await GetFeatureReportAsync((ushort)ReportId.VendorExtension).ConfigureAwait(false);
				if (buffer is null)
					return false;

				if (buffer.Length < 5)
					return false;

				VendorId = MakeUShort(buffer.GetByte(1), buffer.GetByte(2), m_logger);
				DisplayVersion = buffer.GetByte(4);

				m_logger?.LogInformation($"[USB phone '{Info.Name}'] received vendor extension: VendorId #{VendorId}, Display protocol version #{DisplayVersion}");
				return true;
			}
			catch (Exception e)
			{
				m_logger?.LogError(e, $"[USB phone '{Info.Name}'] error on get vendor extension");
			}

			return false;
		}

		#region

		/// <summary>
		/// Returns the 1-based position of the highest set bit: 1 gives 1, 32 (OtherPartyName)
		/// gives 6 and 1024 gives 11. A value of 0 gives 0, which CmdTextPrepareAsync rejects.
		/// </summary>
		protected static byte GetUsageIndex(DisplayField field)
		{
			byte index = 0;
			for (ushort value = (ushort)field; value > 0; value >>= 1)
				index++;
			return index;
		}

		/// <summary>
		/// Bytes 1 and 2 of the reply give rows and columns, and bytes 3 and 4 form the
		/// DisplayFields mask. A reply shorter than 5 bytes is ignored, leaving the mask at 0, so
		/// every CmdTextSetAsync call is then skipped.
		/// </summary>
		private async Task<bool> CmdDisplayAttributesAsync()
		{
			try
			{
				var buffer = await GetFeatureReportAsync((ushort)ReportId.DisplayAttributes).ConfigureAwait(false);
				if (buffer is null)
					return false;

				if (buffer.Length < 5)
					return false;

				DisplayRows = buffer.GetByte(1);
				DisplayColumns = buffer.GetByte(2);
				DisplayFields = MakeUShort(buffer.GetByte(3), buffer.GetByte(4), m_logger);

				m_logger?.LogInformation($"[USB phone '{Info.Name}'] received display attributes: Rows = {DisplayRows}, Columns = {DisplayColumns}, Display fields = {DisplayFields}");
				return true;
			}
			catch (Exception e)
			{
				m_logger?.LogError(e, $"[USB phone '{Info.Name}'] error on get display attributes");
			}

			return false;
		}

		/// <summary>
		/// The command actually queued is a Feature report whose bytes are written out as a literal
		/// array.
		/// </summary>
		private bool CmdDisplayInit()
		{
			try
			{
				var data = CreateOutputReport(ReportId.DisplayInit);
				if (data is null)
					return false;

				data[1] = 9;
				data[2] = 4;
				data[3] = 1;
				data[4] = 2;

				m_commands.Enqueue(new HidCommand() { CommandType = HidCommandType.Feature, Data = [ 23, 9, 4, 1, 2 ] });
				return true;
			}
			catch (Exception e)
			{
				m_logger?.LogError(e, $"[USB phone '{Info.Name}'] error on init display");
			}

			return false;
		}

		/// <summary>
		/// Turning the display off, or switching to any real screen, always forces the clear bit.
		/// The 0x01, 0x02 and 0x04 bits take the enable, clear and backlight values, and the five
		/// low bits of the screen id go into bits 3 to 7. Example: Home (id 1) with backlight gives
		/// 0x07 | 0x08 = 0x0F, and Call (id 5, binary 101) gives 0x07 | 0x08 | 0x20 = 0x2F.
		/// </summary>
		protected bool CmdDisplaySet(bool enabled, bool clear, bool backlight, UsbPhoneScreen screen)
		{
			try
			{
				if (enabled)
				{
					if (screen != UsbPhoneScreen.NoChange)
						clear = true;
				}
				else
				{
					clear = true;
				}

				m_logger?.LogInformation(
					"[USB phone '{Phone}'] display requested: screen={Screen}, enabled={Enabled}, clear={Clear}, backlight={Backlight}, hookOn={HookOn}, queuedCommands={QueuedCommands}",
					Info.Name,
					screen,
					enabled,
					clear,
					backlight,
					IsHookOn,
					m_commands.Count);

				byte flags = 0;
				if (enabled)
					flags |= 0x01; // DisplayEnable
				if (clear)
					flags |= 0x02; // DisplayClear
				if (backlight)
					flags |= 0x04; // DisplayBacklight

				byte screenId = GetScreenId(screen);
				for (byte bits = 0; bits <= 4; bits++)
				{
					byte bit = (byte)((screenId >> bits) & 0x1);
					flags |= (byte)(bit << (3 + bits));
				}

				var data = CreateOutputReport(ReportId.DisplaySet);
				if (data is null)
					return false;

				data[1] = flags;

				m_commands.Enqueue(new HidCommand() { CommandType = HidCommandType.Output, Data = data });
				return true;
			}
			catch (Exception e)
			{
				m_logger?.LogError(e, $"[USB phone '{Info.Name}'] error on set display");
			}

			return false;
		}

		#endregion


		#region Icons

		protected enum PresenceIcon : byte
		{
			NotSet				= 0,
			Online				= 1,
			Idle				= 2,
			Busy				= 3,
			BusyIdle			= 4,
			Away				= 5,
			DontDisturb			= 6,
			Offline				= 7,
			OfflineIdle			= 8
		}

		protected enum IconState
		{
			Off,
			NoChange,
			On
		}

		/// <summary>
		/// Byte 1 carries the presence value and byte 2 the flags: 0x01 for forward, 0x02 together
		/// with 0x08 for mail, and for mute 0x10 when it changes, plus 0x20 when it is switched
		/// off. NoChange leaves both mute bits clear.
		/// </summary>
		private bool CmdPresenceIcon(PresenceIcon icon, bool onIconForward, bool onIconMail, IconState mute)
		{
			try
			{
				byte flags = 0;
				if (onIconForward)
					flags |= 0x01;

				if (onIconMail)
				{
					flags |= 0x02;
					flags |= 0x08;
				}

				if (mute != IconState.NoChange)
				{
					flags |= 0x10; // VendorIconMute
					if (mute == IconState.Off)
						flags |= 0x20;
				}

				var data = CreateOutputReport(ReportId.IconsSet);
				if (data is null)
					return false;

				data[1] = (byte)icon;
				data[2] = flags;

				m_commands.Enqueue(new HidCommand() { CommandType = HidCommandType.Output, Data = data });
				return true;
			}
			catch (Exception e)
			{
				m_logger?.LogError(e, $"[USB phone '{Info.Name}'] error on set icons");
			}

			return false;
		}

		/// <summary>
		/// Only when m_isIconsUpdated is set does it choose Idle (online) or DontDisturb (offline)
		/// and show the mail icon for missed calls, then clear that flag. Without a pending update,
		/// Online is sent with no mail icon.
		/// </summary>
		protected async Task UpdateIconsAsync()
		{
			bool missedCalls = false;
			var currentIcon = PresenceIcon.Online;
			if (await LockAsync().ConfigureAwait(false))
			{
				if (m_isIconsUpdated)
				{
					currentIcon = m_isOnline ? PresenceIcon.Idle : PresenceIcon.DontDisturb;
					missedCalls = m_countMissedCalls > 0;
					m_isIconsUpdated = false;
				}
				Unlock();
			}

			CmdPresenceIcon(currentIcon, false, missedCalls, IconState.NoChange);
		}

		#endregion


		#region Text

		protected enum DisplayField : ushort
		{
			LocalUserName			= 1,
			LocalUserStatus			= 2,
			Date					= 4,
			Time					= 8,
			CallStatus				= 16,
			OtherPartyName			= 32,
			OtherPartyTitle			= 64,
			Subject					= 128,
			Duration				= 256,
			Number					= 512,
			OtherPartyNumber		= 1024,
			ConversationId			= 2048
		}

		/// <summary>
		/// Byte 1 holds the field's usage index from GetUsageIndex and byte 2 holds 0x80 when text
		/// follows. A field of 0 queues nothing and returns false.
		/// </summary>
		private async Task<bool> CmdTextPrepareAsync(DisplayField field, bool isText)
		{
			return await Task.Run(() =>
			{
				try
				{
					byte usageIndex = GetUsageIndex(field);
					if (usageIndex == 0)
						return false;

					var data = CreateOutputReport(ReportId.TextPrepare);
					if (data is null)
						return false;

					data[1] = usageIndex;
					data[2] = (byte)(isText ? 0x80 : 0x00);

					m_commands.Enqueue(new HidCommand() { CommandType = HidCommandType.Output, Data = data });
					return true;
				}
				catch (Exception e)
				{
					m_logger?.LogError(e, $"[USB phone '{Info.Name}'] error on set text prepare");
				}

				return false;
			}).ConfigureAwait(false);
		}

		/// <summary>
		/// Text is encoded as UTF-16 and split into 16-byte blocks. Only the last block carries
		/// 0x80 in byte 1, and bytes past the text stay zero. Example: 20 characters are 40 bytes
		/// and give blocks of 16, 16 and 8 bytes, the last one marked. Exactly 32 bytes give two
		/// full blocks plus an empty marked block, and empty text gives one empty marked block.
		/// </summary>
		protected async Task<bool> CmdTextSetAsync(DisplayField field, string? text)
		{
			if (text is null)
				return false;

			if (!HasDisplayField(field))
				return false;

			// The prepare report is queued before any text block; it must reach the device first
			// so the blocks go into the right field.
			await CmdTextPrepareAsync(field, true).ConfigureAwait(false);

			return await Task.Run(() =>
			{
				try
				{
					m_logger?.LogTrace($"[USB phone '{Info.Name}'] set text '{text}'");
					byte[] textSrc = System.Text.Encoding.Unicode.GetBytes(text); // сюда конвертнули нашу Unicode строчку
					int position = 0; // текущая позиция
					int length = textSrc.Length;
					bool isLast = false;
					while (!isLast)
					{
						isLast = (position + TextBlockSize) > length;
						var data = CreateOutputReport(ReportId.TextSet);
						if (data is null)
							return false;

						data[1] = (byte)(isLast ? 0x80 : 0x00);	// EndOfText
						Array.Copy(textSrc, position, data, 2, isLast ? (length - position) : TextBlockSize);
						m_commands.Enqueue(new HidCommand() { CommandType = HidCommandType.Output, Data = data });
						position += TextBlockSize;
					}

					return true;
				}
				catch (Exception e)
				{
					m_logger?.LogError(e, $"[USB phone '{Info.Name}'] error on set text");
				}

				return false;
			}).ConfigureAwait(false);
		}

		/// <summary>
		/// Uses local time. In the date format, "/" is the culture's date separator, and "H:mm" is
		/// 24-hour time without a leading zero, for example 9:05.
		/// </summary>
		protected virtual async Task UpdateDateTimeAsync()
		{
			var curTime = DateTime.Now;
			await CmdTextSetAsync(DisplayField.Date, curTime.ToString("dd/MM/yyyy").Trim()).ConfigureAwait(false);
			await CmdTextSetAsync(DisplayField.Time, curTime.ToString("H:mm")).ConfigureAwait(false);
		}

		#endregion


		#region Buttons

		protected enum ReportId : ushort
		{
			VendorExtension				= 0x11,
			DisplayAttributes			= 0x12,
			DisplaySet					= 0x13,
			TextPrepare					= 0x14,
			TextSet						= 0x15,
			IconsSet					= 0x16,
			DisplayInit					= 0x17
		};

		/// <summary>
		/// Only the last activated control's usage id is looked at. A lone 151 is hook-on and a
		/// lone 32 is off-hook; 32 among several controls while the hook is on counts as Dial. Any
		/// other id goes through the key table. If the lock cannot be taken, the report is dropped.
		/// </summary>
		protected virtual void OnInputReportReceived(HidDevice? sender, HidInputReportReceivedEventArgs? args)
		{
			var reports = args?.Report?.ActivatedBooleanControls;
			if (reports is null or { Count: <= 0 })
				return;

			int cnt = reports.Count;
			if (!Lock())
				return;

			try
			{
				// A handled press sets this flag, so the report that follows it is swallowed
				// instead of being read as another press.
				if (IsWaitButtonConfirm)
				{
					IsWaitButtonConfirm = false;
					m_logger?.LogInformation($"[USB phone '{Info.Name}'] skip input report by wait button confirm");
					return;
				}

				UsbPhoneButton button = UsbPhoneButton.Unknown;

				ushort usageID = 32;	// PagePhone.OffHook
				if (cnt > 0)
				{
					usageID = reports[cnt - 1]?.UsageId ?? 32;	// PagePhone.OffHook
				}
				else
				{
					cnt = 1;
				}

				if (cnt == 1)
				{
					if (usageID == 151)
					{
						button = UsbPhoneButton.HookOn;
						IsHookOn = true;
						IsWaitButtonConfirm = true;
					}
					else if (usageID == 32)	// PagePhone.OffHook
					{
						button = UsbPhoneButton.HookOff;
						IsHookOn = false;
						IsWaitButtonConfirm = false;
					}
				}
				else if (IsHookOn && usageID == 32)	// PagePhone.OffHook
				{
					button = UsbPhoneButton.Dial;
					IsWaitButtonConfirm = false;
				}

				if (button == UsbPhoneButton.Unknown)
				{
					button = usageID switch
					{
						176		=> UsbPhoneButton.B0,       //PagePhone: Phone key 0
						177		=> UsbPhoneButton.B1,       //PagePhone: Phone key 1
						178		=> UsbPhoneButton.B2,       //PagePhone: Phone key 2
						179		=> UsbPhoneButton.B3,       //PagePhone: Phone key 3
						180		=> UsbPhoneButton.B4,       //PagePhone: Phone key 4
						181		=> UsbPhoneButton.B5,       //PagePhone: Phone key 5
						182		=> UsbPhoneButton.B6,       //PagePhone: Phone key 6
						183		=> UsbPhoneButton.B7,       //PagePhone: Phone key 7
						184		=> UsbPhoneButton.B8,       //PagePhone: Phone key 8
						185		=> UsbPhoneButton.B9,       //PagePhone: Phone key 9
						186		=> UsbPhoneButton.Star,     //PagePhone: Phone key Star
						187		=> UsbPhoneButton.Pound,    //PagePhone: Phone key Pound
						7		=> UsbPhoneButton.Clear,    //PageKeyboard: DeleteBackspace
						33		=> UsbPhoneButton.Flash,    //PagePhone.Flash
						36		=> UsbPhoneButton.Redial,  //PagePhone.Redial
						43		=> UsbPhoneButton.Speaker,  //Не из PagePhone естественно
						47		=> UsbPhoneButton.Mute,
						_		=> UsbPhoneButton.Unknown
					};

					// Mapped keys wait for a confirming report, except Clear, and except Flash
					// when this press toggles it back off.
					if (button != UsbPhoneButton.Unknown)
						IsWaitButtonConfirm = true;

					if (button == UsbPhoneButton.Clear)
						IsWaitButtonConfirm = false;

					if (button == UsbPhoneButton.Flash)
					{
						IsFlashPressed = !IsFlashPressed;
						if (!IsFlashPressed)
							IsWaitButtonConfirm = false;
					}
				}

				if (button != UsbPhoneButton.Unknown)
					OnButtonPressed(button);
			}
			catch (Exception e)
			{
				m_logger?.LogError(e, $"[USB phone '{Info.Name}'] error on parse input report");
			}
			finally
			{
				Unlock();
			}
		}

		#endregion


		#region Feature-report

		/// <summary>
		/// The report goes to the vendor device when open, otherwise to the telephony device. After
		/// a successful send it waits 50 ms before the next one. Any exception sets IsRestartNeeded
		/// so ProcessAsync reconnects on its next pass; the failed command is not put back in the
		/// queue.
		/// </summary>
		private async Task<bool> SendCommandAsync(HidCommand command)
		{
			try
			{
				var hidDevice = HidDevice;
				if (hidDevice is null)
					return false;

				string data = Convert.ToHexString(command.Data);
				m_logger?.LogInformation(
					"[USB phone '{Phone}'] HID send starting: mode=exclusive, type={Type}, data={Data}",
					Info.Name,
					command.CommandType,
					data);
				long begin = System.Diagnostics.Stopwatch.GetTimestamp();
				if (command.CommandType == HidCommandType.Feature)
				{
					var report = hidDevice.CreateFeatureReport() ?? throw new InvalidOperationException("Cannot create HID feature report");
					report.Data = command.Data.AsBuffer();
					await hidDevice.SendFeatureReportAsync(report);
				}
				else
				{
					var report = hidDevice.CreateOutputReport() ?? throw new InvalidOperationException("Cannot create HID output report");
					report.Data = command.Data.AsBuffer();
					await hidDevice.SendOutputReportAsync(report);
				}
				m_logger?.LogInformation(
					"[USB phone '{Phone}'] HID send completed: mode=exclusive, type={Type}, data={Data}, elapsedMs={ElapsedMs:F3}",
					Info.Name,
					command.CommandType,
					data,
					System.Diagnostics.Stopwatch.GetElapsedTime(begin).TotalMilliseconds);

				await SyncDelay(50).ConfigureAwait(false);
				return true;
			}
			catch (Exception e)
			{
				if (await LockAsync().ConfigureAwait(false))
				{
					IsRestartNeeded = true;
					Unlock();
				}

				m_logger?.LogError(e, $"[USB phone '{Info.Name}'] failed to send report '{Convert.ToHexString(command.Data)}'");
			}

			return false;
		}

		/// <summary>
		/// Reads directly from the device instead of going through the queue, so InitAsync gets the
		/// reply before it continues. Returns null when no device is open or the read throws.
		/// </summary>
		private async Task<IBuffer?> GetFeatureReportAsync(ushort reportId)
		{
			try
			{
				var hidDevice = HidDevice;
				if (hidDevice is null)
					return null;

				var report = await hidDevice.GetFeatureReportAsync(reportId);
				return report?.Data;
			}
			catch (Exception e)
			{
				m_logger?.LogError(e, $"[USB phone '{Info.Name}'] error on get feature report");
			}

			return null;
		}

		#endregion


		/// <summary>
		/// Disposes the device handles without detaching the input handler or clearing the fields,
		/// then hands over to the base class.
		/// </summary>
		public override void Dispose()
		{
			try
			{
				m_hidDeviceTelephony?.Dispose();
				m_hidDeviceVendor?.Dispose();
			}
			catch (Exception e)
			{
				m_logger?.LogError(e, $"[USB phone '{Info.Name}'] failed to dispose");
			}

			base.Dispose();
		}

		#endregion
	}
}
#pragma warning restore IDE1006 // Стили именования
