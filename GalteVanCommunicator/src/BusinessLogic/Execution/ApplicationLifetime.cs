/*
 * Drives the application through startup, login, loading, logout and shutdown by calling the
 * injected services in a fixed order. On Windows, the registration calls Start on launch and Stop
 * when the main window closes. Start initializes application information and logging, then crash
 * and update handling. StartTail then initializes the remaining services and hands this instance
 * to the authentication service as its IAuthenticationEvents. The login, loaded and logout
 * callbacks start or reset per-user services, and long-running work goes to Jobs rather than being
 * awaited. StopAsync signals the shared stopping token, disposes services, waits a bounded time
 * for tracked jobs and disposes the log file provider last.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.ApplicationModel;
using GalteVan.Communicator.BusinessLogic.Logging;
using GalteVan.Communicator.BusinessLogic.NetworkClients;
using GalteVan.Communicator.BusinessLogic.Services;
using GalteVan.Communicator.MediaNetwork.Telephony;

namespace GalteVan.Communicator.BusinessLogic.Execution
{
    public class ApplicationLifetime : IAuthenticationEvents
    {
        private readonly IApplicationInformation m_applicationInformation;
        private readonly ApplicationAutoStartService m_applicationAutoStartService;
        private readonly UpdateMonitorService m_updateMonitorService;
        private readonly SystemNotificationService m_systemNotificationService;

        private readonly ILoggerFactory m_loggerFactory;
        private readonly LoggerFileProvider m_loggerFileProvider;
        private readonly LogFilesCleaner m_logFilesCleaner;
        private readonly ApplicationTokens m_applicationTokens;
        private readonly CrashService m_crashService;
        private readonly CryptoService m_cryptoService;
        private readonly SettingsService m_settingsService;
        private readonly ServerSettingsService m_serverSettingsService;
        private readonly AuthenticationService m_authenticationService;
        private readonly DeviceService m_deviceService;
        private readonly UserService m_userService;
        private readonly HistoryService m_historyService;
        private readonly UpdateService m_updateService;
        private readonly PhotoService m_photoService;
        private readonly Jobs m_jobs;
        private readonly ILogger m_logger;
        private readonly NotificationService m_notificationService;
        private readonly RingtoneService m_ringtoneService;
        private readonly EventsService m_eventsService;
        private readonly ChatService m_chatService;
        private readonly UnreadMessagesBadgeService m_unreadMessagesBadgeService;
        private readonly ChatStorageService m_chatStorageService;
        private readonly CallsService m_callsService;
        private readonly AttachmentService m_attachmentService;
        private readonly TelephonyProtocolManager m_telephonyProtocolManager;
        private readonly GalteVanHttpClient m_galteVanHttpClient;
        private readonly UrlSchemaService m_twxSchemaService;
        private readonly TelephonyCallService m_telephonyCallService;
        private readonly TranslateService m_translateService;
        private readonly CollectionLayoutMetricsService m_collectionLayoutMetricsService;

        public ApplicationLifetime(IApplicationInformation applicationInformation, ApplicationAutoStartService applicationAutoStartService,
            UpdateMonitorService updateMonitorService, SystemNotificationService systemNotificationService, ILoggerFactory loggerFactory,
            LoggerFileProvider loggerFileProvider, LogFilesCleaner logFilesCleaner, ApplicationTokens applicationTokens, 
            CrashService crashService, CryptoService cryptoService, SettingsService settingsService, 
            ServerSettingsService serverSettingsService, AuthenticationService authenticationService, DeviceService deviceService, 
            UserService userService, HistoryService historyService, UpdateService updateService,
            PhotoService photoService, RingtoneService ringtoneService, EventsService eventsService,
            ChatService chatService, UnreadMessagesBadgeService unreadMessagesBadgeService,  
            ChatStorageService chatStorageService, CallsService callsService, AttachmentService attachmentService, 
            NotificationService notificationService, TelephonyProtocolManager telephonyProtocolManager,
            GalteVanHttpClient galteVanHttpClient, UrlSchemaService twxSchemaService, TelephonyCallService telephonyCallService,
            TranslateService translateService, CollectionLayoutMetricsService collectionLayoutMetricsService, Jobs jobs)
        {
            m_applicationInformation = applicationInformation;
            m_applicationAutoStartService = applicationAutoStartService;
            m_updateMonitorService = updateMonitorService;
            m_systemNotificationService = systemNotificationService;
            m_loggerFactory = loggerFactory;
            m_loggerFileProvider = loggerFileProvider;
            m_logFilesCleaner = logFilesCleaner;
            m_applicationTokens = applicationTokens;
            m_crashService = crashService;
            m_cryptoService = cryptoService;
            m_settingsService = settingsService;
            m_serverSettingsService = serverSettingsService;
            m_authenticationService = authenticationService;
            m_deviceService = deviceService;
            m_userService = userService;
            m_historyService = historyService;
            m_updateService = updateService;
            m_photoService = photoService;
            m_jobs = jobs;
            m_logger = m_loggerFactory.CreateLogger<ApplicationLifetime>();
            m_ringtoneService = ringtoneService;
            m_eventsService = eventsService;
            m_chatService = chatService;
            m_unreadMessagesBadgeService = unreadMessagesBadgeService;
            m_chatStorageService = chatStorageService;
            m_callsService = callsService;
            m_attachmentService = attachmentService;
            m_notificationService = notificationService;
            m_telephonyProtocolManager = telephonyProtocolManager;
            m_galteVanHttpClient = galteVanHttpClient;
            m_twxSchemaService = twxSchemaService;
            m_telephonyCallService = telephonyCallService;
            m_translateService = translateService;
            m_collectionLayoutMetricsService = collectionLayoutMetricsService;
        }

        #region IAuthenticationEvents
        /// <summary>
        /// Returns a completed ValueTask at once. User initialization keeps running as a tracked
        /// job, so callers do not wait for it, and Jobs logs its failure instead of it surfacing
        /// here. The timing messages show milliseconds since the global stopwatch started.
        /// </summary>
        public ValueTask OnLoginAsync()
        {
            m_logger.LogInformation($"Login initialization started (from start: {GlobalStopwatch.Stopwatch.ElapsedMilliseconds})");

            m_jobs.Add("Users initialization", m_userService.InitializeAsync());
            m_photoService.OnLogin();

            m_logger.LogInformation($"Login initialization finished (from start: {GlobalStopwatch.Stopwatch.ElapsedMilliseconds})");

            return ValueTask.CompletedTask;
        }

        /// <summary>
        /// Every step runs inside one try block, so an exception from any synchronous step skips
        /// the steps after it and is only logged. Failures inside the added jobs are reported by
        /// Jobs instead. The events service is initialized before the history job reads the last
        /// event tid from it.
        /// </summary>
        public void OnLoaded()
        {
            try
            {
                m_logger.LogInformation($"OnLoaded started (from start: {GlobalStopwatch.Stopwatch.ElapsedMilliseconds})");
                m_eventsService.Initialize();
                m_unreadMessagesBadgeService.Initialize();
                m_jobs.Add("History initialization", StartHistoryServiceAsync());
                m_translateService.Initialize();
                m_historyService.OnLogin();
                m_jobs.Add("USB phone initialization", m_deviceService.OnLoginAsync());
                m_jobs.Add("ChatService.InitializeAsync", m_chatService.InitializeAsync());
                m_telephonyCallService.OnLogin();
                m_logger.LogInformation($"OnLoaded finished (from start: {GlobalStopwatch.Stopwatch.ElapsedMilliseconds})");
            }
            catch (Exception ex)
            {
                m_logger?.LogError(ex, "Failed on load in application lifetime");
            }
        }

        /// <summary>
        /// Disconnects telephony and awaits the device logout before the remaining services reset
        /// their per-user state. Unlike OnLoaded there is no try block, so an exception stops the
        /// sequence and reaches the caller.
        /// </summary>
        public async ValueTask OnLogoutAsync()
        {
            m_telephonyProtocolManager.Disconnect();
            await m_deviceService.OnLogoutAsync().ConfigureAwait(false);
            m_historyService.OnLogout();
            m_userService.OnLogout();
            m_eventsService.OnLogout();
            m_chatService.OnLogout();
            m_unreadMessagesBadgeService.Clear();
            m_callsService.OnLogout();
            m_attachmentService.OnLogout();
            m_telephonyCallService.OnLogout();
        }
        #endregion

        public void Start()
        {
            // An initialization failure is held here rather than thrown, so startup continues. The
            // error is logged only after the log file provider has been initialized with the same
            // application information object.
            Exception applicationInformationException = null;
            try
            {
                m_applicationInformation.Initialize();
            }
            catch (Exception ex)
            {
                applicationInformationException = ex;
            }

            m_loggerFileProvider.Initialize(m_applicationInformation);
            m_logger.LogInformation($"Started (from start: {GlobalStopwatch.Stopwatch.ElapsedMilliseconds})");

            if (applicationInformationException != null)
                m_logger.LogError(applicationInformationException, "Failed to initialize application information");

            m_crashService.Initialize(this);
            m_updateService.CheckUpdates(this);

            m_updateMonitorService.Start();

            // The HTTP client receives the build value read from application information even when
            // that initialization failed above.
            m_galteVanHttpClient.SetBuild(m_applicationInformation.Build);

            StartTail();

            LogAppData();
        }

        public void Stop()
        {
            // Blocks the caller for at most 3000 ms. If StopAsync has not finished by then, Wait
            // returns false, which is ignored, and the stop task keeps running. StopAsync is
            // called without a timeout here, so Jobs uses its 2000 ms default, which fits inside
            // this limit.
            StopAsync().Wait(3000);
        }

        /// <summary>
        /// Runs the rest of startup in order, with crypto and settings first. The authentication
        /// service receives this instance, which implements IAuthenticationEvents.
        /// </summary>
        private void StartTail()
        {
            m_cryptoService.Initialize();
            m_settingsService.Initialize();
            m_collectionLayoutMetricsService.Refresh();
            m_applicationAutoStartService.Initialize();
            m_twxSchemaService.Register();
            m_deviceService.Initialize();
            m_authenticationService.Initialize(this);
            m_ringtoneService.Initialize();
            // Task.Run moves the file cleanup onto the thread pool so startup does not wait for
            // it. Registering it with Jobs lets shutdown wait for it and logs its failure.
            m_jobs.Add("LogFilesCleaner.DeleteOldFiles", Task.Run(m_logFilesCleaner.DeleteOldFiles));
            m_jobs.Add("AttachmentService.InitializeAsync", m_attachmentService.InitializeAsync());

            m_logger.LogInformation($"Application initialized");
        }

        public async Task StopAsync(int? timeoutMs = null)
        {
            try
            {
                var sw = Stopwatch.StartNew();
                // On the UI thread, ForceYielding without a captured context makes the rest of the
                // method continue on a thread pool thread. As a result, Stop blocking the UI
                // thread with Wait does not block these continuations.
                if (MainThread.IsMainThread)
                    await Task.CompletedTask.ConfigureAwait(ConfigureAwaitOptions.ForceYielding);
                m_logger.LogInformation("Application stopping...");
                // The shared token is cancelled first so that work watching
                // ApplicationTokens.Stopping can begin ending before services are disposed and
                // jobs are awaited.
                m_applicationTokens.SetStopping();

                m_updateMonitorService.Dispose();
                m_systemNotificationService.Dispose();
                m_unreadMessagesBadgeService.Clear();

                m_photoService.Dispose();
                m_deviceService.Dispose();
                await m_ringtoneService.DisposeAsync().ConfigureAwait(false);
                m_settingsService.Dispose();

                // A null timeout uses the Jobs default of 2000 ms. Either way the wait only logs
                // unfinished jobs and never cancels them.
                if (timeoutMs != null)
                    await m_jobs.WaitStoppingAsync(timeoutMs.Value).ConfigureAwait(false);
                else
                    await m_jobs.WaitStoppingAsync().ConfigureAwait(false);

                sw.Stop();
                m_logger.LogInformation($"Stopped in {sw.ElapsedMilliseconds} ms");
                // Disposed last so the stop messages above are logged before it goes away. If any
                // earlier step throws, the catch logs the error and this dispose is skipped.
                m_loggerFileProvider.Dispose();
            }
            catch (Exception ex)
            {
                m_logger.LogError(ex, "Failed to stop application");
            }
        }

        /// <summary>
        /// Reads the newest event tid from the events service and starts history from it. It runs
        /// as a job added in OnLoaded, after EventsService.Initialize.
        /// </summary>
        private async Task StartHistoryServiceAsync()
        {
            long lastHistoryTid = await m_eventsService.GetLastEventTidAsync().ConfigureAwait(false);
            m_historyService.Start(lastHistoryTid);
        }

        /// <summary>
        /// Logs the GC settings as one line: entries A=1 and B=2 give "GC configuration: A=1, B=2."
        /// once the trailing ", " is cut. With no entries the line is just "GC configuration: ". A
        /// null value prints nothing after '='.
        /// </summary>
        private void LogAppData()
        {
            try
            {
                IReadOnlyDictionary<string, object> configParameters = GC.GetConfigurationVariables();
                StringBuilder sb = new StringBuilder();
                sb.Append("GC configuration: ");
                foreach (var kv in configParameters)
                {
                    sb.Append(kv.Key).Append('=').Append(kv.Value?.ToString()).Append(", ");
                }
                if (configParameters.Count > 0)
                {
                    sb.Length -= 2;
                    sb.Append('.');
                }
                m_logger.LogInformation(sb.ToString());
            }
            catch (Exception ex)
            {
                m_logger?.LogError(ex, "GC configuration: Failed to log");
                return;
            }
        }
    }
}
