using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Threading.Tasks;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Models;
using GalteVan.Communicator.BusinessLogic.Models.Settings;
using GalteVan.Communicator.BusinessLogic.NetworkClients;
using GalteVan.Communicator.MediaNetwork.Telephony;

namespace GalteVan.Communicator.BusinessLogic.Services;

/// <summary>
///     Provides authentication operations for the Galtevan communicator, including login,
///     session management, logout, and third-party authentication callbacks.
/// </summary>
public class AuthenticationService
{
    /// <summary>
    /// Name of the server cookie that holds the session token; it is looked up after login and set
    /// again on restored sessions.
    /// </summary>
    private const string AUTHENTICATION_COOKIE_NAME = "LLT";

    private readonly IApplicationInformation m_applicationInformation;
    private readonly ApplicationTokens m_applicationTokens;
    private readonly GalteVanHttpClient m_galteVanHttpClient;
    private readonly Jobs m_jobs;
    private readonly SettingsService m_settingsService;
    private readonly UserService m_userService;
    private readonly TelephonyProtocolManager m_telephonyProtocolManager;
    private readonly TelephonyCallHandlerService m_callHandlerService;
    private readonly TelephonyVoicePacketHandlerService m_voicePacketHandlerService;
    private readonly TelephonyMessageHandlerService m_telephonyMessageHandler;
    private readonly ILogger<AuthenticationService> m_logger;

    private bool m_isAuthenticated;
    private bool m_isAuthenticating;
    private IAuthenticationEvents m_authenticationEvents;
    /// <summary>
    /// Completed exactly once, at the end of TryAuthenticateAsync, so IsAuthenticatedAsync waits
    /// until the automatic attempt has finished.
    /// </summary>
    private readonly TaskCompletionSource m_authenticationTaskCompletionSource;

    /// <summary>
    ///     Initializes a new instance of the <see cref="AuthenticationService"/> class.
    /// </summary>
    /// <param name="applicationInformation">Provides information about the application version and build.</param>
    /// <param name="applicationTokens">Cancellation tokens for the application lifecycle.</param>
    /// <param name="galteVanHttpClient">HTTP client used for authentication requests to the Galtevan server.</param>
    /// <param name="jobs">Background task scheduler for non-critical operations.</param>
    /// <param name="settingsService">Service for persisting and retrieving application settings.</param>
    /// <param name="userService">Service for managing the current user identity.</param>
    /// <param name="telephonyProtocolManager">Manager for establishing and maintaining telephony protocol connections.</param>
    /// <param name="callHandlerService">Service that handles incoming telephony call events.</param>
    /// <param name="voicePacketHandlerService">Service that routes incoming voice packets to the appropriate call.</param>
    /// <param name="telephonyMessageHandler">Service that processes telephony protocol messages.</param>
    /// <param name="logger">The logger instance used for recording authentication events and errors.</param>
    public AuthenticationService(IApplicationInformation applicationInformation,
                                 ApplicationTokens applicationTokens,
                                 GalteVanHttpClient galteVanHttpClient,
                                 Jobs jobs,
                                 SettingsService settingsService,
                                 UserService userService,
                                 TelephonyProtocolManager telephonyProtocolManager,
                                 TelephonyCallHandlerService callHandlerService,
                                 TelephonyVoicePacketHandlerService voicePacketHandlerService,
                                 TelephonyMessageHandlerService telephonyMessageHandler,
                                 ILogger<AuthenticationService> logger)
    {
        m_applicationInformation = applicationInformation;
        m_applicationTokens = applicationTokens;
        m_galteVanHttpClient = galteVanHttpClient;
        m_jobs = jobs;
        m_settingsService = settingsService;
        m_userService = userService;
        m_telephonyProtocolManager = telephonyProtocolManager;
        m_callHandlerService = callHandlerService;
        m_voicePacketHandlerService = voicePacketHandlerService;
        m_telephonyMessageHandler = telephonyMessageHandler;
        m_logger = logger;

        m_authenticationTaskCompletionSource = new TaskCompletionSource();
    }

