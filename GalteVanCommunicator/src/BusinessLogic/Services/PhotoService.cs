/*
 * Keeps user avatar images in an in-memory dictionary keyed by photo id, backed by an encrypted
 * key-value file opened for the signed-in account. OnLogin starts a background task that hashes
 * the configured host and login and opens or creates the storage file for that account. Cached
 * lookups await that task before falling back to the file. DownloadUserPhotoAsync fetches an
 * avatar over HTTP and lets only one download per photo id run at a time. It writes the result to
 * both the dictionary and the storage.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Helpers;
using GalteVan.Communicator.BusinessLogic.Models;
using GalteVan.Communicator.BusinessLogic.NetworkClients;
using GalteVan.Communicator.BusinessLogic.Storages;

namespace GalteVan.Communicator.BusinessLogic.Services;

public class PhotoService : IDisposable
{
    public PhotoService
    (
        ApplicationTokens applicationTokens,
        SettingsService settingsService,
        UserService userService,
        GalteVanHttpClient galteVanHttpClient,
        Jobs jobs,
        CryptoService cryptoService,
        ILogger<PhotoService> logger
    )
    {
        m_applicationTokens = applicationTokens;
        m_settingsService = settingsService;
        m_userService = userService;
        m_galteVanHttpClient = galteVanHttpClient;
        m_jobs = jobs;
        m_cryptoService = cryptoService;
        m_logger = logger;
        m_cacheFilePath = Path.Combine(DirectoryHelper.AppDataDirectory, "users.dat");
        // Concurrency level 2 and initial capacity 100. Entries are keyed by photo id, not user
        // id, and nothing in this class removes them.
        m_cache = new ConcurrentDictionary<long, byte[]>(2, 100);
        m_semaphores = [];
    }

    public const ushort FILE_VERSION = 3;
    public const string STORAGE_NAME_TO_LOG = "users cache";

    public void OnLogin()
    {
        // OnLoginAsync runs synchronously up to its first await before this assignment happens.
        // Inside it, m_initializeTask still holds the previous login's task, so each login waits
        // for the one before it.
        m_initializeTask = OnLoginAsync();
    }

    public async Task<byte[]?> DownloadUserPhotoAsync(long userId)
    {
        try
        {
            var user = m_userService.GetUser(userId);
            if (user == null || !user.UsePhoto)
                return null;

            SemaphoreSlim? newSemaphore = null;
            // GetOrAdd may run the factory on several racing threads but stores only one result.
            // newSemaphore records whether this call's factory ran, so a semaphore that lost the
            // race can be disposed below.
            var semaphore = m_semaphores.GetOrAdd(user.PhotoId, _ =>
            {
                newSemaphore = new SemaphoreSlim(1);
                return newSemaphore;
            });

            if (newSemaphore != null && !ReferenceEquals(semaphore, newSemaphore))
            {
                newSemaphore.Dispose();
                newSemaphore = null;
            }

            // Callers for the same photo id queue here. Each then downloads again rather than
            // reading the cache.
            await semaphore.WaitAsync().ConfigureAwait(false);

            try
            {
                var response =
                    await m_galteVanHttpClient.DownloadPhotoAsync(user.Id, user.PhotoId, m_applicationTokens.Stopping)
                        .ConfigureAwait(false);

                if (response.IsSuccess)
                {
                    var photoId = user.PhotoId;
                    var data = response.Result!;
                    // The key is the photo id from this user snapshot. When no account storage is
                    // open, m_storage is null and the photo lives only in memory.
                    m_cache[photoId] = data;
                    m_storage?.Add(photoId, data);
                    return data;
                }

                m_logger.LogError("Failed to download avatar '" + user.Photo + "'");
            }
            finally
            {
                semaphore.Release();
                m_semaphores.TryRemove(user.PhotoId, out semaphore);
            }
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, $"Error getting user photo '{userId}': {ex.Message}");
        }

        return null;
    }

    /// <summary>
    /// Looks in memory first, then in the storage file. Returns null without waiting if OnLogin was
    /// never called. Otherwise it waits for the latest login initialization so the current
    /// account's storage is in place. A hit from the file is stored in the dictionary.
    /// </summary>
    public async ValueTask<byte[]?> GetCachedPhotoAsync(long photoId)
    {
        try
        {
            if (m_cache.TryGetValue(photoId, out var photo))
                return photo;

            if (m_initializeTask == null)
                return null;

            await m_initializeTask.ConfigureAwait(false);

            var storage = m_storage;
            if (storage != null)
            {
                photo = await storage.GetAsync(photoId).ConfigureAwait(false);
                if (photo != null)
                {
                    m_cache[photoId] = photo;
                    return photo;
                }
            }

            return null;
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, $"Failed to get photo #{photoId}");
            return null;
        }
    }

    /// <summary>
    /// Returns an already completed null result when the user is unknown, has photos turned off, or
    /// the lookup throws. Only a real photo id reaches GetCachedPhotoAsync.
    /// </summary>
    public ValueTask<byte[]?> GetCachedUserPhotoAsync(long userId)
    {
        User? user;
        try
        {
            user = m_userService.GetUser(userId);
            if (user == null || !user.UsePhoto)
                return new ValueTask<byte[]?>((byte[])null);
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, $"Failed to get photo for user #{userId}");
            return new ValueTask<byte[]?>((byte[])null);
        }

        return GetCachedPhotoAsync(user.PhotoId);
    }

    public void Dispose()
    {
        m_storage?.Dispose();
    }

    /// <summary>
    /// Identifies the account by SHA-256 over the UTF-16 text "host login": for host "h" and login
    /// "l" the hashed text is "h l". Returns null when either part is blank or hashing fails, and
    /// OnLoginAsync then leaves the storage untouched.
    /// </summary>
    private byte[]? GetUserHash()
    {
        try
        {
            var login = m_settingsService.AuthenticationSettings.Login;
            var host = m_settingsService.AuthenticationSettings.GaltevanHost;
            if (string.IsNullOrWhiteSpace(login) || string.IsNullOrWhiteSpace(host))
                return null;

            return SHA256.HashData(Encoding.Unicode.GetBytes(host + " " + login));
        }
        catch (Exception ex)
        {
            m_logger.LogError(ex, "Failed to calculate user hash to open users cache");
            return null;
        }
    }

    private async Task OnLoginAsync()
    {
        if (m_initializeTask != null)
            await m_initializeTask.ConfigureAwait(false);

        var userHash = GetUserHash();
        if (userHash == null)
            return;

        var storage = m_storage;
        // The same hash means the same account, so the storage already open is kept.
        if (storage != null && userHash.SequenceEqual(storage.UserHash))
            return;

        try
        {
            storage?.Dispose();
            storage = new EncryptedKeyValueStorage<long>(
                m_cacheFilePath,
                m_filePrefix,
                FILE_VERSION,
                STORAGE_NAME_TO_LOG,
                userHash,
                m_jobs,
                m_cryptoService,
                m_logger
            );

            // Opens an existing file first and creates a new one only if that fails. If both fail,
            // the new instance is disposed and m_storage is not reassigned.
            if (!await storage.OpenAsync(m_applicationTokens.Stopping).ConfigureAwait(false))
            {
                if (!await storage.CreateAsync(m_applicationTokens.Stopping).ConfigureAwait(false))
                {
                    storage.Dispose();
                    return;
                }
            }

            m_storage = storage;

            m_logger.LogDebug($"Photo service initialized (from start: {GlobalStopwatch.Stopwatch.ElapsedMilliseconds}");
        }
        catch (Exception ex)
        {
            m_logger.LogError(ex, "Failed to open users cache file");
            storage.Dispose();
        }
    }

    /// <summary>
    /// Fixed header bytes passed to the storage together with FILE_VERSION.
    /// </summary>
    private static readonly byte[] m_filePrefix = Encoding.ASCII.GetBytes("GalteVan 4 Communicator - Users  ");

    private readonly ApplicationTokens m_applicationTokens;
    private readonly SettingsService m_settingsService;
    private readonly UserService m_userService;
    private readonly GalteVanHttpClient m_galteVanHttpClient;
    private readonly Jobs m_jobs;
    private readonly CryptoService m_cryptoService;
    private readonly ILogger m_logger;

    private EncryptedKeyValueStorage<long>? m_storage;
    private readonly string m_cacheFilePath;

    private readonly ConcurrentDictionary<long, byte[]> m_cache;
    private readonly ConcurrentDictionary<long, SemaphoreSlim> m_semaphores;
    private Task? m_initializeTask;
}
