/*
 * Keeps the call area's view state in step with CallsService: a view model for the main call, a
 * list of view models for the other calls, and a visibility flag. CallsService events for list and
 * main-call changes drive updates, as do property changes on the incoming-call list, and a
 * main-call change also rebuilds the list and recomputes visibility. State is changed under one
 * lock, and PropertyChanged is raised after the lock is released, with handler failures logged
 * instead of thrown. Clicking a listed call queues an asynchronous switch to that call.
 */
using System.ComponentModel;
using System.Linq;

using Microsoft.Extensions.Logging;
using Microsoft.Maui.Controls;

using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Models;
using GalteVan.Communicator.BusinessLogic.Models.Calls;
using GalteVan.Communicator.BusinessLogic.Services;

namespace GalteVan.Communicator.Controls.Calls
{
	public class CallsContainerViewModel : INotifyPropertyChanged, IDisposable
	{
		public CallsContainerViewModel(ApplicationTokens applicationTokens, CallsService callsService, Jobs jobs, ILogger<CallsContainerViewModel> logger, MainCallViewModel mainCallViewModel, MainCallActionsViewModel mainCallActionsViewModel,
			IncomingCallListViewModel incomingCallListViewModel, PhotoService photoService, SettingsService settingsService)
		{
			m_callsService = callsService;
			m_jobs = jobs;
			m_logger = logger;
			m_photoService = photoService;

			// Shared by all update paths so that changes to the call list, the main call and
			// visibility don't interleave.
			m_modelLock = new();

			MainCallViewModel = mainCallViewModel;
			MainCallActionsViewModel = mainCallActionsViewModel;
			IncomingCallListViewModel = incomingCallListViewModel;

			CallViewModels = [];

			// One command instance is shared by every CallViewModel created below and passes the
			// clicked call to OnCallClickedCommand.
			m_callClickedCommand = new Command<BaseCall>(OnCallClickedCommand);

			m_callsService.CallsListChanged += OnCallsChanged;
			m_callsService.MainCallChanged += OnMainCallChanged;

			IncomingCallListViewModel.PropertyChanged += OnIncomingCallsChanged;

			// Runs once after subscribing, so the main call, the list and visibility reflect the
			// service's current state before any event arrives.
			OnMainCallChanged();
		}

		/// <summary>
		/// Replaced with a new array on each update rather than mutated in place.
		/// </summary>
		public IReadOnlyList<CallViewModel> CallViewModels { get; private set; }
		public IncomingCallListViewModel IncomingCallListViewModel { get; }

		public MainCallViewModel MainCallViewModel { get; }

		public MainCallActionsViewModel MainCallActionsViewModel { get; }

		public bool IsContainerVisible { get; private set; }

		public event PropertyChangedEventHandler? PropertyChanged;

