using System.Globalization;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace GalteVan.Communicator.BusinessLogic.Services;

public sealed class FintezaCookieService
{
    public const string COOKIE_NAME = "_fz_uniq";
    private const byte SERVICE_ID = 45;
    
    private readonly ILogger<FintezaCookieService> m_logger;
    private readonly SemaphoreSlim m_syncSemaphore = new(1, 1);
    private string m_uniqueUserId;

    private const string REGISTRY_KEY_PATH = @"SOFTWARE\QuasaVo Software";
    private const string REGISTRY_VALUE_NAME = "ID";

    #region Generation

    private static long m_requestIdIncrement = RandomNumberGenerator.GetInt32(0, 33_554_432) - 1;

    private static readonly DateTime m_dateOrigin = new(1970, 1, 1, 0, 0, 0, 0);
    #endregion

    #region Constructors & Destructors

    public FintezaCookieService(ILogger<FintezaCookieService> logger)
    {
        m_logger = logger;
    }

    #endregion

    #region Methods

    public async ValueTask<string> GetOrCreateUniqueUserIdAsync()
    {
        await m_syncSemaphore.WaitAsync().ConfigureAwait(false);
        try
        {
            if (IsValidUniqCookie(m_uniqueUserId))
            {
                return m_uniqueUserId;
            }

            m_uniqueUserId = await GetStoredUniqueUserIdAsync().ConfigureAwait(false);
            if (!IsValidUniqCookie(m_uniqueUserId))
            {
                m_uniqueUserId = GenerateUniqCookie(SERVICE_ID);
                await StoreUniqueUserIdAsync(m_uniqueUserId).ConfigureAwait(false);
            }

            return m_uniqueUserId;
        }
        finally
        {
            m_syncSemaphore.Release();
        }
    }

    public async ValueTask EnsureUniqueUserCookieAsync(CookieContainer cookieContainer, Uri requestUri)
    {
        try
        {
            if (cookieContainer == null || requestUri == null)
            {
                return;
            }

            string existingUniqueUserId = cookieContainer.GetCookies(requestUri)[COOKIE_NAME]?.Value;
            if (IsValidUniqCookie(existingUniqueUserId))
            {
                return;
            }

            string uniqueUserId = await GetOrCreateUniqueUserIdAsync().ConfigureAwait(false);
            cookieContainer.Add(new Cookie(
                COOKIE_NAME,
                uniqueUserId,
                "/",
                requestUri.Host));
        }
        catch (Exception ex)
        {
            m_logger.LogError(ex, $"Failed to set '{COOKIE_NAME}' cookie");
        }
    }

    public async ValueTask UpdateUniqueUserIdFromServerAsync(CookieContainer cookieContainer, Uri requestUri)
    {
        try
        {
            if (cookieContainer == null || requestUri == null)
            {
                return;
            }

            string uniqueUserId = cookieContainer.GetCookies(requestUri)[COOKIE_NAME]?.Value;
            if (!IsValidUniqCookie(uniqueUserId))
            {
                return;
            }
            
            await m_syncSemaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                if (uniqueUserId == m_uniqueUserId)
                {
                    return;
                }

                m_uniqueUserId = uniqueUserId;
                await StoreUniqueUserIdAsync(m_uniqueUserId).ConfigureAwait(false);
            }
            finally
            {
                m_syncSemaphore.Release();
            }
        }
        catch (Exception ex)
        {
            m_logger.LogError(ex, "Failed to update unique user id from server");
        }
    }

    public bool IsValidUniqCookie(string cookie)
    {
        if (string.IsNullOrEmpty(cookie))
        {
            return false;
        }

        if (cookie.Length <= 8 || cookie.Length > 20)
        {
            return false;
        }

        foreach (char c in cookie)
        {
            if (c is < '0' or > '9')
            {
                return false;
            }
        }

        if (cookie.Length == 20 && !ulong.TryParse(cookie, NumberStyles.None, CultureInfo.InvariantCulture, out _))
        {
            return false;
        }

        return true;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static string GenerateUniqCookie(byte serviceId)
    {
        return GenerateUniqueValue(serviceId).ToString(CultureInfo.InvariantCulture);
    }
    
    public static ulong GenerateUniqueValue(byte serviceId)
    {
        ulong time = GetUnixTimeSeconds64(DateTime.UtcNow) - 1420070400;
        ulong count = (ulong)Interlocked.Increment(ref m_requestIdIncrement);
        return time | ((count & 33554431) << 32) | ((serviceId & 63UL) << 57);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static ulong GetUnixTimeSeconds64(DateTime sourceDate)
    {
        if (sourceDate < m_dateOrigin)
        {
            return 0;
        }

        return (ulong)(sourceDate - m_dateOrigin).TotalSeconds;
    }

    private ValueTask<string> GetStoredUniqueUserIdAsync()
    {
#if WINDOWS
        string uniqueUserId = GetRegistryValue(Registry.LocalMachine);
        if (IsValidUniqCookie(uniqueUserId))
        {
            if (GetRegistryValue(Registry.CurrentUser) != uniqueUserId)
            {
                SetRegistryValue(Registry.CurrentUser, uniqueUserId);
            }

            return ValueTask.FromResult(uniqueUserId);
        }

        uniqueUserId = GetRegistryValue(Registry.CurrentUser);
        if (IsValidUniqCookie(uniqueUserId))
        {
            SetRegistryValue(Registry.LocalMachine, uniqueUserId);
            return ValueTask.FromResult(uniqueUserId);
        }
#endif

        // Off Windows there is no registry: the identifier lives only as long as the process.
        return ValueTask.FromResult<string>(null);
    }

    private ValueTask StoreUniqueUserIdAsync(string uniqueUserId)
    {
#if WINDOWS
        SetRegistryValue(Registry.LocalMachine, uniqueUserId);
        SetRegistryValue(Registry.CurrentUser, uniqueUserId);
#endif
        return ValueTask.CompletedTask;
    }

    private string GetRegistryValue(RegistryKey root)
    {
        try
        {
            using RegistryKey key = root.OpenSubKey(REGISTRY_KEY_PATH);
            return key?.GetValue(REGISTRY_VALUE_NAME) as string;
        }
        catch (Exception ex)
        {
            m_logger.LogError(ex, $"Failed to read Finteza unique user identifier from '{root.Name}\\{REGISTRY_KEY_PATH}\\{REGISTRY_VALUE_NAME}'");
            return null;
        }
    }

    private void SetRegistryValue(RegistryKey root, string uniqueUserId)
    {
        try
        {
            using RegistryKey key = root.CreateSubKey(REGISTRY_KEY_PATH, true);
            key?.SetValue(REGISTRY_VALUE_NAME, uniqueUserId, RegistryValueKind.String);
        }
        catch (Exception ex)
        {
            m_logger.LogError(ex, $"Failed to store Finteza unique user identifier in '{root.Name}\\{REGISTRY_KEY_PATH}\\{REGISTRY_VALUE_NAME}'");
        }
    }

    #endregion
}