    /// <summary>
    ///     Initializes the authentication service and kicks off an automatic authentication attempt
    ///     from stored credentials.
    /// </summary>
    /// <param name="authenticationEvents">Callback events for login and logout notifications.</param>
    public void Initialize(IAuthenticationEvents authenticationEvents)
    {
        m_authenticationEvents = authenticationEvents;
        // Runs as a background job, so Initialize returns before the stored-credential check is
        // done.
        m_jobs.Add("AuthenticationService.Initialize", TryAuthenticateAsync());
    }

    /// <summary>
    ///     Authenticates the user with the specified Galtevan server using username and password.
    /// </summary>
    /// <param name="host">The host address of the Galtevan server.</param>
    /// <param name="username">The login username or email address.</param>
    /// <param name="password">The user's password.</param>
    /// <param name="otp">Optional one-time password for 2FA.</param>
    /// <returns>A task that returns an <see cref="AuthenticationResult"/> indicating whether the login was successful.</returns>
    public async Task<AuthenticationResult> AuthenticateAsync(string host, string username, string password, string otp = null)
    {
        try
        {
            // An empty password returns at once without a server request; m_isAuthenticating is
            // still reset in finally.
            if (!string.IsNullOrEmpty(password))
            {
                m_isAuthenticating = true;

                ActionResult<LoginResult> authenticationResult = await m_galteVanHttpClient.AuthenticateAsync(username, password, m_applicationTokens.Stopping, otp).ConfigureAwait(false);
                if (!authenticationResult.IsSuccess)
                    return new AuthenticationResult(false, authenticationResult.ShortMessage, null, 0, false, false, null, null);

                switch (authenticationResult.Result.StatusCode)
                {
                    case System.Net.HttpStatusCode.OK:
                    {
                        // A 200 response without the cookie counts as a failure, because the
                        // session could not be restored later without it.
                        string authenticationCookie = authenticationResult.Result.Cookies.FirstOrDefault(c => c.Name == AUTHENTICATION_COOKIE_NAME)?.Value;
                        if (string.IsNullOrEmpty(authenticationCookie))
                        {
                            m_logger?.LogError("Failed to extract LLT from cookies: " + string.Join(",", authenticationResult.Result?.Cookies?.Select(c => c.Name)));
                            return new AuthenticationResult(false, "Can't get LLT from cookie", null, 0, false, false, null, null);
                        }

                        // Server settings are stored before ProcessAuthenticationAsync runs, so
                        // OnLoginAsync listeners already see them.
                        m_settingsService.SetServerSettings(new ServerSettings
                        {
                            Company = authenticationResult.Result.Company,
                            LanguageId = authenticationResult.Result.LanguageId,
                            Modules = authenticationResult.Result.Modules,
                            ModulesEdit = authenticationResult.Result.ModulesEdit,
                            SrvBuild = authenticationResult.Result.SrvBuild,
                            Tabs = authenticationResult.Result.Tabs,
                            TelephonyBuild = authenticationResult.Result.TelephonyBuild,
                            TranslateEnabled = authenticationResult.Result.TranslateEnabled,
                            UploadMax = authenticationResult.Result.UploadMax
                        });

                        m_logger?.LogInformation("Logged in to GalteVan server");

                        return await ProcessAuthenticationAsync(host, authenticationCookie, authenticationResult.Result.UserId).ConfigureAwait(false);
                    }

                    case System.Net.HttpStatusCode.Unauthorized:
                    {
                        LoginTwoFactorAuthentication twoFactorAuth = authenticationResult.Result.TwoFactorAuthentication;

                        // A 401 with two-factor flags is a partial success: the caller must prompt
                        // for an OTP or activate 2FA, and only the activation case gets a URL.
                        if ( twoFactorAuth is { RequiredActivate: true } || twoFactorAuth is { RequiredOtp: true })
                        {
                            // With RequiredOtp, a missing otp means the first step, and a given
                            // otp means the code was rejected.
                            m_logger?.LogInformation(twoFactorAuth.RequiredActivate ? "2FA activation is required" : string.IsNullOrEmpty(otp) ? "Login requires OTP" : "OTP verification failed");
                            return new AuthenticationResult(false,
                                                            authenticationResult.Result.Error,
                                                            null,
                                                            0,
                                                            !twoFactorAuth.RequiredActivate,
                                                            twoFactorAuth.RequiredActivate,
                                                            authenticationResult.Result.Localization?.Otp,
                                                            twoFactorAuth.RequiredActivate ? twoFactorAuth.Url : null);
                        }

                        // A 401 without two-factor flags is a plain failure; the server's error
                        // text is used when there is any.
                        return new AuthenticationResult(false, string.IsNullOrWhiteSpace(authenticationResult.Result.Error) ? "Authentication failed" : authenticationResult.Result.Error, null, 0, false, false, null, null);
                    }

                    default:
                    {
                        m_logger?.LogError($"Unexpected status code: {authenticationResult.Result.StatusCode}, {authenticationResult.FullMessage}");
                        return new AuthenticationResult(false, "Authentication failed", null, 0, false, false, null, null);
                    }
                }
            }
            else
            {
                return new AuthenticationResult(false, "Password is required", null, 0, false, false, null, null);
            }
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, "Failed to authenticate");
            return new AuthenticationResult(false, ex.Message, null, 0, false, false, null, null);
        }
        finally
        {
            // Reset on every exit path, including exceptions and the early returns before the flag
            // was set.
            m_isAuthenticating = false;
        }
    }

    /// <summary>
    ///     Processes a successful authentication, saves the auth cookie, marks the user as authenticated,
    ///     notifies listeners, and begins the telephony connection.
    /// </summary>
    /// <param name="host">The Galtevan server host address.</param>
    /// <param name="authCookie">The LLT authentication cookie value.</param>
    /// <param name="userId">The authenticated user's ID.</param>
    /// <returns>An <see cref="AuthenticationResult"/> representing the authentication outcome.</returns>
    public async Task<AuthenticationResult> ProcessAuthenticationAsync(string host, string authCookie, long userId)
    {
        try
        {
            m_logger?.LogInformation($"ProcessAuthenticationAsync started (from start: {GlobalStopwatch.Stopwatch.ElapsedMilliseconds}) started");

            // The cookie must be set before the login events so that requests from listeners are
            // authenticated.
            m_galteVanHttpClient.SetAuthenticationCookie(AUTHENTICATION_COOKIE_NAME, authCookie);

            m_userService.CurrentUserId = userId;
            // Set before OnLoginAsync, so listeners see IsAuthenticated as true.
            m_isAuthenticated = true;
            m_isAuthenticating = false;

            if (m_authenticationEvents != null)
                await m_authenticationEvents.OnLoginAsync().ConfigureAwait(false);

            // The telephony connection runs as a background job, so login completes without
            // waiting for it.
            m_jobs.Add("Telephony connection", ConnectToTelephonyAsync(host));
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, "Failed to process authentication");
            // If OnLoginAsync throws, the state stays marked authenticated, but the result reports
            // failure and telephony is not started.
            return new AuthenticationResult(false, ex.Message, null, 0, false, false, null, null);
        }

        m_logger?.LogInformation($"Authenticated (from start: {GlobalStopwatch.Stopwatch.ElapsedMilliseconds})");
        return new AuthenticationResult(true, null, authCookie, userId, false, false, null, null);
    }

    /// <summary>
    ///     Determines whether the user is currently authenticated.
    /// </summary>
    /// <returns><c>true</c> if the user is authenticated; otherwise, <c>false</c>.</returns>
    public bool IsAuthenticated()
    {
        return m_isAuthenticated;
    }

    /// <summary>
    ///     Determines whether the authentication process is currently in progress.
    /// </summary>
    /// <returns><c>true</c> if authentication is in progress; otherwise, <c>false</c>.</returns>
    public bool IsAuthenticating()
    {
        return m_isAuthenticating;
    }

    /// <summary>
    ///     Asynchronously determines whether the user is currently authenticated.
    /// </summary>
    /// <returns>A task that returns <c>true</c> if the user is authenticated; otherwise, <c>false</c>.</returns>
    public async Task<bool> IsAuthenticatedAsync()
    {
        await m_authenticationTaskCompletionSource.Task.ConfigureAwait(false);
        return m_isAuthenticated;
    }

    /// <summary>
    ///     Logs the current user out of the Galtevan server, clears authentication settings,
    ///     and notifies listeners of the logout event.
    /// </summary>
    public async Task LogOutAsync()
    {
        m_isAuthenticated = false;
        m_isAuthenticating = false;

        // The server logout runs as a background job, so local state is cleared even if the
        // request fails or hangs.
        m_jobs.Add("Logout", m_galteVanHttpClient.LogoutAsync());

        // Clears all stored authentication settings, whereas ResetAuthenticatedSessionAsync clears
        // only the cookie so the login details stay filled in.
        await m_settingsService.ClearAuthenticationSettingsAsync().ConfigureAwait(false);

        if (m_authenticationEvents != null)
            await m_authenticationEvents.OnLogoutAsync();
    }

    /// <summary>
    ///     Resets authenticated session by clearing authentication cookie, marking user as logged out,
    ///     and notifying listeners of the logout event.
    /// </summary>
    public async Task ResetAuthenticatedSessionAsync()
    {
        m_isAuthenticated = false;
        m_isAuthenticating = false;

        m_jobs.Add("Logout", m_galteVanHttpClient.LogoutAsync());

        await m_settingsService.ClearAuthenticationCookieAsync().ConfigureAwait(false);

        if (m_authenticationEvents != null)
            await m_authenticationEvents.OnLogoutAsync();
    }

    /// <summary>
    ///     Attempts automatic re-authentication using stored credentials from application settings.
    /// </summary>
    private async Task TryAuthenticateAsync()
    {
        try
        {
            AuthenticationSettings settings = m_settingsService.AuthenticationSettings;
            if (string.IsNullOrWhiteSpace(settings.GaltevanHost))
                return;

            if (string.IsNullOrWhiteSpace(settings.Login))
                return;

            // The session is restored only when both a cookie and a positive user ID are stored;
            // otherwise it stays unauthenticated and the user must log in.
            if (!string.IsNullOrWhiteSpace(settings.AuthCookie) && settings.UserId > 0)
            {
                // The host must be set before the restored cookie is used, since no login request
                // has set it in this run.
                m_galteVanHttpClient.SetHost(settings.GaltevanHost);
                await ProcessAuthenticationAsync(settings.GaltevanHost, settings.AuthCookie, settings.UserId).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, "Failed to try authenticate");
        }
        finally
        {
            // Runs even on an early return or an exception, so IsAuthenticatedAsync never waits
            // forever; a second call would throw, because SetResult is allowed only once.
            m_authenticationTaskCompletionSource.SetResult();
        }
    }

    /// <summary>
    ///     Initiates the telephony protocol connection to the Galtevan server.
    /// </summary>
    /// <param name="galtevanHost">Host address of the Galtevan server.</param>
    private Task ConnectToTelephonyAsync(string galtevanHost)
    {
        if (string.IsNullOrWhiteSpace(galtevanHost))
            return Task.CompletedTask;

        galtevanHost = galtevanHost.Trim();

        return m_telephonyProtocolManager.ConnectAsync(galtevanHost,
                                                       m_userService.CurrentUserId,
                                                       (ushort)m_applicationInformation.Build,
                                                       m_callHandlerService,
                                                       m_voicePacketHandlerService,
                                                       m_telephonyMessageHandler,
                                                       m_applicationTokens.Stopping);
    }
}
