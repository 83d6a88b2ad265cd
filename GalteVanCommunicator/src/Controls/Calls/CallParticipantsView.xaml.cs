/*
 * Keeps a list of participant view models in step with the current call. SetCall moves the
 * ParticipantsChanged subscription to the new call and rebuilds the list, and each change event
 * rebuilds it again. A rebuild reuses view models whose participant object is still present and
 * creates ones for newcomers. It then raises change notifications for IsVisible and the list, and
 * queues photo loading for the newcomers. Dispose detaches from the last call set.
 */
using Microsoft.Extensions.Logging;
using System.ComponentModel;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Models.Calls;
using GalteVan.Communicator.BusinessLogic.Services;
using GalteVan.Communicator.Controls.Users;

namespace GalteVan.Communicator.Controls.Calls;

public partial class CallParticipantsView : FlexLayout
{
	public CallParticipantsView()
	{
		InitializeComponent();
	}
}

public class CallParticipantsViewModel : INotifyPropertyChanged, IDisposable
{
	private readonly Jobs m_jobs;
	private readonly ILogger m_logger;
	private readonly PhotoService m_photoService;
	private readonly UserService m_userService;

	private BaseCall m_baseCall;

	public CallParticipantsViewModel(Jobs jobs, ILogger<CallParticipantsViewModel> logger, PhotoService photoService,
		UserService userService)
	{
		m_jobs = jobs;
		m_logger = logger;
		m_photoService = photoService;
		m_userService = userService;

		CallParticipantViewModels = [];
	}

	public event PropertyChangedEventHandler PropertyChanged;

	public IReadOnlyList<CallParticipantViewModel> CallParticipantViewModels { get; private set; }

	public bool IsVisible { get; private set; }

	public void Dispose()
	{
		if (m_baseCall is not null)
			m_baseCall.ParticipantsChanged -= OnCallParticipantsChanged;
	}

	public void SetCall(BaseCall baseCall)
	{
		try
		{
			// Detaching from the previous call first stops its later changes from rebuilding this
			// list.
			if (m_baseCall is not null)
				m_baseCall.ParticipantsChanged -= OnCallParticipantsChanged;

			m_baseCall = baseCall;

			if (m_baseCall is not null)
				m_baseCall.ParticipantsChanged += OnCallParticipantsChanged;

			UpdateViewModels();
		}
		catch (Exception e)
		{
			m_logger?.LogError(e, $"Call {baseCall?.CallInfo}: Error setting call in call participants view model");
		}
	}

	private void OnCallParticipantsChanged()
	{
		UpdateViewModels();
	}

	private void UpdateViewModels()
	{
		try
		{
			var participants = m_baseCall?.GetParticipants() ?? [];
			// Matching is by reference, so an existing view model, with its loaded photo, survives
			// only while the call returns the same participant object.
			var editableViewModelList = CallParticipantViewModels
				.Where(vm => participants.Any(p => ReferenceEquals(p, vm.CallParticipant)))
				.ToList();
			var newViewModels = participants
				.Where(p => !editableViewModelList.Any(vm => ReferenceEquals(p, vm.CallParticipant)))
				.Select(p => new CallParticipantViewModel(m_jobs, p, m_logger, m_photoService, m_userService))
				.ToArray();
			editableViewModelList.AddRange(newViewModels);
			// A lone participant is hidden: one participant gives an empty list and IsVisible
			// false, while two give both view models and IsVisible true.
			if (editableViewModelList.Count == 1)
				CallParticipantViewModels = [];
			else
				CallParticipantViewModels = editableViewModelList.ToArray();

			IsVisible = CallParticipantViewModels.Any();

			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsVisible)));
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CallParticipantViewModels)));

			// Only the newly created view models are initialized; the combined task is handed to
			// Jobs rather than awaited here.
			m_jobs.Add(
				$"{nameof(CallParticipantsViewModel)}.{nameof(UpdateViewModels)}",
				Task.WhenAll(newViewModels.Select(vm => vm.InitializeAsync()))
			);
		}
		catch (Exception e)
		{
			m_logger?.LogError(e,
				$"Call {m_baseCall?.CallInfo}:Error updating view models in call participants view model");
		}
	}
}
