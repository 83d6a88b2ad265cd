/*
 * Drives a USB HID telephony handset by turning input reports into button events and writing the
 * home screen, date and time to its display. The hook-switch state is read once from an input
 * report, then updated by each incoming report; a flag saying whether that state is known decides
 * if a hook change raises Receiver or NoReceiver or only resynchronizes silently. Hook state is
 * changed only between Lock and Unlock. A periodic timeout pass refreshes the display and, every
 * two seconds, the date and time.
 */
using System;
using System.Buffers;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.HumanInterfaceDevice;
using Windows.Storage.Streams;
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.Platforms.Windows.UsbPhones.Devices;

namespace GalteVan.Communicator.BusinessLogic.UsbPhones
{
    internal class UsbPhonePlantronicsShared : UsbPhoneSkypeShared
    {
		/// <summary>
		///     HID usage page of telephony devices
		/// </summary>
		private const ushort HID_PAGE_TELEPHONY = 0x0B;

		/// <summary>
		///     HID usage of the hook switch
		/// </summary>
		private const ushort HID_USAGE_HOOK_SWITCH = 0x20;

		/// <summary>
		///     When <see langword="true"/>, the current hook-switch state is known.
		/// </summary>
		private bool m_hookStateKnown;

		/// <summary>
		///     Номер тайм-аута обновления дисплея телефона (состояние, дата, время) (в милисекундах)
		/// </summary>
		private const double TIMEOUT_SCREEN_REFRESH_DATETIME = 2000;
        /// <summary>
        ///		Время обновления дисплея телефона (состояние, дата, время)
        /// </summary>
        private DateTime m_timeScreenRefreshDatetime = DateTime.UtcNow;

		public UsbPhonePlantronicsShared(HidHandleCommandService hidHandleCommandService, Jobs jobs, ILogger logger)
			: base(hidHandleCommandService, jobs, logger)
		{
		}

		/// <summary>
		/// Each timestamp is stored only after its update returns, so an exception leaves it
		/// unchanged and the update is retried on the next pass.
		/// </summary>
		protected override async Task ProcessTimeoutsAsync()
        {
            // Если настало время обновить дисплей - обновляем
            if (DateTime.UtcNow - m_timeScreenRefresh > TimeSpan.FromMilliseconds(TIMEOUT_SCREEN_REFRESH))
            {
                CmdDisplaySet(true, false, false, UsbPhoneScreen.NoChange); // Обновление экрана
                m_timeScreenRefresh = DateTime.UtcNow;
            }

            // Если настало время обновить состояние, дату, время - обновляем
            if (DateTime.UtcNow - m_timeScreenRefreshDatetime > TimeSpan.FromMilliseconds(TIMEOUT_SCREEN_REFRESH_DATETIME))
            {
                await UpdateDateTimeAsync().ConfigureAwait(false);
                m_timeScreenRefreshDatetime = DateTime.UtcNow;
            }
        }

		protected override async Task InitializeInputStateAsync(HidDevice hidDevice)
		{
			// Cleared first so that if reading fails, the first hook report only synchronizes
			// state instead of raising a button.
			m_hookStateKnown = false;

			try
			{
				var controlDescription = hidDevice.GetBooleanControlDescriptions(HidReportType.Input, HID_PAGE_TELEPHONY, HID_USAGE_HOOK_SWITCH)
					.FirstOrDefault();
				if (controlDescription == null)
				{
					throw new InvalidOperationException("HID hook switch description is missing");
				}

				// If the device doesn't answer within 2 seconds the task is cancelled, the
				// exception is caught below and the state stays unknown.
				using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
				var report = await hidDevice.GetInputReportAsync(controlDescription.ReportId)
					.AsTask(timeout.Token)
					.ConfigureAwait(false);
				var control = report?.GetBooleanControlByDescription(controlDescription);
				if (control == null)
				{
					throw new InvalidOperationException("HID hook switch state is missing");
				}

				// If the lock can't be taken the state stays unknown and the first report
				// resynchronizes it.
				if (!Lock())
				{
					return;
				}

				try
				{
					IsHookOn = control.IsActive;
					m_hookStateKnown = true;
					m_logger?.LogInformation(
						"[USB phone '{Phone}'] initial hook state: hookOn={HookOn}, reportId={ReportId}",
						Info.Name,
						IsHookOn,
						report.Id);
				}
				finally
				{
					Unlock();
				}
			}
			catch (Exception exc)
			{
				m_logger?.LogWarning(
					exc,
					"[USB phone '{Phone}'] cannot read initial hook state; first hook report will synchronize it without a call action",
					Info.Name);
			}
		}

