/*
 * Keeps the state of one current call for the main call view. SetCall swaps the call, moves the
 * CallStateChanged subscription to it and hands it to the avatar and participants view models.
 * Each state change copies the hold, recording and active status into bindable flags. Commands
 * start the call's async operations and pass the resulting tasks to the shared Jobs object under
 * the operation's name. Number supplies the target for invite and transfer and is cleared after
 * either is queued.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Controls;
using System.ComponentModel;
using System.Windows.Input;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Models;
using GalteVan.Communicator.BusinessLogic.Models.Calls;
using GalteVan.Communicator.BusinessLogic.Services;
using Command = Microsoft.Maui.Controls.Command;

namespace GalteVan.Communicator.Controls.Calls;

public class MainCallViewModel : INotifyPropertyChanged, IDisposable
{
	private readonly Jobs m_jobs;
	private readonly ILogger m_logger;

	/// <summary>
	/// The call whose events are subscribed. Null means no call, which makes IsVisible false.
	/// </summary>
	private BaseCall? m_baseCall;

	private bool m_isHeld = false;
	private bool m_isRecording = false;
	private bool m_isActionsEnabled = false;
	private bool m_isVisible = false;

	public MainCallViewModel(
		MainCallActionsViewModel mainCallActionsViewModel,
		CallParticipantsViewModel callParticipantsViewModel,
		Jobs jobs,
		ILogger<MainCallViewModel> logger,
		PhotoService photoService,
		CallsService callsService,
		UserService userService)
	{
		MainCallActionsViewModel = mainCallActionsViewModel;

		m_jobs = jobs;
		m_logger = logger;

		CallParticipantsViewModel = callParticipantsViewModel;

		// The avatar view model is built here with this class's Jobs and logger, so it must exist
		// before the transfer avatar, which wraps it together with the actions view model.
		CallAvatarViewModel = new CallAvatarViewModel(m_jobs, m_logger, photoService, callsService);
		CallTransferAvatarViewModel = new CallTransferAvatarViewModel(CallAvatarViewModel, MainCallActionsViewModel);

		FinishCallCommand = new Command(OnFinishCommand);
		SwitchHoldCommand = new Command(OnSwitchHoldCommand);
		SwitchRecordingCommand = new Command(OnSwitchRecordingCommand);

		AddNumberToCallCommand = new Command(OnAddNumberToCallCommand);
		TransferCallToNumberCommand = new Command(OnTransferCallToNumberCommand);
	}

	/// <summary>
	/// Представление вью-модели участников вызова.
	/// </summary>
	public CallParticipantsViewModel CallParticipantsViewModel { get; }

	/// <summary>
	/// Представление вью-модели аватара для звонка.
	/// </summary>
	public CallAvatarViewModel CallAvatarViewModel { get; }

	/// <summary>
	/// Представление вью-модели аватара для трансфера звонка.
	/// </summary>
	public CallTransferAvatarViewModel CallTransferAvatarViewModel { get; }

	/// <summary>
	/// Представление вью-модели действий для основного вьюхи звонка.
	/// </summary>
	public MainCallActionsViewModel MainCallActionsViewModel { get; }

	public bool IsVisible
	{
		get => m_isVisible;
		private set
		{
			// Equal values are ignored, so bindings get PropertyChanged only on a real change. The
			// other flag setters work the same way.
			if (m_isVisible != value)
			{
				m_isVisible = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsVisible)));
			}
		}
	}

	public bool IsHeld
	{
		get => m_isHeld;
		set
		{
			if (m_isHeld != value)
			{
				m_isHeld = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsHeld)));
			}
		}
	}

	public bool IsRecording
	{
		get => m_isRecording;
		set
		{
			if (m_isRecording != value)
			{
				m_isRecording = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsRecording)));
			}
		}
	}

	public bool IsActionsEnabled
	{
		get => m_isActionsEnabled;
		set
		{
			if (m_isActionsEnabled != value)
			{
				m_isActionsEnabled = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsActionsEnabled)));
			}
		}
	}

	public ICommand FinishCallCommand { get; }
	public ICommand SwitchHoldCommand { get; }
	public ICommand SwitchRecordingCommand { get; }

	public ICommand AddNumberToCallCommand { get; }

	public ICommand TransferCallToNumberCommand { get; }

	/// <summary>
	/// Number raises no notification of its own. The invite and transfer commands raise it
	/// themselves after clearing the field.
	/// </summary>
	public string? Number { get; set; }
	public string Placeholder => "Enter a phone number";

	public event PropertyChangedEventHandler? PropertyChanged;

	public void SetCall(BaseCall? baseCall)
	{
		// Detaching the previous call first stops its later events from overwriting the flags of
		// the new call.
		if (m_baseCall != null)
			m_baseCall!.CallStateChanged -= OnCallStateChanged;

		m_baseCall = baseCall;

		if (baseCall != null)
		{
			baseCall.CallStateChanged += OnCallStateChanged;
			// Calling the handler once here makes the flags match the new call's current state
			// without waiting for its next event. With null, this is skipped and the flags keep
			// their previous values.
			OnCallStateChanged(baseCall);
		}

		CallAvatarViewModel.SetCall(m_baseCall);
		CallParticipantsViewModel.SetCall(m_baseCall);

		// Runs after the child view models receive the call: a call makes the view visible, and
		// null hides it.
		UpdateVisibility();
	}

	public BaseCall? GetBaseCall()
	{
		return m_baseCall;
	}

	public void Dispose()
	{
		// Only the avatar view model is disposed, since this class created it. The injected view
		// models are left alone.
		CallAvatarViewModel.Dispose();

		if (m_baseCall != null)
			m_baseCall!.CallStateChanged -= OnCallStateChanged;
	}

	private void OnFinishCommand()
	{
		m_logger?.LogDebug("{0}: MainCall FinishCommand invoked", m_baseCall?.CallInfo);
		// With no call, the conditional access yields null, and that null is what Jobs receives.
		// The same holds for every command below.
		m_jobs.Add(nameof(BaseCall.FinishCallAsync), m_baseCall?.FinishCallAsync(true, true));
	}

	private void OnSwitchHoldCommand()
	{
		// The toggle follows the call's own IsHeld, not this view model's copy. A held call is
		// unheld, and anything else, including no call, takes the hold branch.
		if (m_baseCall?.IsHeld == true)
			m_jobs.Add(nameof(BaseCall.UnholdAsync), m_baseCall?.UnholdAsync());
		else
			m_jobs.Add(nameof(BaseCall.HoldAsync), m_baseCall?.HoldAsync());
	}

	private void OnSwitchRecordingCommand()
	{
		if (m_baseCall?.IsRecording == true)
			m_jobs.Add(nameof(BaseCall.StopRecordAsync), m_baseCall?.StopRecordAsync());
		else
			m_jobs.Add(nameof(BaseCall.RecordAsync), m_baseCall?.RecordAsync());
	}

	private void OnCallStateChanged(BaseCall call)
	{
		// Reads m_baseCall rather than the argument. Actions are enabled only in CallState.Active,
		// and any other state or no call disables them.
		IsHeld = m_baseCall?.IsHeld ?? false;
		IsRecording = m_baseCall?.IsRecording ?? false;
		IsActionsEnabled = m_baseCall?.State == CallState.Active;
	}

	private void OnAddNumberToCallCommand()
	{
		try
		{
			var number = Number;
			// Null or empty input does nothing. Number is reset to an empty string only after the
			// invite is queued.
			if (string.IsNullOrEmpty(number))
				return;

			m_jobs.Add(nameof(BaseCall.InviteParticipantAsync), m_baseCall?.InviteParticipantAsync(number));
			Number = "";
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Number)));
		}
		catch (Exception ex)
		{
			// Failures are logged, not rethrown. If the failure comes before the clear, Number
			// keeps its text.
			m_logger?.LogError(ex, $"Call #{m_baseCall?.CallInfo}: Error executing {nameof(AddNumberToCallCommand)}: {ex.Message}");
		}
	}

	private void OnTransferCallToNumberCommand()
	{
		try
		{
			var number = Number;
			// Same rule as for the invite: empty input is ignored, and the field is cleared only
			// after queuing.
			if (string.IsNullOrEmpty(number))
				return;

			m_jobs.Add(nameof(BaseCall.TransferAsync), m_baseCall?.TransferAsync(number));
			Number = "";
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Number)));
		}
		catch (Exception ex)
		{
			m_logger?.LogError(ex, $"Call #{m_baseCall?.CallInfo}: Error executing {nameof(TransferCallToNumberCommand)}: {ex.Message}");
		}
	}

	private void UpdateVisibility()
	{
		IsVisible = m_baseCall != null;
	}

	private void OnMainCallViewTypeChanged(MainCallViewType type)
	{
		UpdateVisibility();
	}
}