		/// <summary>
		/// Copies MainCallViewModel.IsVisible into IsContainerVisible and raises PropertyChanged
		/// only when the value changes, e.g. false to true; an unchanged value raises nothing.
		/// </summary>
		private void UpdateVisibility()
		{
			bool changed = false;
			try
			{
				lock (m_modelLock)
				{
					bool containerVisibility = MainCallViewModel.IsVisible;

					if (IsContainerVisible != containerVisibility)
					{
						IsContainerVisible = containerVisibility;
						changed = true;
					}
				}

				if (changed)
				{
					try
					{
						PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsContainerVisible)));
					}
					catch (Exception ex)
					{
						m_logger.LogError(ex, $"Failed to raise event '{nameof(CallsContainerViewModel)}.{nameof(IsContainerVisible)}' changed");
					}
				}
			}
			catch (Exception ex)
			{
				m_logger.LogError(ex, "Failed to update calls container visibility");
			}
		}

		private void OnCallsChanged()
		{
			UpdateCallViewModels();
		}

		private void UpdateCallViewModels()
		{
			try
			{
				lock (m_modelLock)
				{
					List<CallViewModel> callsViewModels = [.. CallViewModels];

					// Leaves out incoming calls still in the Connecting state and the main call,
					// which has its own view model. Example: outgoing A, connecting incoming B and
					// main C give [A].
					BaseCall[] calls = [.. m_callsService.GetCalls().Where(c => c is OutgoingCall || (c is IncomingCall incomingCall && incomingCall.State != CallState.Connecting))
						.Where(c => c != m_callsService.MainCall)];

					// View models whose call has gone are removed and disposed. With models for A
					// and D and calls [A], D is dropped and A is kept, so A's existing model
					// survives.
					foreach (CallViewModel vm in callsViewModels.Where(vm => !calls.Any(c => vm.BaseCall == c)).ToArray())
					{
						callsViewModels.Remove(vm);
						vm.Dispose();
					}

					// Only calls without a model get a new one, appended at the end, so existing
					// entries keep their order.
					foreach (CallViewModel vm in calls.Where(c => !callsViewModels.Any(vm => vm.BaseCall == c)).ToArray().Select(c => new CallViewModel(c, m_callClickedCommand, m_jobs, m_logger, MainCallActionsViewModel, m_photoService, m_callsService)).ToArray())
						callsViewModels.Add(vm);

					CallViewModels = callsViewModels.ToArray();
				}

				try
				{
					// Raised on every update, even when the list ended up unchanged.
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CallViewModels)));
				}
				catch (Exception ex)
				{
					m_logger.LogError(ex, $"Failed to raise event '{nameof(CallsContainerViewModel)}.{nameof(CallViewModels)}' changed");
				}
			}
			catch (Exception ex)
			{
				m_logger.LogError(ex, "Failed to update call view");
			}
		}

		private void OnMainCallChanged()
		{
			try
			{
				lock (m_modelLock)
				{
					BaseCall? mainCall = m_callsService.MainCall;
					// The main call may be null, and it is passed on as is.
					MainCallViewModel.SetCall(mainCall);
				}

				try
				{
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MainCallViewModel)));
				}
				catch (Exception ex)
				{
					m_logger.LogError(ex, $"Failed to raise event '{nameof(CallsContainerViewModel)}.{nameof(MainCallViewModel)}' changed");
				}

				// Rebuilt after the main call is set, so the new main call leaves the list and a
				// previous main call that is still listed gets a model.
				UpdateCallViewModels();
				UpdateVisibility();
			}
			catch (Exception ex)
			{
				m_logger.LogError(ex, "Failed to change main call");
			}
		}

		private void OnIncomingCallsChanged(object? sender, PropertyChangedEventArgs e)
		{
			// Only IsVisible changes on the incoming-call list trigger a visibility update; other
			// properties are ignored.
			if (e.PropertyName == nameof(MainCallViewModel.IsVisible))
				UpdateVisibility();
		}

		/// <summary>
		/// Disposes the child view models and detaches every handler attached in the constructor.
		/// </summary>
		public void Dispose()
		{
			MainCallViewModel.Dispose();
			m_callsService.CallsListChanged -= OnCallsChanged;
			m_callsService.MainCallChanged -= OnMainCallChanged;

			IncomingCallListViewModel.Dispose();
			IncomingCallListViewModel.PropertyChanged -= OnIncomingCallsChanged;
		}

		private void OnCallClickedCommand(BaseCall baseCall)
		{
			// The switch task is not awaited here but handed to Jobs under the method's name.
			m_jobs.Add(nameof(CallsService.SwitchToCallAsync), m_callsService.SwitchToCallAsync(baseCall));
		}

		private void MainCallActionModeChanged(MainCallViewType obj) => UpdateVisibility();

		private readonly Jobs m_jobs;
		private readonly ILogger m_logger;
		private readonly CallsService m_callsService;

		private readonly Command<BaseCall> m_callClickedCommand;
		private readonly PhotoService m_photoService;

		private readonly object m_modelLock;
	}
}