		/// <summary>
		/// The whole parse runs under the lock, released in the finally block; returning before the
		/// try means Unlock runs only when Lock succeeded.
		/// </summary>
		protected override void OnInputReportReceived(HidDevice sender, HidInputReportReceivedEventArgs args)
		{
			if (args?.Report?.ActivatedBooleanControls == null)
			{
				return;
			}

			if (!Lock())
			{
				return;
			}

            try
            {
				// Payload logging has its own try so a failure there doesn't stop the report from
				// being parsed.
				try
                {
                    using var dataReader = DataReader.FromBuffer(args.Report.Data);
                    var payload = new byte[(int)args.Report.Data.Length];
                    dataReader.ReadBytes(payload);
                    m_logger.LogInformation("Button pressed start: {}, {}", BitConverter.ToString(payload), string.Join(',', args.Report.ActivatedBooleanControls.Select(d => d.UsageId.ToString("x"))));
                }
                catch (Exception exc)
                {
                    m_logger.LogError(exc, "Failed to log pressed button in Plantronics usb phone");
                }

				// The hook is on exactly when the hook-switch usage is among the activated
				// controls; its absence means off.
				var hookState = args.Report.ActivatedBooleanControls.Any(control => control.UsageId == HID_USAGE_HOOK_SWITCH);
				UsbPhoneButton button = UsbPhoneButton.Unknown;
                // While the hook state is unknown, the report only records it and no hook button
                // is raised.
                if (!m_hookStateKnown)
                {
                    m_logger?.LogInformation(
                        "[USB phone '{Phone}'] hook state synchronized from input: hookOn={HookOn}, callAction=false",
                        Info.Name,
                        hookState);
                }
                else if (hookState != IsHookOn)
                {
                    // Example: IsHookOn false and a report with usage 0x20 gives Receiver; the
                    // reverse gives NoReceiver.
                    button = hookState
                        ? UsbPhoneButton.Receiver
                        : UsbPhoneButton.NoReceiver;
                }
                IsHookOn = hookState;
                m_hookStateKnown = true;

                var currentButton = UsbPhoneButton.Unknown;
				// Only the first activated control other than the hook switch is mapped; with
				// none, the code is 0, which matches no case.
				var usbActionCode = args.Report.ActivatedBooleanControls.FirstOrDefault(control => control.UsageId != HID_USAGE_HOOK_SWITCH)?.UsageId ?? 0;
				switch (usbActionCode)
				{
					case 0xb0:
						currentButton = UsbPhoneButton.B0;
						break;
					case 0xb1:
						currentButton = UsbPhoneButton.B1;
						break;
					case 0xb2:
						currentButton = UsbPhoneButton.B2;
						break;
					case 0xb3:
						currentButton = UsbPhoneButton.B3;
						break;
					case 0xb4:
						currentButton = UsbPhoneButton.B4;
						break;
					case 0xb5:
						currentButton = UsbPhoneButton.B5;
						break;
					case 0xb6:
						currentButton = UsbPhoneButton.B6;
						break;
					case 0xb7:
						currentButton = UsbPhoneButton.B7;
						break;
					case 0xb8:
						currentButton = UsbPhoneButton.B8;
						break;
					case 0xb9:
						currentButton = UsbPhoneButton.B9;
						break;
					case 0xba:
						currentButton = UsbPhoneButton.Star;
						break;
					case 0xbb:
						currentButton = UsbPhoneButton.Pound;
						break;
					case 7:
						currentButton = UsbPhoneButton.Clear;
						break;
					case 0x21:
						currentButton = UsbPhoneButton.Flash;
						break;
					case 0x24:
						currentButton = UsbPhoneButton.Redial;
						break;
					case 0x2b:
						currentButton = UsbPhoneButton.Speaker;
						break;
					case 0x2f:
						currentButton = UsbPhoneButton.Mute;
						break;
				}

				// A mapped key wins over a hook change in the same report: usages 0x20 and 0xb5
				// arriving while the hook was off raise B5 only, though IsHookOn is still updated.
				if (currentButton == UsbPhoneButton.Unknown)
				{
					currentButton = button;
				}

				m_logger.LogInformation("Parsed button: {Button}, key={Key:x}, hookOn={HookOn}", currentButton, usbActionCode, hookState);

				if (currentButton != UsbPhoneButton.Unknown)
				{
					OnButtonPressed(currentButton);
				}
			}
            catch (Exception exc)
            {
                m_logger?.LogError(exc, $"[USB phone '{Info.Name}'] error on parse input report");
			}
			finally
            {
                Unlock();
            }
		}

