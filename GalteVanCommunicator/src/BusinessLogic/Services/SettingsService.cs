/*
 * Keeps the application's settings in memory and persists two of them under the app data
 * directory: common settings as JSON through SafeFileService and authentication settings as bytes
 * encrypted by CryptoService. Initialize must run before any property is read; it loads the common
 * settings (or fresh defaults), then the authentication settings, then applies per-build
 * adjustments. Setters replace the in-memory object at once and hand an asynchronous save to Jobs;
 * each file has its own single-slot semaphore so writes to it never overlap, and a wait for that
 * slot is abandoned once the application's Stopping token fires. Server settings are held in
 * memory only.
 */
using System;
using System.Security.Cryptography;
using System.Text.Json.Serialization.Metadata;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.BusinessLogic.Converters.Json;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Helpers;
using GalteVan.Communicator.BusinessLogic.Models.Settings;
using GalteVan.Communicator.Controls.Settings;

namespace GalteVan.Communicator.BusinessLogic.Services
{
    public class SettingsService:IDisposable
    {
        #region Fields

        private const string FILE_NAME_AUTH="user.dat";
        private const string FILE_NAME_COMMON="config.dat";

        private readonly IApplicationInformation m_applicationInformation;
        private readonly ApplicationTokens m_applicationTokens;
        private readonly CryptoService m_cryptoService;
        private readonly Jobs m_jobs;
        private readonly ILogger m_logger;
        private readonly SafeFileService m_safeFileService;
        private readonly string m_authenticationSettingsFilePath;
        private readonly string m_commonSettingsFilePath;
        /// <summary>
        /// Guards only the read-modify-replace of m_commonSettings in UpdateCommonSettings; the
        /// save reads the field without taking this lock.
        /// </summary>
        private readonly object m_commonSettingsMutex;
        /// <summary>
        /// Count 1 with maximum 1 makes concurrent saves of the same file queue one behind another
        /// instead of interleaving writes.
        /// </summary>
        private readonly SemaphoreSlim m_saveAuthenticationSemaphore;
        private readonly SemaphoreSlim m_saveCommonSettingsSemaphore;
        /// <summary>
        /// Stays at its default until Initialize, and is reset to default by
        /// ClearAuthenticationSettingsAsync or when the file cannot be loaded.
        /// </summary>
        private AuthenticationSettings m_authenticationSettings;
        private CommonSettings m_commonSettings;
        /// <summary>
        /// Set only through SetServerSettings and never written to disk.
        /// </summary>
        private ServerSettings m_serverSettings;

        #endregion // Fields

        #region Constructors

        public SettingsService(IApplicationInformation applicationInformation, ApplicationTokens applicationTokens, CryptoService cryptoService,
            Jobs jobs, SafeFileService safeFileService, ILogger<SettingsService> logger)
        {
            m_applicationInformation=applicationInformation;
            m_saveAuthenticationSemaphore=new SemaphoreSlim(1, 1);
            m_saveCommonSettingsSemaphore=new SemaphoreSlim(1, 1);
            m_applicationTokens=applicationTokens;
            m_cryptoService=cryptoService;
            m_jobs=jobs;
            m_safeFileService=safeFileService;
            m_logger=logger;
            m_authenticationSettingsFilePath=System.IO.Path.Combine(DirectoryHelper.AppDataDirectory, FILE_NAME_AUTH);
            m_commonSettingsFilePath=System.IO.Path.Combine(DirectoryHelper.AppDataDirectory, FILE_NAME_COMMON);
            m_commonSettingsMutex=new object();
        }

        #endregion // Constructors

        #region Properties

        /// <summary>
        /// These section properties dereference m_commonSettings, so reading them before Initialize
        /// throws a NullReferenceException.
        /// </summary>
        public ApplicationSettings ApplicationSettings => m_commonSettings.Application;

        public AudioSettings AudioSettings => m_commonSettings.Audio;

        public AuthenticationSettings AuthenticationSettings => m_authenticationSettings;

        public ContactListSettings ContactListSettings => m_commonSettings.ContactList;

        public ServerSettings ServerSettings => m_serverSettings;

        public EventsSettings EventsSettings => m_commonSettings.Events;

        #endregion // Properties

        #region Events

        /// <summary>
        /// Raised after a successful common settings write, on whichever thread finished that
        /// write, because the awaits use ConfigureAwait(false).
        /// </summary>
        public event Action CommonSettingsUpdated;

