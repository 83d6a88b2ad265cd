/*
 * Caches the company user list for offline use and tracks which users are online. InitializeAsync
 * runs only after CurrentUserId is set and repeats the users request until it succeeds, is
 * cancelled, or gets a 401 or 404 reply. Between failed attempts it backs off through the rate
 * limit service, and a return of internet access resets that backoff. After a successful load it
 * subscribes to user-update notifications, which are queued as jobs that swap in updated User
 * copies. OnLogout clears the caches and cancels any running initialization, and
 * m_initializationSync keeps the list, dictionary and token source changes consistent.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Models;
using GalteVan.Communicator.BusinessLogic.Models.Notifications;
using GalteVan.Communicator.BusinessLogic.NetworkClients;

namespace GalteVan.Communicator.BusinessLogic.Services;

public class UserService
{
	private readonly ApplicationTokens m_applicationTokens;
	private readonly Jobs m_jobs;
	private readonly RateLimitService m_rateLimitService;
	private readonly GalteVanHttpClient m_galteVanHttpClient;
	private readonly NotificationService m_notificationService;
	private readonly ILogger<UserService> m_logger;
	/// <summary>
	/// Allows one holder at a time, so InitializeAsync and OnUserUpdatedAsync never run together.
	/// </summary>
	private readonly SemaphoreSlim m_semaphore;

	/// <summary>
	/// Taken by the fetch swap, the notification subscription, OnLogout and the update swap, so
	/// logout cannot interleave with any of them.
	/// </summary>
	private readonly object m_initializationSync = new();
	/// <summary>
	/// Online flags by user id; an id that is missing reads as offline.
	/// </summary>
	private readonly ConcurrentDictionary<long, bool> m_onlineUsers;

	// Guarded by m_initializationSync for initialization lifecycle.
	private CancellationTokenSource? m_initializationCancellationTokenSource;

	/// <summary>
	/// Null means the list is not loaded; InitializeAsync and ResetInitializationRetry treat a
	/// non-null value as finished initialization.
	/// </summary>
	private List<User>? m_users;
	private ConcurrentDictionary<long, User>? m_mapIdToUser;

	public UserService(ApplicationTokens applicationTokens, Jobs jobs, RateLimitService rateLimitService, GalteVanHttpClient galteVanHttpClient, NotificationService notificationService, ILogger<UserService> logger)
	{
		m_applicationTokens = applicationTokens;
		m_jobs = jobs;
		m_rateLimitService = rateLimitService;
		m_galteVanHttpClient = galteVanHttpClient;
		m_notificationService = notificationService;
		m_rateLimitService.LogMessage = "user service";
		m_logger = logger;

		m_semaphore = new SemaphoreSlim(1);
		m_onlineUsers = new ConcurrentDictionary<long, bool>();
	}

	public event Action? OnlineUsersChanged;
	public event Action<User>? OnUserChanged;

	/// <summary>
	/// Required to set before call InitializeAsync()
	/// </summary>
	public long CurrentUserId { get; set; }

	/// <summary>
	/// Initialize cache to work offline later
	/// </summary>
	public async Task InitializeAsync()
	{
		// Skip if initialization completed
		if (m_users != null || CurrentUserId == 0)
		{
			return;
		}

		// Waiting uses the application Stopping token, so shutdown during the wait throws out of
		// the method before the semaphore is held.
		await m_semaphore.WaitAsync(m_applicationTokens.Stopping).ConfigureAwait(false);
		try
		{
			var connectivitySubscribed = false;
			try
			{
				CancellationTokenSource cancellationTokenSource;
				lock (m_initializationSync)
				{
					// Recheck to avoid double initialization
					if (m_users != null || CurrentUserId == 0)
					{
						return;
					}

					m_logger?.LogDebug($"UserService init started (from start: {GlobalStopwatch.Stopwatch.ElapsedMilliseconds})");

					// The new source is linked to Stopping, so shutdown also cancels it, and
					// cancelling the previous source stops any earlier loop still using it.
					cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(m_applicationTokens.Stopping);
					var previousCancellationTokenSource = m_initializationCancellationTokenSource;
					m_initializationCancellationTokenSource = cancellationTokenSource;
					previousCancellationTokenSource?.Cancel();
					previousCancellationTokenSource?.Dispose();
				}
				// The first retry delay starts from a zero fail count.
				m_rateLimitService.ResetFailCount();
				try
				{
					Microsoft.Maui.Networking.Connectivity.ConnectivityChanged += OnConnectivityChanged;
					connectivitySubscribed = true;
				}
				catch (Exception ex)
				{
					m_logger?.LogWarning(ex, "Failed to subscribe to connectivity changes during user initialization");
				}

				while (m_users == null && !cancellationTokenSource.IsCancellationRequested)
				{
					try
					{
						var elapsedBeforeRequest = GlobalStopwatch.Stopwatch.ElapsedMilliseconds;
						m_logger?.LogDebug("UserService users request started (from start: {ElapsedMs})", elapsedBeforeRequest);

						var result = await m_galteVanHttpClient.GetUsersAsync(cancellationTokenSource.Token).ConfigureAwait(false);
						m_logger?.LogDebug(
							"UserService users request finished in {ElapsedMs}ms, success: {IsSuccess}, status: {StatusCode}",
							GlobalStopwatch.Stopwatch.ElapsedMilliseconds - elapsedBeforeRequest,
							result.IsSuccess,
							result.StatusCode
						);

						// A logout that happens during the request cancels the token, so the
						// result is dropped here.
						cancellationTokenSource.Token.ThrowIfCancellationRequested();
						if (result.IsSuccess)
						{
							// A duplicate user id makes the dictionary constructor throw; that
							// error is logged and the request is retried like any failure.
							var dictionary = new ConcurrentDictionary<long, User>(result.Result.Select(u => new KeyValuePair<long, User>(u.Id, u)));
							// GetUsers returns this list sorted by name.
							var allUsers = result.Result.OrderBy(u => u.Name).ToList();
							lock (m_initializationSync)
							{
								// OnLogout cancels inside the same lock, so either the swap
								// happens before logout clears it or the swap is skipped.
								cancellationTokenSource.Token.ThrowIfCancellationRequested();
								m_mapIdToUser = dictionary;
								m_users = allUsers;
							}
						}
						else if (result.StatusCode == 401 || result.StatusCode == 404)
						{
							// User not logged in (Unauthorized or previously log out)
							// OR company was removed on remote server
							cancellationTokenSource.Cancel();
							// Cancelling its own source ends the loop and makes
							// ResetInitializationRetry ignore later connectivity changes.
							return;
						}
					}
					catch (OperationCanceledException) when (cancellationTokenSource.IsCancellationRequested)
					{
						// Only this initialization's own cancellation is rethrown; other
						// cancellations, such as a request timeout, are logged and retried.
						throw;
					}
					catch (Exception ex)
					{
						m_logger?.LogError(ex, "Error while getting users: " + ex.Message);
					}

					if (m_users == null)
					{
						// Each failed attempt raises the fail count before the rate limit delay,
						// which can itself be cancelled by logout or shutdown.
						m_rateLimitService.IncrementFailCount();
						await m_rateLimitService.DelayIfRequired(cancellationTokenSource.Token).ConfigureAwait(false);
					}
				}
				
				lock (m_initializationSync)
				{
					// The subscription is made under the lock after a last cancellation check, so
					// a logout that has already run is not undone by a late subscribe.
					cancellationTokenSource.Token.ThrowIfCancellationRequested();
					m_notificationService.UserUpdated += OnUserUpdated;
					m_logger?.LogDebug($"UserService initialized (from start: {GlobalStopwatch.Stopwatch.ElapsedMilliseconds})");
				}
			}
			catch (OperationCanceledException)
			{
				m_logger?.LogDebug("UserService initialization was cancelled.");
			}
			catch (Exception ex)
			{
				m_logger?.LogError(ex, "Error initializing user service: " + ex.Message);
			}
			finally
			{
				try
				{
					if (connectivitySubscribed)
					{
						// The connectivity handler is only needed while retrying, so it is removed
						// on every exit path.
						Microsoft.Maui.Networking.Connectivity.ConnectivityChanged -= OnConnectivityChanged;
					}
				}
				catch (Exception ex)
				{
					m_logger?.LogWarning(ex, "Failed to unsubscribe from connectivity changes after user initialization");
				}
			}
		}
		finally
		{
			m_semaphore.Release();
		}
	}

	public void ResetInitializationRetry(string reason)
	{
		// The null-conditional compare also returns when no initialization source exists; only a
		// running, uncancelled initialization gets its fail count reset.
		if (m_users != null || m_initializationCancellationTokenSource?.IsCancellationRequested != false)
		{
			return;
		}

		m_rateLimitService.ResetFailCount();
		m_logger?.LogDebug("UserService initialization retry reset: {Reason}", reason);
	}

	private void OnConnectivityChanged(object? sender, Microsoft.Maui.Networking.ConnectivityChangedEventArgs e)
	{
		if (e.NetworkAccess == Microsoft.Maui.Networking.NetworkAccess.Internet)
		{
			ResetInitializationRetry("connectivity restored");
		}
	}

	public void OnLogout()
	{
		try
		{
			lock (m_initializationSync)
			{
				// With the id at zero, InitializeAsync returns at once until a new id is set.
				CurrentUserId = 0;
				m_users = null;
				m_mapIdToUser = null;
				m_onlineUsers.Clear();
				m_notificationService.UserUpdated -= OnUserUpdated;

				// Initialization lifecycle changes must be observed by an in-flight initialization.
				m_initializationCancellationTokenSource?.Cancel();
				m_rateLimitService.ResetFailCount();
			}
		}
		catch (Exception ex)
		{
			m_logger?.LogError(ex, "Error while logout in user service: " + ex.Message);
		}
	}

	public IReadOnlyList<User> GetUsers()
	{
		// Before loading, or after logout, callers get an empty list instead of null.
		return m_users ?? (IReadOnlyList<User>)Array.Empty<User>();
	}

	public User? GetCurrentUser()
	{
		if (CurrentUserId == 0)
		{
			return null;
		}

		if (m_mapIdToUser?.TryGetValue(CurrentUserId, out var user) == true)
		{
			return user;
		}

		return null;
	}

	public User? GetUser(long userId)
	{
		if (m_mapIdToUser?.TryGetValue(userId, out var user) == true)
		{
			return user;
		}

		return null;
	}

	public bool IsUserOnline(long userId)
	{
		return m_onlineUsers.TryGetValue(userId, out var isOnline) && isOnline;
	}

	/// <summary>
	/// Updates online statuses for multiple users
	/// </summary>
	/// <param name="onlineUserIds">List of user IDs to mark as online</param>
	/// <param name="offlineUserIds">List of user IDs to mark as offline</param>
	public void UpdateOnlineStatuses(IEnumerable<long> onlineUserIds, IEnumerable<long> offlineUserIds)
	{
		try
		{
			// An id given in both sequences ends up offline, because the offline loop runs second.
			foreach (var userId in onlineUserIds)
			{
				m_onlineUsers[userId] = true;
			}

			foreach (var userId in offlineUserIds)
			{
				m_onlineUsers[userId] = false;
			}

			// Trigger event if any status was updated
			if (onlineUserIds.Any() || offlineUserIds.Any())
			{
				OnlineUsersChanged?.Invoke();
			}
		}
		catch (Exception ex)
		{
			m_logger?.LogError(ex, "Error while updating online statuses for users");
		}
	}

	/// <summary>
	/// Replaces online statuses with a snapshot from server.
	/// </summary>
	/// <param name="onlineUserIds">List of user IDs that are online</param>
	public void SetOnlineStatuses(IEnumerable<long> onlineUserIds)
	{
		try
		{
			// Ids missing from the snapshot read as offline afterwards, and the event fires even
			// for an empty snapshot.
			m_onlineUsers.Clear();
			foreach (var userId in onlineUserIds)
			{
				m_onlineUsers[userId] = true;
			}

			OnlineUsersChanged?.Invoke();
		}
		catch (Exception ex)
		{
			m_logger?.LogError(ex, "Error while updating online statuses for users");
		}
	}

	private void OnUserUpdated(UserUpdatedNotification notification)
	{
		// The update is started as a job and not awaited, so the notification source is not
		// blocked while the semaphore is held.
		m_jobs.Add(nameof(OnUserUpdatedAsync), OnUserUpdatedAsync(notification));
	}

	private async Task OnUserUpdatedAsync(UserUpdatedNotification notification)
	{
		await m_semaphore.WaitAsync().ConfigureAwait(false);
		User? changedUser = null;
		try
		{
			// Validate cache
			if (m_mapIdToUser?.TryGetValue(notification.UserId, out User cachedUser) == true)
			{
				var users = m_users;
				var index = users.IndexOf(cachedUser);

				// Copy user to update
				var user = new User
				{
					DepartmentId = cachedUser.DepartmentId,
					DepartmentName = cachedUser.DepartmentName,
					Email = cachedUser.Email,
					Id = cachedUser.Id,
					LastActivity = cachedUser.LastActivity,
					MobileNumber = cachedUser.MobileNumber,
					Name = cachedUser.Name,
					Photo = notification.Photo ?? cachedUser.Photo,
					PhotoId = notification.PhotoId ?? cachedUser.PhotoId,
					Position = cachedUser.Position,
					Sex = cachedUser.Sex,
					Status = cachedUser.Status,
					StatusMessage = notification.StatusMessage ?? cachedUser.StatusMessage,
					Type = cachedUser.Type,
					UsePhoto = notification.UsePhoto ?? cachedUser.UsePhoto,
					WorkState = cachedUser.WorkState,
					WorkStateEnd = cachedUser.WorkStateEnd,
					WorkStateStart = cachedUser.WorkStateStart,
				};

				// Update cache
				changedUser = user;
				// The index is taken from the list captured above; a copy of that list is edited and
				// swapped in, so the list and the dictionary both point to the same new object.
				var updatedUsers = new List<User>(users);
				updatedUsers[index] = user;
				lock (m_initializationSync)
				{
					// If logout or a new load replaced the list in the meantime, the edited copy
					// is dropped.
					if (ReferenceEquals(m_users, users))
					{
						m_users = updatedUsers;
						m_mapIdToUser[user.Id] = user;
					}
				}
			}
		}
		finally
		{
			m_semaphore.Release();
		}

		if (changedUser != null)
		{
			// The event is raised after the semaphore is released, so handlers can call back into
			// this service.
			OnUserChanged?.Invoke(changedUser);
		}
	}
}
