/*
 * Plantronics driver built on UsbPhoneSkype. It reads the initial hook switch state over HID and
 * turns HID input reports into button events. It also draws the home screen and refreshes the date
 * and time on a timer. m_hookStateKnown records whether IsHookOn can be trusted. While it is
 * false, the next hook report only updates the state and does not raise Offhook or Onhook. The
 * hook fields are read and written under the base lock.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Windows.Devices.HumanInterfaceDevice;
using Windows.Storage.Streams;
using GalteVan.Communicator.BusinessLogic.Execution;

namespace GalteVan.Communicator.BusinessLogic.UsbPhones
{
	internal class UsbPhonePlantronics : UsbPhoneSkype
	{
		/// <summary>
		/// False until the initial read succeeds or the first input report arrives.
		/// </summary>
		private bool m_hookStateKnown;

		public UsbPhonePlantronics(Jobs jobs, ILogger logger) : base(jobs, logger) { }

		protected override async Task ProcessTimeoutsAsync()
		{
			// Every TIMEOUT_SCREEN_REFRESH ms, sends the display settings again without changing
			// the current screen.
			if (DateTime.UtcNow - m_timeScreenRefresh > TimeSpan.FromMilliseconds(TIMEOUT_SCREEN_REFRESH))
			{
				CmdDisplaySet(true, false, false, UsbPhoneScreen.NoChange);
				m_timeScreenRefresh = DateTime.UtcNow;
			}
			// Redraws the date and time every 2000 ms.
			if (DateTime.UtcNow - m_timeScreenRefreshDatetime > TimeSpan.FromMilliseconds(TIMEOUT_SCREEN_REFRESH_DATETIME))
			{
				await UpdateDateTimeAsync().ConfigureAwait(false);
				m_timeScreenRefreshDatetime = DateTime.UtcNow;
			}
		}
		protected override async Task InitializeInputStateAsync(HidDevice hidDevice)
		{
			m_hookStateKnown = false;
			try
			{
				// Looks up the Telephony page (0x0B) Hook Switch usage (0x20) among the input
				// controls.
				var description = hidDevice
					.GetBooleanControlDescriptions(HidReportType.Input, 0x0B, 0x20)
					.FirstOrDefault();

				if (description == null)
					throw new InvalidOperationException("HID hook switch description is missing");

				// If the device gives no report within 2 seconds, the cancellation is caught below
				// and the hook state stays unknown.
				using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
				var report = await hidDevice.GetInputReportAsync(description.ReportId).AsTask(timeout.Token)
					.ConfigureAwait(false);
				var control = report?.GetBooleanControlByDescription(description);

				if (control == null)
					throw new InvalidOperationException("HID hook switch state is missing");

				// If the lock is unavailable, m_hookStateKnown stays false, and the first input
				// report will set the state.
				if (!Lock())
					return;

				try
				{
					IsHookOn = control.IsActive;
					m_hookStateKnown = true;
					m_logger?.LogInformation(
						"[USB phone '{Phone}'] initial hook state: hookOn={HookOn}, reportId={ReportId}",
						Info.Name, IsHookOn, report.Id);
				}
				finally
				{
					Unlock();
				}
			}
			catch (Exception ex)
			{
				// Any failure leaves the state unknown. The device still works, but the first hook
				// change produces no call action.
				m_logger?.LogWarning(ex,
					"[USB phone '{Phone}'] cannot read initial hook state; first hook report will synchronize it without a call action",
					Info.Name);
			}
		}
		protected override void OnInputReportReceived(HidDevice sender, HidInputReportReceivedEventArgs args)
		{
			// ActivatedBooleanControls lists only the controls active in this report. A report
			// without usage 0x20 therefore means the hook switch is off.
			var controls = args?.Report?.ActivatedBooleanControls;
			if (controls == null)
				return;

			if (!Lock())
				return;
			
			try
			{
				// Raw logging has its own try block, so a logging failure does not stop parsing.
				try
				{
					byte[] data;

					using (var reader = DataReader.FromBuffer(args.Report.Data))
					{
						data = new byte[args.Report.Data.Length];
						reader.ReadBytes(data);
					}

					m_logger?.LogInformation("Button pressed start: {}, {}", BitConverter.ToString(data),
						string.Join(',', controls.Select(d => d.UsageId.ToString("x"))));
				}
				catch (Exception ex)
				{
					m_logger?.LogError(ex, "Failed to log pressed button in Plantronics usb phone");
				}

				var hookState = controls.Any(control => control.UsageId == 0x20);
				var callAction = UsbPhoneButton.Unknown;

				// Example: when the state is known, IsHookOn is false and usage 0x20 becomes
				// active, callAction is Offhook. When 0x20 drops out, callAction is Onhook.
				if (!m_hookStateKnown)
				{
					m_logger?.LogInformation("[USB phone '{Phone}'] hook state synchronized from input: hookOn={HookOn}, callAction=false",
						Info.Name, hookState);
				}
				else if (hookState != IsHookOn)
				{
					callAction = hookState ? UsbPhoneButton.Offhook : UsbPhoneButton.Onhook;
				}

				IsHookOn = hookState;
				m_hookStateKnown = true;

				var commonAction = UsbPhoneButton.Unknown;
				// Takes the first active control other than the hook switch. It falls back to 0
				// when there is none, which matches no case.
				var key = controls.FirstOrDefault(control => control.UsageId != 0x20)?.UsageId ?? 0;

				switch (key)
				{
					// keypad and common functional buttons
					case 0xB0:
						commonAction = UsbPhoneButton.B0;
						break;
					case 0xB1:
						commonAction = UsbPhoneButton.B1;
						break;
					case 0xB2:
						commonAction = UsbPhoneButton.B2;
						break;
					case 0xB3:
						commonAction = UsbPhoneButton.B3;
						break;
					case 0xB4:
						commonAction = UsbPhoneButton.B4;
						break;
					case 0xB5:
						commonAction = UsbPhoneButton.B5;
						break;
					case 0xB6:
						commonAction = UsbPhoneButton.B6;
						break;
					case 0xB7:
						commonAction = UsbPhoneButton.B7;
						break;
					case 0xB8:
						commonAction = UsbPhoneButton.B8;
						break;
					case 0xB9:
						commonAction = UsbPhoneButton.B9;
						break;
					case 0xBA:
						commonAction = UsbPhoneButton.Star;
						break;
					case 0xBB:
						commonAction = UsbPhoneButton.Pound;
						break;
					case 0x07:
						commonAction = UsbPhoneButton.Clear;
						break;
					case 0x21:
						commonAction = UsbPhoneButton.Flash;
						break;
					case 0x24:
						commonAction = UsbPhoneButton.Redial;
						break;
					case 0x2B:
						commonAction = UsbPhoneButton.Speaker;
						break;
					case 0x2F:
						commonAction = UsbPhoneButton.Mute;
						break;
				}
				// A key press wins over a hook change. A report with 0x20 newly active plus 0xB5
				// emits only B5, although IsHookOn is still updated.
				if (commonAction == UsbPhoneButton.Unknown)
					commonAction = callAction;
				m_logger?.LogInformation($"Parsed button: {commonAction}, key={key:x}, hookOn={hookState}");
				// The event is raised while the lock is held, so handlers run inside it.
				if (commonAction != UsbPhoneButton.Unknown)
					OnButtonPressed(commonAction);
			}
			catch (Exception ex)
			{
				m_logger?.LogError(ex, $"[USB phone '{Info.Name}'] error on parse input report");
			}
			finally
			{
				// Runs on every path after a successful Lock, including parse errors.
				Unlock();
			}
		}
		
		public override async Task<bool> SwitchScreenToHomeAsync(string title = null, string status = null)
		{
			// DisplayVersion 2 or higher uses the Home screen and the user name and status fields.
			// Older displays use the Idle screen and the call status and number fields.
			CmdDisplaySet(true, false, true, DisplayVersion >= 2 ? UsbPhoneScreen.Home : UsbPhoneScreen.Idle);
			await UpdateIconsAsync().ConfigureAwait(false);
			await UpdateDateTimeAsync().ConfigureAwait(false);
			// Prepare text
			string labelTop, labelBottom;
			try
			{
				// A whitespace title falls back to the sign-in label, but a whitespace status is
				// shown as given because only null or empty status is replaced.
				labelTop = string.IsNullOrWhiteSpace(title) ? m_labelSignIn : title;
				if (!string.IsNullOrEmpty(status))
				{
					labelBottom = status;
				}
				else if (m_countMissedCalls > 0)
				{
					labelBottom = m_labelMissedCalls;
					// The count is appended with no separator: "Missed calls" and 3 give "Missed
					// calls3".
					labelBottom += m_countMissedCalls.ToString();
				}
				else
				{
					labelBottom = m_labelProgramName;
				}
			}
			catch (Exception ex)
			{
				// After an error, empty texts are still sent, which clears both fields.
				labelTop = string.Empty;
				labelBottom = string.Empty;
				m_logger?.LogError(ex, $"[USB phone '{Info.Name}'] error on prepare text for Home screen");
			}
			// Show text
			if (DisplayVersion >= 2)
			{
				await CmdTextSetAsync(DisplayField.LocalUserName, labelTop).ConfigureAwait(false);
				await CmdTextSetAsync(DisplayField.LocalUserStatus, labelBottom).ConfigureAwait(false);
			}
			else
			{
				await CmdTextSetAsync(DisplayField.CallStatus, labelTop).ConfigureAwait(false);
				await CmdTextSetAsync(DisplayField.Number, labelBottom).ConfigureAwait(false);
			}
			// Always reports success. Failures inside the display commands are not reflected in
			// the result.
			return true;
		}
		
#region Helpers
		protected override async Task UpdateDateTimeAsync()
		{
			var now = DateTime.Now;
			// Uses local time, for example "07/03" for the date and "9:05" for the time, with no
			// leading zero on the hour.
			await CmdTextSetAsync(DisplayField.Date, now.ToString("dd/MM").Trim()).ConfigureAwait(false);
			await CmdTextSetAsync(DisplayField.Time, now.ToString("H:mm")).ConfigureAwait(false);
		}
#endregion

		/// <summary>
		/// Set at construction, so the first timed date refresh comes about 2 seconds after
		/// creation.
		/// </summary>
		private DateTime m_timeScreenRefreshDatetime = DateTime.UtcNow;
		private const double TIMEOUT_SCREEN_REFRESH_DATETIME = 2000;
	}
}