        #endregion // Events

        #region Methods

        public void Initialize()
        {
            // A null result, such as on a first run, is replaced below by defaults with every
            // section created, so later section access never meets a null section.
            m_commonSettings=m_safeFileService.Deserialize(m_commonSettingsFilePath, AppJsonSerializerContext.Default.CommonSettings);
            if(m_commonSettings is null)
                m_commonSettings=new CommonSettings{Application=new ApplicationSettings(), Audio=new AudioSettings(), Events=new EventsSettings(), ContactList=new ContactListSettings()};

            m_authenticationSettings=LoadAuthenticationSettings();

            // Runs after both loads because it compares the stored build with the current one and
            // may queue a save through UpdateCommonSettings.
            UpdateSettingsIfNeeded();

            m_logger?.LogInformation("Initialized settings");
        }

        public Task ClearAuthenticationSettingsAsync()
        {
            // Unlike SaveAuthenticationSettings, the save task is returned for the caller to await
            // instead of being queued on Jobs.
            m_authenticationSettings=default;
            return SaveAuthenticationSettingsAsync(m_authenticationSettings);
        }

        public Task ClearAuthenticationCookieAsync()
        {
            // The with expression copies every other field and empties only the cookie.
            m_authenticationSettings=m_authenticationSettings with {AuthCookie=""};
            return SaveAuthenticationSettingsAsync(m_authenticationSettings);
        }

        public void SaveAuthenticationSettings(AuthenticationSettings authenticationSettings)
        {
            m_authenticationSettings=authenticationSettings;
            // The in-memory value is replaced first so readers see it immediately; the async
            // method has already started when its task is handed to Jobs.
            m_jobs.Add("Saving auth settings", SaveAuthenticationSettingsAsync(authenticationSettings));
        }

        public void SaveAuthenticationSettings(AuthenticationSettingsViewModel viewModel)
        {
            // Only the host comes from the view model; all other authentication fields are copied
            // from the current settings.
            var authSettings=AuthenticationSettings with
            {
                GaltevanHost=viewModel.GaltevanHost,
            };
            SaveAuthenticationSettings(authSettings);
        }

        public void UpdateCommonSettings(Func<CommonSettings, CommonSettings> updater)
        {
            // A null updater changes nothing and queues no save.
            if(updater is null)
                return;

            lock(m_commonSettingsMutex)
            {
                try
                {
                    // If the updater throws, the previous settings stay in place and the error is
                    // logged, yet the save below still runs.
                    m_commonSettings=updater(m_commonSettings);
                }
                catch(Exception ex)
                {
                    m_logger?.LogError(ex, "Failed to update common settings");
                }
            }

            // Queued outside the lock; the save serializes whatever m_commonSettings holds when it
            // runs, so a later update may be what reaches the file.
            m_jobs.Add("Saving common settings", SaveCommonSettingsAsync());
        }

        public void SetServerSettings(ServerSettings serverSettings)
        {
            m_serverSettings=serverSettings;
        }

        public void Dispose()
        {
            try
            {
                m_saveAuthenticationSemaphore.Dispose();
                m_saveCommonSettingsSemaphore.Dispose();
            }
            catch(Exception ex)
            {
                m_logger?.LogError(ex, "Failed to dispose settings service");
            }
        }

        private async Task SaveAuthenticationSettingsAsync(AuthenticationSettings authenticationSettings)
        {
            // Tracks whether the slot was acquired so the finally block releases only what was
            // taken; a cancelled wait must not release.
            var isSemaphoreEntered=false;
            try
            {
                try
                {
                    // When shutdown cancels the wait, the method returns quietly and nothing is
                    // written.
                    await m_saveAuthenticationSemaphore.WaitAsync(m_applicationTokens.Stopping).ConfigureAwait(false);
                    isSemaphoreEntered=true;
                }
                catch(OperationCanceledException)
                {
                    return;
                }

                var plainBytes=authenticationSettings.ToBytes();
                // A null result signals encryption failure; it is logged and the existing file is
                // left untouched.
                var encryptedBytes=m_cryptoService.Encrypt(plainBytes, PaddingMode.PKCS7);
                if(encryptedBytes is null)
                {
                    m_logger?.LogError("Failed to save user.dat");
                    return;
                }

                // CancellationToken.None means a write that has begun is not cut short by
                // shutdown; a false result is simply not logged as success.
                var result=await m_safeFileService.WriteBytesAsync(m_authenticationSettingsFilePath, encryptedBytes, CancellationToken.None).ConfigureAwait(false);
                if(result)
                    m_logger?.LogInformation("Saved authentication settings");
            }
            catch(Exception ex)
            {
                m_logger?.LogError(ex, "Failed to save user.dat");
            }
            finally
            {
                if(isSemaphoreEntered)
                    m_saveAuthenticationSemaphore.Release();
            }
        }

