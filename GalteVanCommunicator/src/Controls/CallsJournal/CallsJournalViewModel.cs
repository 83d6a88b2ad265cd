/*
 * Keeps a date-grouped list of call journal entries for display, filled page by page backwards in
 * time from the journal service and refreshed when the filter text, the calendar date, the service
 * events or the telephony state change. Fetched entries are first pushed into a concurrent queue.
 * A separate job then drains that queue under a one-slot semaphore and either merges the entries
 * into the grouped collection (paging and live updates) or updates it (after a filter or date
 * change). m_lastCallTime is the paging cursor, and m_isAllLoaded stops paging once a short page
 * arrives. Active calls whose ids show up in the journal are also finished.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;

using Microsoft.Extensions.Logging;

using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Extensions;
using GalteVan.Communicator.BusinessLogic.Models;
using GalteVan.Communicator.BusinessLogic.Models.Calls;
using GalteVan.Communicator.BusinessLogic.Models.CallsJournal;
using GalteVan.Communicator.BusinessLogic.Services;
using GalteVan.Communicator.Controls.Filters;
using GalteVan.Communicator.Controls.Menu;
using GalteVan.Communicator.Controls.Models;
using GalteVan.Communicator.Controls.Primitives;
using GalteVan.Communicator.Controls.Primitives.RangeObservable;
using GalteVan.Communicator.MediaNetwork;
using GalteVan.Communicator.MediaNetwork.Telephony;
using GalteVan.Communicator.Pages;

using INotifyPropertyChanged = System.ComponentModel.INotifyPropertyChanged;
using PropertyChangedEventArgs = System.ComponentModel.PropertyChangedEventArgs;

namespace GalteVan.Communicator.Controls.CallsJournal;

public class CallsJournalViewModel : INotifyPropertyChanged, IDisposable
{
	private readonly ApplicationTokens m_applicationTokens;
	private readonly CallsJournalService m_callsJournalService;
	private readonly CallsService m_callsService;
	/// <summary>
	/// Buffer between the fetching code and the collection; it is filled by the load methods and
	/// OnCallsUpdated, and emptied completely by MergeItemsFromQueueAsync or
	/// UpdateItemsFromQueueAsync.
	/// </summary>
	private readonly ConcurrentQueue<CallsJournalItem> m_callsJournalItemsQueue;
	private readonly RangeObservableCollection<CallsJournalGroupViewModel> m_callsJournalGroups;
	private readonly Debouncer m_debouncer;
	private readonly TelephonyProtocolManager m_telephonyProtocolManager;
	private readonly UserService m_userService;
	private readonly ILogger? m_logger;
	private readonly RateLimitService m_rateLimitService;
	/// <summary>
	/// Set when a page comes back with fewer than CALLS_COUNT_IN_REQUEST items, which makes
	/// OnLoadDataCommand ignore further requests; cleared whenever the filter or date changes.
	/// </summary>
	private bool m_isAllLoaded;
	private bool m_isCalendarOpened;
	private bool m_isVisible;
	private DateOnly? m_calendarDate;
	/// <summary>
	/// Upper time bound for the next page request; null means the bound is derived from the
	/// selected calendar date or the current UTC time.
	/// </summary>
	private DateTime? m_lastCallTime;
	private NullablePoint m_calendarPosition;
	/// <summary>
	/// Makes LoadAdditionalDataAsync return at once while an earlier call is still awaiting;
	/// UpdateDataAsync and LoadNewFilteredCallsAsync also clear it in their finally blocks.
	/// </summary>
	private bool m_isLoading;
	/// <summary>
	/// Single slot, so reading and rewriting CallsJournalGroups from different jobs never overlap.
	/// </summary>
	private SemaphoreSlim m_callsJournalGroupsSemaphore;
	/// <summary>
	/// Date of the first group after the last merge or update; OnOpenCalendarCommand opens the
	/// calendar only from that group's header or the already selected date.
	/// </summary>
	private DateOnly? m_lastCallDate;

	public CallsJournalViewModel(
		ApplicationTokens applicationTokens,
		CallsJournalService callsJournalService,
		CallsService callsService,
		TelephonyProtocolManager telephonyProtocolManager,
		UserService userService,
		Jobs jobs,
		PageNavigator pageNavigator,
		ILoggerFactory loggerFactory,
		ILogger<CallsJournalViewModel> logger,
		RateLimitService rateLimitService,
		CallsJournalContextMenuViewModel contextMenuViewModel)
	{
		m_applicationTokens = applicationTokens;
		m_callsJournalService = callsJournalService;
		m_callsService = callsService;
		m_callsJournalItemsQueue = new ConcurrentQueue<CallsJournalItem>();
		m_telephonyProtocolManager = telephonyProtocolManager;
		m_userService = userService;
		Jobs = jobs;
		m_logger = logger;
		// Filter text goes through this debouncer, which later calls FilterTextChangingFinished
		// with the text.
		m_debouncer = new Debouncer(FilterTextChangingFinished, logger, 200);
		m_callsJournalGroupsSemaphore = new SemaphoreSlim(1);

		m_callsJournalGroups = new RangeObservableCollection<CallsJournalGroupViewModel>();
		// Same instance exposed as ObservableCollection; the typed field is kept for its
		// SynchronizationRoot, which every group view model receives.
		CallsJournalGroups = m_callsJournalGroups;

		m_rateLimitService = rateLimitService;
		m_rateLimitService.LogMessage = "call service";

		FilterPanelViewModel = new FilterPanelViewModel(callsService, new CommonMenuViewModel(pageNavigator), Jobs, m_logger)
		{
			Placeholder = "Search calls list",
			OnTextChanged = FilterTextChanged
		};

		// The first page is requested up to DateTime.MaxValue; the null fallback to the calendar
		// date or now only applies after a filter or date reset.
		m_lastCallTime = DateTime.MaxValue;

		LoadDataCommand = new Command(OnLoadDataCommand);
		BackgroundClickedCommand = new Command(OnBackgroundClickedCommand);
		OpenCalendarCommand = new Command<Behaviors.ClickWithPositionArgument>(OnOpenCalendarCommand);
		DateSelectedCommand = new Command<DateOnly>(OnDateSelectedCommand);

		LoggerFactory = loggerFactory;

		m_callsJournalService.CallsUpdated += OnCallsUpdated;
		ContextMenuViewModel = contextMenuViewModel;
		m_callsService.CallsListChanged += OnCallsListChanged;
		m_telephonyProtocolManager.StateChanged += OnTelephonyProtocolManagerStateChanged;
	}

	public ObservableCollection<CallsJournalGroupViewModel> CallsJournalGroups { get; }

	public ILoggerFactory LoggerFactory { get; }

	public Jobs Jobs { get; }

	public FilterPanelViewModel FilterPanelViewModel { get; }

	public ICommand LoadDataCommand { get; }

	public bool IsCalendarOpened
	{
		get => m_isCalendarOpened;
		private set
		{
			if (m_isCalendarOpened != value)
			{
				m_isCalendarOpened = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsCalendarOpened)));
			}
		}
	}

	public bool IsVisible
	{
		get => m_isVisible;
		set
		{
			if (m_isVisible != value)
			{
				m_isVisible = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsVisible)));

				UpdateViewTime();
			}
		}
	}

	public CallsJournalContextMenuViewModel ContextMenuViewModel { get; }

	public DateOnly? CalendarDate
	{
		get => m_calendarDate;
		private set
		{
			if (m_calendarDate != value)
			{
				m_calendarDate = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CalendarDate)));
			}
		}
	}

	public ICommand BackgroundClickedCommand { get; }

	public Command<Behaviors.ClickWithPositionArgument> OpenCalendarCommand { get; }

	public Command<DateOnly> DateSelectedCommand { get; }

	public NullablePoint CalendarPosition
	{
		get => m_calendarPosition;
		private set
		{
			if (m_calendarPosition != value)
			{
				m_calendarPosition = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CalendarPosition)));
			}
		}
	}

	public event PropertyChangedEventHandler? PropertyChanged;

	public void Dispose()
	{
		m_callsJournalService.CallsUpdated -= OnCallsUpdated;
		m_callsService.CallsListChanged -= OnCallsListChanged;
	}

	public async Task<IReadOnlyList<CallsJournalItemViewModel>> GetCallsAsync()
	{
		// Returns a flat snapshot of all items in group order, taken while holding the semaphore
		// so no merge runs at the same time; on an exception it logs and returns an empty array.
		await m_callsJournalGroupsSemaphore.WaitAsync();

		try
		{
			return CallsJournalGroups.SelectMany(g => g).ToArray();
		}
		catch (Exception ex)
		{
			m_logger?.LogError(ex, "Error getting calls in calls journal view model");
		}
		finally
		{
			m_callsJournalGroupsSemaphore.Release();
		}

		return [];
	}

	/// <summary>
	/// Fetches the next older page of calls and queues it for merging; it is also the retry target
	/// after a failed request.
	/// </summary>
	private async Task LoadAdditionalDataAsync()
	{
		if (m_isLoading)
		{
			return;
		}

		m_isLoading = true;

		try
		{
			// The fallback picks the last microsecond of the selected local day (23:59:59.999999)
			// converted to UTC, or the current UTC time when no date is selected.
			DateTime? lastCallTime = m_lastCallTime ??
				(m_calendarDate?.ToDateTime(new TimeOnly(23, 59, 59, 999, 999)).ToUniversalTime() ?? DateTime.UtcNow);

			// Filter and date are captured so that a change made while the request is awaited can
			// be detected afterwards.
			string filterText = FilterPanelViewModel.Text;
			var calendarDate = m_calendarDate;

			var result = await m_callsJournalService.GetCallsAsync(DateTime.MinValue, lastCallTime!.Value,
				CallsJournalService.CALLS_COUNT_IN_REQUEST, filterText).ConfigureAwait(false);

			// On failure a delayed retry is scheduled through the rate limit service, and the
			// cursor is left untouched so the retry asks for the same page.
			if (result.IsSuccess == false)
			{
				Jobs.Add($"{nameof(CallsJournalViewModel)}.{nameof(LoadAdditionalDataWithDelayAsync)}",
					LoadAdditionalDataWithDelayAsync());

				return;
			}

			m_rateLimitService.ResetFailCount();

			// A page fetched for an old filter or date is dropped; the change handlers have
			// already reset the cursor and started their own reload.
			if (filterText != FilterPanelViewModel.Text ||
				m_calendarDate != calendarDate)
			{
				return;
			}

			if (result.Result != null)
			{
				if (result.Result.Length > 0)
				{
					// The cursor moves to the oldest registration time in the page, so the next
					// request continues below it.
					m_lastCallTime = result.Result.Min(c => c.TimeReg);
				}

				// Asking for CALLS_COUNT_IN_REQUEST items and receiving fewer means no older calls
				// remain for this filter and date.
				if (result.Result.Length < CallsJournalService.CALLS_COUNT_IN_REQUEST)
				{
					m_isAllLoaded = true;
				}

				foreach (var call in result.Result)
				{
					m_callsJournalItemsQueue.Enqueue(call);
				}

				// Merging runs as its own job so the collection is only changed while holding the
				// semaphore.
				Jobs.Add($"{nameof(CallsJournalViewModel)}.{nameof(LoadAdditionalDataAsync)}",
					MergeItemsFromQueueAsync());
				m_logger?.LogDebug("Loading additional data in calls journal is finished for toDateTime='{0}', filterText='{1}': result.count={2}",
					lastCallTime, filterText, result.Result.Count());
			}

			m_logger?.LogDebug($"CallsJournalViewModel {nameof(LoadAdditionalDataAsync)} finished.");
		}
		catch (Exception ex)
		{
			m_logger?.LogError(ex, "Error loading additional data in calls journal view model");
		}
		finally
		{
			m_isLoading = false;
		}
	}

	/// <summary>
	/// Records one more failure, waits as long as the rate limit service requires (cut short by the
	/// application stopping token), then retries; a retry that fails again comes back here through
	/// LoadAdditionalDataAsync.
	/// </summary>
	private async Task LoadAdditionalDataWithDelayAsync()
	{
		try
		{
			m_rateLimitService.IncrementFailCount();

			await m_rateLimitService.DelayIfRequired(m_applicationTokens.Stopping).ConfigureAwait(false);
			await LoadAdditionalDataAsync().ConfigureAwait(false);
		}
		catch (Exception ex)
		{
			m_logger?.LogError(ex, "Failed to load additional data with delay");
		}
	}

	/// <summary>
	/// Once the last page has arrived, further load requests are ignored until a filter or date
	/// change clears m_isAllLoaded.
	/// </summary>
	private void OnLoadDataCommand()
	{
		if (m_isAllLoaded)
		{
			return;
		}

		Jobs.Add($"{nameof(CallsJournalViewModel)}.AppendData", LoadAdditionalDataAsync());
	}

	/// <summary>
	/// Drains the whole queue and appends its entries to the existing groups without replacing
	/// anything already shown.
	/// </summary>
	private async Task MergeItemsFromQueueAsync()
	{
		await m_callsJournalGroupsSemaphore.WaitAsync().ConfigureAwait(false);

		try
		{
			// Shared across all groups of this batch, so an id that appears twice keeps only its
			// first occurrence.
			var ids = new HashSet<long>();

			var list = new List<CallsJournalItem>();

			while (m_callsJournalItemsQueue.TryDequeue(out var callItem))
			{
				list.Add(callItem);
			}

			// Entries are grouped by the local calendar date of TimeReg, sorted newest first
			// inside each group, and the groups are sorted newest date first.
			var groups = list
				.GroupBy(i => i.TimeReg.ToLocalTime().Date)
				.Select(
					g => new CallsJournalGroupViewModel(DateOnly.FromDateTime(g.Key), g
						.Select(
							i =>
							{
								if (ids.Contains(i.Id))
								{
									return null;
								}

								ids.Add(i.Id);

								return new CallsJournalItemViewModel(i, m_userService.CurrentUserId, OpenContextMenu,
									m_callsService, m_callsJournalService, Jobs, m_logger);
							})
						.Where(i => i != null)
						.OrderByDescending(i => i.TimeStart)
						.ToArray(),
						m_callsJournalGroups.SynchronizationRoot,
						OpenCalendarCommand
					)
				)
				.OrderByDescending(g => g.Date)
				.ToArray();

			// The group-level merge runs first so that each incoming group has a matching group
			// (found by Title) for the item-level merge that follows.
			CallsJournalGroups.Merge(groups, new CallsJournalGroupViewModelComparer());

			foreach (var groupViewModel in groups)
			{
				CallsJournalGroups.First(g => g.Title == groupViewModel.Title)
					.Merge(groupViewModel, new CallsJournalItemViewModelComparer());
			}

			// Records the first group's date, which the calendar-opening check compares against.
			m_lastCallDate = CallsJournalGroups.FirstOrDefault()?.Date;

			m_logger?.LogDebug(
				"Merging items in calls journal view model finished, GroupsCount={0}, TotalCount={1}, CalendarDate={2}",
				CallsJournalGroups.Count, CallsJournalGroups.Sum(g => g.Count),
				m_calendarDate);
		}
		catch (Exception ex)
		{
			m_logger?.LogError(ex, "Failed to update calls history");
		}
		finally
		{
			m_callsJournalGroupsSemaphore.Release();
		}
	}

	/// <summary>
	/// Builds groups in the same way as MergeItemsFromQueueAsync but without removing duplicate
	/// ids, and applies them with Update, keyed by group Date and item Id, instead of Merge with
	/// comparers; it runs after a filter or date reload.
	/// </summary>
	private async Task UpdateItemsFromQueueAsync()
	{
		await m_callsJournalGroupsSemaphore.WaitAsync().ConfigureAwait(false);

		try
		{
			var list = new List<CallsJournalItem>();

			while (m_callsJournalItemsQueue.TryDequeue(out var callItem))
			{
				list.Add(callItem);
			}

			var groups = list
				.GroupBy(i => i.TimeReg.ToLocalTime().Date)
				.Select(
					g => new CallsJournalGroupViewModel(DateOnly.FromDateTime(g.Key), g
						.Select(
							i => new CallsJournalItemViewModel(i, m_userService.CurrentUserId, OpenContextMenu,
									m_callsService, m_callsJournalService, Jobs, m_logger)
						)
						.OrderByDescending(i => i.TimeStart)
						.ToArray(),
						m_callsJournalGroups.SynchronizationRoot,
						OpenCalendarCommand
					)
				)
				.OrderByDescending(g => g.Date)
				.ToArray();

			CallsJournalGroups.Update(groups, g => g.Date);

			foreach (var groupViewModel in groups)
			{
				CallsJournalGroups.First(g => g.Title == groupViewModel.Title)
					.Update(groupViewModel, i => i.Id);
			}

			m_lastCallDate = CallsJournalGroups.FirstOrDefault()?.Date;
		}
		catch (Exception ex)
		{
			m_logger?.LogError(ex, "Failed to update calls history");
		}
		finally
		{
			m_callsJournalGroupsSemaphore.Release();
		}
	}

	private void FilterTextChanged(string text)
	{
		m_debouncer.SetValue(text);
	}

	/// <summary>
	/// Resetting the cursor and the all-loaded flag makes the reload start from the end of the
	/// selected day, or from now, under the new filter.
	/// </summary>
	private void FilterTextChangingFinished(string text)
	{
		m_lastCallTime = null;
		m_isAllLoaded = false;

		Jobs.Add("LoadDataAsync", UpdateDataAsync());
	}

	/// <summary>
	/// Reloads the first page for the current filter and date and hands it to
	/// UpdateItemsFromQueueAsync instead of the merge path.
	/// </summary>
	private async Task UpdateDataAsync()
	{
		try
		{
			DateTime? lastCallTime = m_lastCallTime ??
				(m_calendarDate?.ToDateTime(new TimeOnly(23, 59, 59, 999, 999)).ToUniversalTime() ?? DateTime.UtcNow);

			string filterText = FilterPanelViewModel.Text;
			var calendarDate = m_calendarDate;

			var result = await m_callsJournalService.GetCallsAsync(DateTime.MinValue, lastCallTime!.Value,
				CallsJournalService.CALLS_COUNT_IN_REQUEST, filterText).ConfigureAwait(false);

			// The filter and date check comes before the success check, so a stale failed result
			// is dropped without scheduling any retry.
			if (filterText != FilterPanelViewModel.Text ||
				m_calendarDate != calendarDate)
			{
				return;
			}

			if (result.IsSuccess == false)
			{
				return;
			}

			// Clearing the queue first keeps entries queued for the old filter or date out of the
			// update.
			m_callsJournalItemsQueue.Clear();

			foreach (var call in result.Result!)
			{
				m_callsJournalItemsQueue.Enqueue(call);
			}

			Jobs.Add(
				$"{nameof(CallsJournalViewModel)}.{nameof(FilterTextChangingFinished)}",
				UpdateItemsFromQueueAsync());
		}
		catch (Exception ex)
		{
			m_logger?.LogError(ex, "Failed to update data in calls journal view model");
		}
		finally
		{
			m_isLoading = false;
		}
	}

	private void OnBackgroundClickedCommand()
	{
		IsCalendarOpened = false;
	}

	private void OnOpenCalendarCommand(Behaviors.ClickWithPositionArgument clickArgument)
	{
		// The click parameter carries the date of the group header that was clicked; any other
		// parameter is ignored.
		if (clickArgument.Parameter is not DateOnly calendarDate)
		{
			return;
		}

		if (CalendarDate == calendarDate ||
			calendarDate == m_lastCallDate)
		{
			CalendarDate = calendarDate;

			// Places the calendar just below the clicked header: its Y is the header's absolute Y
			// plus its height, and X is left at its default.
			CalendarPosition = new NullablePoint(default,
				clickArgument.AbsolutePosition.Y + clickArgument.Height);

			IsCalendarOpened = true;
		}
	}

	/// <summary>
	/// Selecting a date resets paging the same way a filter change does, reloads the data for that
	/// day and closes the calendar.
	/// </summary>
	private void OnDateSelectedCommand(DateOnly date)
	{
		CalendarDate = date;

		m_lastCallTime = null;
		m_isAllLoaded = false;

		Jobs.Add("LoadDataAsync", UpdateDataAsync());

		IsCalendarOpened = false;
	}

	private void OnCallsUpdated(CallsJournalItem[] items)
	{
		// With no filter and no date, incoming calls can be merged directly; otherwise the latest
		// page is re-queried under the filter.
		if (string.IsNullOrEmpty(FilterPanelViewModel.Text) && m_calendarDate == null)
		{
			foreach (var call in items)
			{
				m_callsJournalItemsQueue.Enqueue(call);
			}

			Jobs.Add($"{nameof(CallsJournalViewModel)}.OnCallsUpdated.MergeItemsFromQueueAsync",
				MergeItemsFromQueueAsync());
		}
		else
		{
			Jobs.Add("OnCallsUpdatedAsync", LoadNewFilteredCallsAsync());
		}

		// Runs in every case, so live calls matching the updated journal entries are finished
		// whether or not the list was changed.
		Jobs.Add($"{nameof(CallsJournalViewModel)}.OnCallsUpdated.FinishCallsFromJournalAsync",
			FinishCallsFromJournalAsync(items));
	}

	/// <summary>
	/// Re-fetches the newest page for the current filter, then moves the cursor and all-loaded flag
	/// from it and merges; it does nothing while a calendar date is selected.
	/// </summary>
	private async Task LoadNewFilteredCallsAsync()
	{
		try
		{
			string filterText = FilterPanelViewModel.Text;
			var calendarDate = m_calendarDate;

			if (calendarDate != null)
			{
				return;
			}

			var result = await m_callsJournalService.GetCallsAsync(DateTime.MinValue, DateTime.Now,
				CallsJournalService.CALLS_COUNT_IN_REQUEST, filterText).ConfigureAwait(false);

			if (filterText != FilterPanelViewModel.Text ||
				m_calendarDate != calendarDate)
			{
				return;
			}

			if (result.IsSuccess == false)
			{
				return;
			}

			if (result.Result!.Length > 0)
			{
				m_lastCallTime = result.Result.Min(c => c.TimeReg);
			}

			if (result.Result.Length < CallsJournalService.CALLS_COUNT_IN_REQUEST)
			{
				m_isAllLoaded = true;
			}

			foreach (var call in result.Result)
			{
				m_callsJournalItemsQueue.Enqueue(call);
			}

			Jobs.Add($"{nameof(CallsJournalViewModel)}.{nameof(LoadNewFilteredCallsAsync)}",
				MergeItemsFromQueueAsync());
		}
		catch (Exception ex)
		{
			m_logger?.LogError(ex, "Failed to load new filtered calls in calls journal view model");
		}
		finally
		{
			m_isLoading = false;
		}
	}

	private void UpdateViewTime()
	{
		m_callsJournalService.UpdateLastViewTime();
	}
	
	private void OpenContextMenu(CallsJournalItemViewModel callsJournalItemViewModel, Point? point)
	{
		ContextMenuViewModel.AdaptForCall(callsJournalItemViewModel);
		ContextMenuViewModel.OpenMenu(point);
	}

	/// <summary>
	/// Finishes every live call that is not yet in the Finished state and whose id appears in the
	/// updated journal entries.
	/// </summary>
	private async Task FinishCallsFromJournalAsync(CallsJournalItem[] items)
	{
		try
		{
			m_logger?.LogDebug("Check finished calls on calls journal update: " + string.Join(',', items.Select(i => i.Id)));

			// Forces the continuation off the main thread before the call lookups run.
			if (MainThread.IsMainThread)
			{
				await Task.CompletedTask.ConfigureAwait(ConfigureAwaitOptions.ForceYielding);
			}

			foreach (var callsJournalItem in items)
			{
				var call = m_callsService.GetCall(callsJournalItem.Id);
				if (call is { State: not CallState.Finished })
				{
					m_logger?.LogDebug($"Call {call.CallInfo}: Call will finish from journal update");

					Jobs.Add($"{nameof(CallsJournalViewModel)}.{nameof(FinishCallsFromJournalAsync)}_{call.CallInfo}",
						call.FinishCallAsync(false, false));
				}
			}
		}
		catch (Exception ex)
		{
			m_logger?.LogError(ex, "Failed to finish calls from journal");
		}
	}

	private void OnCallsListChanged()
	{
		Jobs.Add($"{nameof(CallsJournalViewModel)}.{nameof(OnCallsListChangedAsync)}", OnCallsListChangedAsync());
	}

	/// <summary>
	/// Finds active calls whose CallId is already in the journal and finishes the ones that are not
	/// yet finished.
	/// </summary>
	private async Task OnCallsListChangedAsync()
	{
		try
		{
			if (MainThread.IsMainThread)
			{
				await Task.CompletedTask.ConfigureAwait(ConfigureAwaitOptions.ForceYielding);
			}

			var calls = m_callsService.GetCalls();
			// With no active calls the semaphore is never taken.
			if (calls.Count == 0)
			{
				return;
			}

			await m_callsJournalGroupsSemaphore.WaitAsync().ConfigureAwait(false);

			BaseCall[]? finishedCalls = null;
			try
			{
				m_logger?.LogDebug(
					"Check finished calls in calls journal, active:" +
					string.Join(',', calls.Select(c => c.CallInfo.CallId)) + ", journal: " +
					string.Join(',', CallsJournalGroups.SelectMany(c => c).Take(10).Select(c => c.Id)));

				// The matching runs under the semaphore because it enumerates the groups; the lock
				// is released before any FinishCallAsync job starts.
				finishedCalls = calls
					.Where(c => CallsJournalGroups
						.Any(g => g.Any(i => i.Id == c.CallInfo.CallId))
					).ToArray();
			}
			finally
			{
				m_callsJournalGroupsSemaphore.Release();
			}

			foreach (var call in finishedCalls)
			{
				if (call.State != CallState.Finished)
				{
					m_logger?.LogDebug($"Call {call.CallInfo}: Call will finish from journal");

					Jobs.Add($"{nameof(CallsJournalViewModel)}.{nameof(OnCallsListChangedAsync)}_{call.CallInfo}",
						call.FinishCallAsync(false, false));
				}
			}
		}
		catch (Exception ex)
		{
			m_logger?.LogError(ex, "Failed on calls list changed");
		}
	}

	/// <summary>
	/// When the telephony protocol reaches Connected, the journal service is asked to load new
	/// calls.
	/// </summary>
	private void OnTelephonyProtocolManagerStateChanged(TelephonyState state)
	{
		if (state == TelephonyState.Connected)
		{
			Jobs.Add($"CallJournalViewModel.{nameof(m_callsJournalService.LoadNewCallsAsync)}",
				m_callsJournalService.LoadNewCallsAsync());
		}
	}
}