        /// <summary>
        /// Clears the display with a layout chosen by DisplayVersion, redraws icons and date-time,
        /// then writes two text lines; it returns true whenever nothing throws.
        /// </summary>
        public override async Task<bool> SwitchScreenToHomeAsync(string title = null, string status = null)
        {
            // Cleanup screen
            CmdDisplaySet(
                true,
                false,
                true,
                DisplayVersion >= 2
                    ? UsbPhoneScreen.Schematics01
                    : UsbPhoneScreen.Schematics02);

			// Icons
			await UpdateIconsAsync().ConfigureAwait(false);
			// Дата и время
			await UpdateDateTimeAsync().ConfigureAwait(false);

			// Авторизован или нет
			string infoLine1, infoLine2;
            try
            {
                infoLine1 = string.IsNullOrWhiteSpace(title) ? m_labelSignIn : title;

				// Information line about service status
				if (!string.IsNullOrEmpty(status))
					infoLine2 = status;
				else
				{
					// Without a status, line two is the program name, or for three missed calls
					// the missed-calls label followed by 3.
					if (m_countMissedCalls <= 0)
						infoLine2 = m_labelProgramName;
					else
					{
						infoLine2 = m_labelMissedCalls;
						infoLine2 += m_countMissedCalls.ToString();
					}
				}
			}
			catch (Exception exc)
			{
				// A failure while building the text leaves both lines empty instead of stopping
				// the home screen.
				infoLine1 = string.Empty;
				infoLine2 = string.Empty;
				m_logger?.LogError(exc, $"[USB phone '{Info.Name}'] error on prepare text for Home screen");
			}

			// Строка с информацией - устройство готово или занято  
			if (DisplayVersion >= 2)
			{
				// Version 2 and later displays take the lines in the user name and status fields;
				// older ones use the call status and number fields.
				await CmdTextSetAsync(DisplayField.LocalUserName, infoLine1)
					.ConfigureAwait(false);
				await CmdTextSetAsync(DisplayField.LocalUserStatus, infoLine2)
					.ConfigureAwait(false);
			}
			else
			{
				// Строка с информацией - статус, статистика и т.п.
				await CmdTextSetAsync(DisplayField.CallStatus, infoLine1)
					.ConfigureAwait(false);
				await CmdTextSetAsync(DisplayField.Number, infoLine2)
					.ConfigureAwait(false);
			}

			return true;
        }

		/// <summary>
		/// Uses local time for the display while the timers use UTC; 5 March at 9:07 shows 05/03
		/// and 9:07, since H has no leading zero.
		/// </summary>
		protected override async Task UpdateDateTimeAsync()
		{
			// Дата и время
			var now = DateTime.Now;
			await CmdTextSetAsync(DisplayField.Date, now.ToString("dd/MM").Trim())
				.ConfigureAwait(false);
			await CmdTextSetAsync(DisplayField.Time, now.ToString("H:mm"))
				.ConfigureAwait(false);
		}

	}
}