        private async Task SaveCommonSettingsAsync()
        {
            var isSemaphoreEntered=false;
            try
            {
                try
                {
                    await m_saveCommonSettingsSemaphore.WaitAsync(m_applicationTokens.Stopping).ConfigureAwait(false);
                    isSemaphoreEntered=true;
                }
                catch(OperationCanceledException)
                {
                    return;
                }

                // Serializes the current field rather than a snapshot taken at queue time, and
                // this write can be cancelled by Stopping.
                await m_safeFileService.SerializeAsync(m_commonSettingsFilePath, m_commonSettings, AppJsonSerializerContext.Formatted.CommonSettings, m_applicationTokens.Stopping).ConfigureAwait(false);
                m_logger?.LogInformation("Saved common settings");
                CommonSettingsUpdated?.Invoke();
            }
            catch(Exception ex)
            {
                m_logger?.LogError(ex, "Failed to save common settings");
            }
            finally
            {
                if(isSemaphoreEntered)
                    m_saveCommonSettingsSemaphore.Release();
            }
        }

        /// <summary>
        /// Обновляет настройки за счет ручного их обновления при смене версии
        /// </summary>
        private void UpdateSettingsIfNeeded()
        {
            try
            {
                // Any difference triggers the update, whether the stored build is older or newer
                // than the running one.
                if(m_commonSettings.Application.Build!=m_applicationInformation.Build)
                {
                    // The audio conditions read settings.Application.Build, the stored build
                    // before replacement. Stored build 10188 forces all three audio flags on;
                    // 10190 keeps the first two as stored and forces UseWasapi on; 10195 or later
                    // leaves Audio unchanged. The build is always set to the current one.
                    UpdateCommonSettings(settings => settings with
                    {
                        Application=settings.Application with
                        {
                            Build=m_applicationInformation.Build,
                        },
                        Audio= settings.Application.Build>10194L
                            ? settings.Audio
                            : settings.Audio with
                        {
                            UsePhoneSharedMode=settings.Application.Build<=10188L || settings.Audio.UsePhoneSharedMode,
                            UseDeepNoiseSuppression=settings.Application.Build<=10188L || settings.Audio.UseDeepNoiseSuppression,
                            UseWasapi=settings.Application.Build<=10194L || settings.Audio.UseWasapi,
                        },
                    });
                }
            }
            catch(Exception ex)
            {
                m_logger?.LogError(ex, "Failed to update settings on initialization");
            }
        }

        private AuthenticationSettings LoadAuthenticationSettings()
        {
            try
            {
                // ReadBytes is given a validator that decrypts the candidate bytes, and returns
                // null when no valid data is found.
                var authEncryptedData=m_safeFileService.ReadBytes(m_authenticationSettingsFilePath, IsAuthenticationSettingsEncryptedDataValid);
                if(authEncryptedData is null)
                {
                    // A missing file is the normal first-run case and is not logged; only a file
                    // that exists but cannot be read is reported.
                    if(System.IO.File.Exists(path: m_authenticationSettingsFilePath))
                        m_logger?.LogError(message: "Failed to load user.dat");

                    return default;
                }

                // The data is decrypted again here because the validator keeps only whether
                // decryption succeeded, not its output.
                var authPlainData=m_cryptoService.Decrypt(authEncryptedData, PaddingMode.PKCS7);
                if(authPlainData is null)
                {
                    m_logger?.LogError("Failed to load user.dat");
                    return default;
                }

                return AuthenticationSettings.FromBytes(authPlainData);
            }
            catch(Exception ex)
            {
                m_logger?.LogError(ex, "Failed to load user.dat");
                return default;
            }
        }

        private bool IsAuthenticationSettingsEncryptedDataValid(byte[] authEncryptedData)
        {
            // Accepts any bytes that decrypt without failure; whether they parse as settings is
            // not checked here.
            var authPlainData=m_cryptoService.Decrypt(authEncryptedData, PaddingMode.PKCS7);
            return authPlainData is not null;
        }

        #endregion // Methods
    }
}
