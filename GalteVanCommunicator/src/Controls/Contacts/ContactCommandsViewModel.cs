/*
 * Holds the contact list's commands and its view state: calling, chatting, favorites, hidden
 * contacts, the offline filter and collapsed department groups. The constructor copies the saved
 * contact-list settings into mutable sets. Each list command edits those sets, persists them
 * through SaveSettings and raises Changed so views can refresh. Calls, chats and server sync run
 * as named background tasks handed to Jobs. A CommunicatorSettingsUpdated subscription reloads
 * settings from the server and replaces the favorites set on the main thread when it differs.
 * Dispose removes that subscription.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Helpers;
using GalteVan.Communicator.BusinessLogic.Models;
using GalteVan.Communicator.BusinessLogic.Models.Settings;
using GalteVan.Communicator.BusinessLogic.Services;

namespace GalteVan.Communicator.Controls.Contacts;

public class ContactCommandsViewModel : IDisposable
{
	private readonly ApplicationTokens m_applicationTokens;
	private readonly CallsService m_callsService;
	private readonly ChatService m_chatService;
	private readonly Jobs m_jobs;
	private readonly ILogger m_logger;
	private readonly NotificationService m_notificationService;
	private readonly SettingsService m_settingsService;
	private readonly ServerSettingsService m_serverSettingsService;
	private readonly UserService m_userService;
	/// <summary>
	/// When false, the hide, show, offline-filter and collapse commands change only the in-memory
	/// sets; the favorites commands save regardless of this flag.
	/// </summary>
	private bool m_isSavingSettingsEnabled;

	public Action<long> CallStarted;

	public ContactCommandsViewModel(ApplicationTokens applicationTokens, CallsService callsService, ChatService chatService, Jobs jobs, ILogger<ContactCommandsViewModel> logger, NotificationService notificationService, SettingsService settingsService,
		ServerSettingsService serverSettingsService, UserService userService)
	{
		m_applicationTokens = applicationTokens;
		m_callsService = callsService;
		m_chatService = chatService;
		m_jobs = jobs;
		m_logger = logger;
		m_notificationService = notificationService;
		m_settingsService = settingsService;
		m_serverSettingsService = serverSettingsService;
		m_userService = userService;
		m_isSavingSettingsEnabled = true;

		// Spreading into new HashSets keeps edits off the settings object until SaveSettings runs,
		// and a null stored list becomes an empty set.
		ToggledDepartmentIds = [.. m_settingsService.ContactListSettings.CollapsedContactIds ?? []];
		FavoriteUserIds = [.. m_settingsService.ContactListSettings.FavoriteUserIds ?? []];
		HiddenContactIds = [.. m_settingsService.ContactListSettings.HiddenContactIds ?? []];
		IsOnlyOnlineShown = m_settingsService.ContactListSettings.IsOnlyOnlineShown;

		CallCommand = new Command<long>(OnCallCommand);
		CallMobileCommand = new Command<long>(OnCallMobileCommand);
		ChatCommand = new Command<long>(OnChatCommand);
		AddToFavoritesCommand = new Command<long>(OnAddToFavoriteCommand);
		RemoveFromFavoritesCommand = new Command<long>(OnRemoveFromFavoritesCommand);
		HideCommand = new Command<long>(OnHideCommand);
		ShowAllCommand = new Command(OnShowAllCommand);
		HideOfflineCommand = new Command(OnHideOfflineCommand);
		ShowOfflineCommand = new Command(OnShowOfflineCommand);
		ToggleGroupCollapsingCommand = new Command<long>(OnToggleGroupCollapsingCommand);
		CollapseAllCommand = new Command(OnCollapseAllCommand);
		UncollapseAllCommand = new Command(OnUncollapseAllCommand);

		m_notificationService.CommunicatorSettingsUpdated += OnCommunicatorSettingsUpdated;
		// Invoked once directly so server settings are also fetched at construction, not only on
		// later notifications.
		OnCommunicatorSettingsUpdated();
	}

	public event Action Changed;

	public Command<long> CallCommand { get; }

	public Command<long> CallMobileCommand { get; }

	public Command<long> ChatCommand { get; }

	public Command<long> AddToFavoritesCommand { get; }

	public Command<long> RemoveFromFavoritesCommand { get; }

	public Command<long> HideCommand { get; }

	public Command ShowAllCommand { get; }

	public Command HideOfflineCommand { get; }

	public Command ShowOfflineCommand { get; }

	public Command<long> ToggleGroupCollapsingCommand { get; }

	public Command CollapseAllCommand { get; }

	public Command UncollapseAllCommand { get; }

	public bool IsOnlyOnlineShown { get; private set; }

	/// <summary>
	/// Ids of collapsed groups, persisted as CollapsedContactIds; it can also hold
	/// ContactGroupViewModel.DEPARTMENT_ID_FOR_FAVORITES for the favorites group.
	/// </summary>
	public HashSet<long> ToggledDepartmentIds { get; }

	public HashSet<long> FavoriteUserIds { get; }

	public HashSet<long> HiddenContactIds { get; }

	public void SetSavingSettingsEnabled(bool enabled)
	{
		m_isSavingSettingsEnabled = enabled;
	}

	public void Dispose()
	{
		m_notificationService.CommunicatorSettingsUpdated -= OnCommunicatorSettingsUpdated;
	}

	private void OnCallCommand(long userId)
	{
		// The async method starts running here, and its task is handed to Jobs under its own
		// method name.
		m_jobs.Add(nameof(OnCallCommandAsync), OnCallCommandAsync(userId));
	}

	private void OnCallMobileCommand(long userId)
	{
		m_logger?.LogDebug("Call command invoked: {0}", userId);

		User user = m_userService.GetUser(userId);
		if (user is null)
		{
			m_logger?.LogWarning("Attempt to call an absent client '{0}'", userId);
			return;
		}

		// A user without a mobile number is silently ignored; the number is normalized before
		// dialing.
		if (!string.IsNullOrEmpty(user.MobileNumber))
		{
			string callerNumber = PhoneNormalizer.NormalizePhone(user.MobileNumber);
			// This passes a phone number to StartCallAsync, while OnCallCommandAsync passes an
			// array of user ids.
			m_jobs.Add("ContactCommandsViewModel.OnCallMobileCommand", m_callsService.StartCallAsync(callerNumber));
		}
	}

	private void OnChatCommand(long userId)
	{
		// A single-element id array, so the chat is opened with just this user.
		m_jobs.Add("OnChatCommandAsync", m_chatService.StartNewChatAsync([userId]));
	}

	private async Task OnCallCommandAsync(long contactId)
	{
		m_logger?.LogDebug("CallCommand invoked: {0}", contactId);

		User user = m_userService.GetUser(contactId);
		if (user is null)
		{
			m_logger?.LogWarning("Attempt to call an absent client '{0}'", contactId);
			return;
		}

		await m_callsService.StartCallAsync([user.Id]).ConfigureAwait(false);
	}

	private void OnAddToFavoriteCommand(long userId)
	{
		try
		{
			// Adding an id that is already present changes nothing, but the save, Changed and the
			// server send still run.
			FavoriteUserIds.Add(userId);

			SaveSettings();
			Changed?.Invoke();

			// The server send is queued after the local save and uses the application's stopping
			// token.
			m_jobs.Add("ContactCommandsViewModel.SendServerSettingsAsync", m_serverSettingsService.SendSettingsToServerAsync(m_applicationTokens.Stopping));
		}
		catch (Exception exception)
		{
			// Failures from saving or from Changed handlers are logged and not rethrown, so the
			// command never throws into the UI.
			m_logger?.LogError(exception, $"Failed to add user to favorites in contact commands view model: {userId}");
		}
	}

	private void SaveSettings()
	{
		// The record with-expression replaces only ContactList and keeps the other common
		// settings; each set is copied into a fresh collection on every save.
		m_settingsService.UpdateCommonSettings(setting => setting with
		{
			ContactList = new ContactListSettings
			{
				CollapsedContactIds = [.. ToggledDepartmentIds],
				FavoriteUserIds = [.. FavoriteUserIds],
				IsOnlyOnlineShown = IsOnlyOnlineShown,
				HiddenContactIds = [.. HiddenContactIds]
			}
		});
	}

	private void OnRemoveFromFavoritesCommand(long userId)
	{
		try
		{
			FavoriteUserIds.Remove(userId);

			SaveSettings();
			Changed?.Invoke();

			m_jobs.Add("ContactCommandsViewModel.SendServerSettingsAsync", m_serverSettingsService.SendSettingsToServerAsync(m_applicationTokens.Stopping));
		}
		catch (Exception exception)
		{
			m_logger?.LogError(exception, $"Failed to remove user from favorites in contact commands view model: {userId}");
		}
	}

	private void OnHideCommand(long userId)
	{
		HiddenContactIds.Add(userId);
		if (m_isSavingSettingsEnabled)
			SaveSettings();
		Changed?.Invoke();
	}

	private void OnShowAllCommand()
	{
		HiddenContactIds.Clear();
		if (m_isSavingSettingsEnabled)
			SaveSettings();
		Changed?.Invoke();
	}

	private void OnHideOfflineCommand()
	{
		IsOnlyOnlineShown = true;
		if (m_isSavingSettingsEnabled)
			SaveSettings();
		Changed?.Invoke();
	}

	private void OnShowOfflineCommand()
	{
		IsOnlyOnlineShown = false;
		if (m_isSavingSettingsEnabled)
			SaveSettings();
		Changed?.Invoke();
	}

	private void OnToggleGroupCollapsingCommand(long departmentId)
	{
		// Acts as a toggle: with {3} collapsed, toggling 3 gives {} and toggling 5 gives {3, 5}.
		if (ToggledDepartmentIds.Contains(departmentId))
			ToggledDepartmentIds.Remove(departmentId);
		else
			ToggledDepartmentIds.Add(departmentId);

		if (m_isSavingSettingsEnabled)
			SaveSettings();
		Changed?.Invoke();
	}

	private void OnCollapseAllCommand()
	{
		// Only departments of entries whose Type is UserType.User count; users in departments 2, 2
		// and 7 give [2, 7].
		List<long> departmentIds = m_userService.GetUsers()
			.Where(u => u.Type == UserType.User)
			.Select(u => u.DepartmentId)
			.Distinct()
			.ToList();
		// The favorites group is added so it collapses along with the departments.
		departmentIds.Add(ContactGroupViewModel.DEPARTMENT_ID_FOR_FAVORITES);
		// Ids with no matching current department are dropped first. With [2, 7, fav] and a
		// current set of {7, 9}, 9 is removed, then 2 and fav are added, giving {7, 2, fav}.
		ToggledDepartmentIds.RemoveWhere(id => !departmentIds.Contains(id));
		foreach (long id in departmentIds)
			ToggledDepartmentIds.Add(id);
		if (m_isSavingSettingsEnabled)
			SaveSettings();
		Changed?.Invoke();
	}

	private void OnUncollapseAllCommand()
	{
		ToggledDepartmentIds.Clear();
		if (m_isSavingSettingsEnabled)
			SaveSettings();
		Changed?.Invoke();
	}

	private void OnCommunicatorSettingsUpdated()
	{
		// The handler is synchronous, so the reload runs as a queued job instead of blocking the
		// notifier.
		m_jobs.Add("ContactCommandsViewModel.OnOnCommunicatorSettingsUpdatedAsync", OnOnCommunicatorSettingsUpdatedAsync());
	}

	private async Task OnOnCommunicatorSettingsUpdatedAsync()
	{
		try
		{
			// The favorites comparison below reads m_settingsService.ContactListSettings after
			// this load completes.
			await m_serverSettingsService.LoadSettingsFromServerAsync(m_applicationTokens.Stopping, onlyServerSettings: false).ConfigureAwait(false);

			// The continuation above may resume off the UI thread because of
			// ConfigureAwait(false), so the set change and Changed run on the main thread.
			await MainThread.InvokeOnMainThreadAsync(() =>
			{
				// SetEquals ignores order and duplicates, so Changed fires only when the favorite
				// ids actually differ.
				if (!FavoriteUserIds.SetEquals(m_settingsService.ContactListSettings.FavoriteUserIds))
				{
					FavoriteUserIds.Clear();
					foreach (long userId in m_settingsService.ContactListSettings.FavoriteUserIds)
						FavoriteUserIds.Add(userId);
					Changed?.Invoke();
				}
			}).ConfigureAwait(false);
		}
		catch (Exception exception)
		{
			// Load or update failures are logged, and the in-memory favorites keep their previous
			// contents.
			m_logger?.LogError(exception, "Failed to update favorite user ids in contact commands view model");
		}
	}
}
