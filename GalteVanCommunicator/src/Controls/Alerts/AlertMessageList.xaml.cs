/*
 * Keeps an observable list of alert view models in step with phone-device availability and with
 * the history and telephony connection states. Device events go to the main thread and add or drop
 * one closable alert at once. Disconnected connection states instead start a delayed job, so the
 * "Server unavailable" alert appears only if the outage outlasts the delay. Each disconnected
 * event stamps a shared UTC time, and the delayed job compares against it, so a newer event
 * supersedes an older pending one. The constructor subscribes to the three services and evaluates
 * current state at once; Dispose unsubscribes.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Logging;
using GalteVan.Communicator.BusinessLogic.Models;
using GalteVan.Communicator.BusinessLogic.Services;
using GalteVan.Communicator.MediaNetwork;
using GalteVan.Communicator.MediaNetwork.Telephony;


namespace GalteVan.Communicator.Controls.Alerts;

public partial class AlertMessageList : VerticalStackLayout
{
	public AlertMessageList()
	{
		InitializeComponent();
	}
}

public class AlertMessageListViewModel : IDisposable
{
	public AlertMessageListViewModel(ApplicationTokens applicationTokens,
		HistoryService historyService,
		DeviceService deviceService,
		TelephonyProtocolManager telephonyProtocolManager,
		Jobs jobs)
	{
		m_applicationTokens = applicationTokens;
		AlertMessageList = new ObservableCollection<AlertMessageViewModel>();
		m_historyService = historyService;
		m_telephonyProtocolManager = telephonyProtocolManager;
		m_jobs = jobs;

		CloseMessageCommand = new Command<AlertMessageViewModel>(OnCloseMessageCommand);

		m_deviceService = deviceService;
		m_removeExternalDeviseUnavailable = () => Remove(AlertMessageType.ExternalDeviceConnectionFailed);
		deviceService.ExternalDeviceAvailabilityChanged += OnExternalDeviceAvailabilityChanged;
		// Checks at construction so an already-missing device gets its alert without waiting for
		// an event.
		if (deviceService.IsUsbDeviceAvailable == false)
			UpdateExternalDeviceUnavailable();

		m_removeTelephonyUnavailable = () => Remove(AlertMessageType.ServerUnavailable);
		m_telephonyProtocolManager.StateChanged += OnTelephonyStateChanged;
		m_historyService.StatusChanged += OnStateChanged;
		// Runs the handlers once with current values so a connection that is already down starts
		// the delay.
		OnTelephonyStateChanged(m_telephonyProtocolManager.CurrentState);
		OnStateChanged();
	}

	public void Dispose()
	{
		m_telephonyProtocolManager.StateChanged -= OnTelephonyStateChanged;
		m_historyService.StatusChanged -= OnStateChanged;
		m_deviceService.ExternalDeviceAvailabilityChanged -= OnExternalDeviceAvailabilityChanged;
	}


	/// <summary>
	/// Only alerts built with this command can be closed from the UI; the server alert is given
	/// none.
	/// </summary>
	private void OnCloseMessageCommand(AlertMessageViewModel obj)
	{
		obj.Hide();
		AlertMessageList.Remove(obj);
	}

	private void Remove(AlertMessageType type)
	{
		// The index advances only when nothing was removed, because RemoveAt shifts the next item
		// into the same slot. This removes every alert of the type: for types [A, B, A], removing
		// A leaves [B].
		int index = 0;
		while (index < AlertMessageList.Count)
		{
			if (AlertMessageList[index].Type == type)
			{
				AlertMessageList.RemoveAt(index);
				UILogger.LogDebug($"Remove alert '{type}'");
			}
			else
				index++;
		}
	}


	private void OnExternalDeviceAvailabilityChanged(bool available)
	{
		// The bool argument is ignored; the handler re-reads IsUsbDeviceAvailable on the main
		// thread, where the collection is changed.
		MainThread.BeginInvokeOnMainThread(UpdateExternalDeviceUnavailable);
	}

	private void UpdateExternalDeviceUnavailable()
	{
		// Any value other than false removes the alert; the Any check keeps at most one device
		// alert in the list.
		if (m_deviceService.IsUsbDeviceAvailable != false)
			m_removeExternalDeviseUnavailable();
		else if (!AlertMessageList.Any(m => m.Type == AlertMessageType.ExternalDeviceConnectionFailed))
		{
			var externalDeviceUnavailable = new AlertMessageViewModel(CloseMessageCommand)
			{
				Message = "Can't connect to the selected phone",
				Type = AlertMessageType.ExternalDeviceConnectionFailed,
				IsVisible = true
			};
			AlertMessageList.Add(externalDeviceUnavailable);
		}
	}


	private void OnTelephonyStateChanged(TelephonyState state)
	{
		OnStateChanged();
	}

	private void OnStateChanged()
	{
		// Once shutdown is requested, no jobs are queued and no alerts change.
		if (m_applicationTokens.Stopping.IsCancellationRequested)
			return;

		if (m_historyService.Status == HistoryServiceStatus.Disconnected ||
			m_telephonyProtocolManager.CurrentState is TelephonyState.Disconnected or TelephonyState.ConnectionFailed)
		{
			// A new stamp makes any earlier pending job see a mismatch and skip its update.
			m_lastTimeStateChangedAt = DateTime.UtcNow;

			m_jobs.Add(nameof(OnStateChangedAsync), OnStateChangedAsync());
		}
		else
			MainThread.BeginInvokeOnMainThread(m_removeTelephonyUnavailable);
	}

	private async Task OnStateChangedAsync()
	{
		try
		{
			UILogger.LogDebug($"On state changed async called, history: {m_historyService.Status}, telephony: {m_telephonyProtocolManager.CurrentState}");

			// Copied before the wait. With events at 0 s and 1 s, the first job wakes at 3 s, sees
			// the newer stamp and does nothing; the second shows the alert at 4 s.
			DateTime lastTimeStateChangedAt = m_lastTimeStateChangedAt;
			// Cancelling the stopping token ends the wait, and the exception is swallowed below.
			await Task.Delay(TELEPHONY_UNAVAILABLE_DELAY_MS, m_applicationTokens.Stopping).ConfigureAwait(false);
			if (lastTimeStateChangedAt == m_lastTimeStateChangedAt)
				MainThread.BeginInvokeOnMainThread(UpdateServerUnavailable);
		}
		catch (OperationCanceledException) { }
		catch (Exception e)
		{
			UILogger.LogError(e, "Failed on state changed in alert message list view model");
		}
	}

	private void UpdateServerUnavailable()
	{
		// Re-checks the state, since it may have recovered during the delay.
		if (m_historyService.Status == HistoryServiceStatus.Disconnected ||
			m_telephonyProtocolManager.CurrentState is TelephonyState.Disconnected or TelephonyState.ConnectionFailed)
		{
			// More than 3000 ms must have passed since the latest stamp; otherwise control falls
			// through and the alert is removed.
			if ((DateTime.UtcNow - m_lastTimeStateChangedAt).TotalMilliseconds > TELEPHONY_UNAVAILABLE_DELAY_MS)
			{
				if (!AlertMessageList.Any(m => m.Type == AlertMessageType.ServerUnavailable))
				{
					UILogger.LogDebug($"Add alert '{AlertMessageType.ServerUnavailable}', history: {m_historyService.Status}, telephony: {m_telephonyProtocolManager.CurrentState}");

					var serverUnavailable = new AlertMessageViewModel(null) // no close command here
					{
						Message = "Server unavailable",
						Type = AlertMessageType.ServerUnavailable,
						IsVisible = true
					};
					AlertMessageList.Add(serverUnavailable);
				}
				// Returning skips the removal below, which runs when the state recovered or too
				// little time passed.
				return;
			}
		}

		Remove(AlertMessageType.ServerUnavailable);
	}


	public ObservableCollection<AlertMessageViewModel> AlertMessageList { get; }
	public Command<AlertMessageViewModel> CloseMessageCommand { get; }


	private readonly HistoryService m_historyService;
	private readonly TelephonyProtocolManager m_telephonyProtocolManager;
	private readonly Action m_removeTelephonyUnavailable;

	private readonly Jobs m_jobs;
	private readonly ApplicationTokens m_applicationTokens;

	/// <summary>
	/// Shared between OnStateChanged and the delayed jobs; it tells a job whether it is still the
	/// latest.
	/// </summary>
	private DateTime m_lastTimeStateChangedAt;

	private const int TELEPHONY_UNAVAILABLE_DELAY_MS = 3000;

	private readonly DeviceService m_deviceService;
	private readonly Action m_removeExternalDeviseUnavailable;
}
