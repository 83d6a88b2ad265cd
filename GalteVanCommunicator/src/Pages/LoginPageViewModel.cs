/*
 * Drives the login screen: it loads the saved host, login, password, avatar and greeting from
 * settings, checks and normalizes input, and runs each sign-in attempt as a background job handed
 * to Jobs. A successful result clears the password, saves settings in a separate job and opens the
 * main page. A two-factor answer switches the view into an OTP prompt, and may add activation data
 * taken from an otpauth URI and drawn as a QR code. Editing the login, password or host resets
 * that prompt and increments m_authenticationVersion; async work captures the counter and drops
 * its outcome if it changed meanwhile. m_isConnecting gates Connect and Cancel so a second attempt
 * can't start while one is running.
 */
using System.ComponentModel;
using System;
using System.IO;
using System.Windows.Input;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using QRCoder;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Models;
using GalteVan.Communicator.BusinessLogic.Models.Settings;
using GalteVan.Communicator.BusinessLogic.NetworkClients;
using System.Web;
using GalteVan.Communicator.BusinessLogic.Services;
using GalteVan.Communicator.BusinessLogic.Helpers;
using GalteVan.Communicator.Controls.Menu;
using Microsoft.Maui.Devices;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;


namespace GalteVan.Communicator.Pages
{
    /// <summary>
    /// Every settable property raises PropertyChanged only when the value actually changes. Login,
    /// Password and GaltevanHost also reset the two-factor state, and IsOtpRequired and Otp also
    /// refresh ConnectCommand.
    /// </summary>
    public class LoginPageViewModel : INotifyPropertyChanged
    {
        private const string DEFAULT_OTP_LABEL = "One-time password";
        /// <summary>
        /// Wanted QR code edge in device-independent units; the real size is rounded to whole
        /// pixels per module and stored in OtpQrCodeSize.
        /// </summary>
        private const double OtpQrCodeTargetSize = 150;

        private readonly AuthenticationService m_authenticationService;
        private readonly UserService m_userService;
        private readonly PhotoService m_photoService;
        private readonly SettingsService m_settingsService;
        private readonly GalteVanHttpClient m_galteVanHttpClient;
        private readonly PageNavigator m_pageNavigator;
        private readonly ILogger<LoginPageViewModel> m_logger;
        private bool m_isPassword;
        private bool m_isRecovered;
        private ImageSource? m_avatar;
        private string m_avatarTitle;
        private string? m_login;
        private string? m_password;
        private string? m_galtevanHost;
        private string? m_errorMessage;
        private bool m_rememberMe;
        private bool m_isOtpRequired;
        private bool m_isConnecting;
        private string? m_otp;
        private string m_otpLabel;
        private string? m_activationUrl;
        private string? m_otpSecret;
        private ImageSource? m_otpQrCode;
        /// <summary>
        /// Incremented by every ResetTwoFactorChallenge. Async work compares a captured copy with
        /// this field to tell whether the challenge it belonged to is still current.
        /// </summary>
        private int m_authenticationVersion;
        /// <summary>
        /// Screen density used for the last QR rendering, so the image is rebuilt only when the URL
        /// or density changes.
        /// </summary>
        private double m_otpQrCodeDensity;
        private double m_otpQrCodeSize;

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Raised when the OTP entry should take keyboard focus.
        /// </summary>
        public event EventHandler? OtpFocusRequested;

        public LoginPageViewModel(
            Jobs                       jobs,
            IApplicationInformation    applicationInformation,
            AuthenticationService      authenticationService,
            UserService                userService,
            PhotoService               photoService,
            SettingsService            settingsService,
            GalteVanHttpClient          galteVanHttpClient,
            LoginPageMenuViewModel     menuModel,
            PageNavigator              pageNavigator,
            ILogger<LoginPageViewModel> logger)
        {
            Jobs = jobs;

            m_authenticationService   = authenticationService;
            m_userService             = userService;
            m_photoService            = photoService;
            m_settingsService         = settingsService;
            m_galteVanHttpClient       = galteVanHttpClient;
            m_logger                  = logger;
            m_isPassword              = true;
            m_otpLabel                = DEFAULT_OTP_LABEL;

            MenuModel       = menuModel;
            m_pageNavigator = pageNavigator;

            // Connect is enabled only when no attempt is running and, during an OTP prompt, the
            // normalized code is exactly six characters long.
            ConnectCommand = new Command(OnConnectCommand, () => !m_isConnecting && (!IsOtpRequired || Otp?.Length == 6));
            // Cancelling the OTP prompt is blocked while a request is in flight, since the reset
            // would invalidate its result halfway.
            CancelOtpCommand = new Command(ResetTwoFactorChallenge, () => !m_isConnecting);
            // The async work starts immediately and its task is handed to Jobs under a readable
            // label.
            OpenAuthenticatorCommand = new Command(
                () => Jobs.Add("Open authenticator", OpenAuthenticatorAsync()));
            CopyOtpSecretCommand = new Command(
                () => Jobs.Add("Copy authenticator key", CopyOtpSecretAsync()));
            SwitchIsPasswordCommand = new Command(OnSwitchIsPasswordCommand);
            SwitchRememberMeCommand = new Command(OnSwitchRememberMeCommand);
            OpenJournalsCommand     = new Command(OnOpenJournalsCommand);
            OpenSiteCommand         = new Command(OnOpenSiteCommand);
            PasswordChangedCommand  = new Command<string>(OnPasswordChanged);

            CopyrightDateString = "© " + applicationInformation.CopyrightDateString + ",";
        }

        public bool IsPassword
        {
            get => m_isPassword;
            set
            {
                if (m_isPassword != value)
                {
                    m_isPassword = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsPassword)));
                }
            }
        }

        public bool IsRecovered
        {
            get => m_isRecovered;
            set
            {
                if (m_isRecovered != value)
                {
                    m_isRecovered = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsRecovered)));
                }
            }
        }

        public Jobs                    Jobs                    { get; private init; }
        public Command                 ConnectCommand          { get; private init; }
        public Command                 CancelOtpCommand        { get; private init; }
        public ICommand                OpenAuthenticatorCommand { get; private init; }
        public ICommand                CopyOtpSecretCommand    { get; private init; }
        public string                  CopyrightDateString     { get; }
        public ICommand                SwitchIsPasswordCommand { get; private init; }
        public ICommand                SwitchRememberMeCommand { get; private init; }
        public ICommand                OpenJournalsCommand     { get; private init; }
        public ICommand                OpenSiteCommand         { get; private init; }
        public Command<string>         PasswordChangedCommand  { get; private init; }

        public ImageSource? Avatar
        {
            get => m_avatar;
            set
            {
                if (!ReferenceEquals(m_avatar, value))
                {
                    m_avatar = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Avatar)));
                }
            }
        }

        public string AvatarTitle
        {
            get => m_avatarTitle;
            set
            {
                if (m_avatarTitle != value)
                {
                    m_avatarTitle = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AvatarTitle)));
                }
            }
        }

        public string? Login
        {
            get => m_login;
            set
            {
                if (m_login != value)
                {
                    // The reset runs before the new value is stored: an OTP prompt belongs to the
                    // credentials that produced it, and the version bump makes any in-flight
                    // response stale.
                    ResetTwoFactorChallenge();
                    m_login = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Login)));
                }
            }
        }

        public string? Password
        {
            get => m_password;
            set
            {
                if (m_password != value)
                {
                    ResetTwoFactorChallenge();
                    m_password = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Password)));
                }
            }
        }

        public string? GaltevanHost
        {
            get => m_galtevanHost;
            set
            {
                if (m_galtevanHost != value)
                {
                    ResetTwoFactorChallenge();
                    m_galtevanHost = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(GaltevanHost)));
                }
            }
        }

        public string? ErrorMessage
        {
            get => m_errorMessage;
            set
            {
                if (m_errorMessage != value)
                {
                    m_errorMessage = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ErrorMessage)));
                }
            }
        }

        public bool RememberMe
        {
            get => m_rememberMe;
            set
            {
                if (m_rememberMe != value)
                {
                    m_rememberMe = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RememberMe)));
                }
            }
        }

        public bool IsOtpRequired
        {
            get => m_isOtpRequired;
            set
            {
                if (m_isOtpRequired != value)
                {
                    m_isOtpRequired = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsOtpRequired)));
                    ConnectCommand.ChangeCanExecute();
                }
            }
        }

        public string? Otp
        {
            get => m_otp;
            set
            {
                // The change notice fires even when the stored code is unchanged if the incoming
                // text differed from its normalized form, so the bound entry is rewritten with the
                // normalized text.
                var normalizedOtp = OtpCode.Normalize(value);
                if (m_otp != normalizedOtp || value != normalizedOtp)
                {
                    m_otp = normalizedOtp;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Otp)));
                    ConnectCommand.ChangeCanExecute();
                }
            }
        }

        public string OtpLabel
        {
            get => m_otpLabel;
            set
            {
                if (m_otpLabel != value)
                {
                    m_otpLabel = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(OtpLabel)));
                }
            }
        }

        /// <summary>
        /// Derived from the activation URL, which only SetOtpActivation assigns.
        /// </summary>
        public bool IsTwoFactorActivationRequired => m_activationUrl != null;
        public string? OtpSecret => m_otpSecret;
        public ImageSource? OtpQrCode => m_otpQrCode;

        public double OtpQrCodeSize
        {
            get => m_otpQrCodeSize;
            set
            {
                if (m_otpQrCodeSize != value)
                {
                    m_otpQrCodeSize = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(OtpQrCodeSize)));
                }
            }
        }

        public LoginPageMenuViewModel MenuModel { get; }

        /// <summary>
        /// Skipped during an OTP prompt or a running attempt, because the setters below would reset
        /// the challenge and wipe the prompt.
        /// </summary>
        public async Task InitializeAsync()
        {
            if (IsOtpRequired || m_isConnecting) return;

            try
            {
                if (!string.IsNullOrEmpty(m_settingsService.AuthenticationSettings.GaltevanHost))
                    GaltevanHost = m_settingsService.AuthenticationSettings.GaltevanHost;

                if (!string.IsNullOrEmpty(m_settingsService.AuthenticationSettings.Login))
                    Login = m_settingsService.AuthenticationSettings.Login;

                // A stored password exists only when Remember me was on at the last successful
                // login, so both flags are restored with it.
                if (!string.IsNullOrEmpty(m_settingsService.AuthenticationSettings.Password))
                {
                    Password = m_settingsService.AuthenticationSettings.Password;
                    RememberMe = true;
                    IsRecovered = true;
                }

                // PhotoId 0, which the attempt-saving path writes, also passes this check and is
                // looked up in the cache.
                if (m_settingsService.AuthenticationSettings.PhotoId >= 0)
                {
                    var avatarData = await m_photoService.GetCachedPhotoAsync(m_settingsService.AuthenticationSettings.PhotoId);
                    if (avatarData is { Length: > 0 })
                        Avatar = ImageSource.FromStream(() => new MemoryStream(avatarData, writable: false));
                }

                // Falls back to the bundled image through ImageSource's implicit conversion from a
                // file name.
                if (Avatar == null)
                    Avatar = "login_default_avatar.svg";

                if (!string.IsNullOrWhiteSpace(m_settingsService.AuthenticationSettings.Name))
                {
                    var avatarTitle = m_settingsService.AuthenticationSettings.Name.Trim();
                    // The greeting uses only the first word: "first second" gives "first". After
                    // Trim, IndexOf returns -1 or a positive index, never 0, so a one-word name is
                    // kept whole.
                    var firstNameEnd = avatarTitle.IndexOf(' ');
                    if (firstNameEnd > 0)
                        avatarTitle = avatarTitle[..firstNameEnd];

                    AvatarTitle = $"Welcome back, {avatarTitle}";
                }
                else
                {
                    AvatarTitle = "Log in to your GalteVan account";
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged; whatever values were already applied stay on the page.
                m_logger.LogError(ex, "Failed to initialize login page");
            }
        }

        private void OnConnectCommand()
        {
            // Re-checked here so a direct invocation can't start a second attempt while one is
            // running.
            if (!ConnectCommand.CanExecute(null))
                return;

            // The flag is set and both commands refreshed synchronously, before the job starts, so
            // buttons disable at once.
            m_isConnecting = true;
            ConnectCommand.ChangeCanExecute();
            CancelOtpCommand.ChangeCanExecute();
            Jobs.Add("OnConnectCommandAsync", OnConnectCommandAsync());
        }

        private async Task OnConnectCommandAsync()
        {
            try
            {
                // If trimming changes the host, its setter resets the challenge, so the mode and
                // version below are read afterwards.
                GaltevanHost = TrimHostName(GaltevanHost);

                if (!ValidateInputs())
                    return;

                // Captured before the await so the result is judged against the state that sent
                // the request.
                var isOtpRequest = IsOtpRequired;
                var authenticationVersion = m_authenticationVersion;

                m_galteVanHttpClient.SetHost(GaltevanHost!);

                // A changed host or login is saved before the request. That save blanks the stored
                // password and cookie.
                if (m_settingsService.AuthenticationSettings.Login != Login ||
                    m_settingsService.AuthenticationSettings.GaltevanHost != GaltevanHost)
                {
                    SaveAuthenticationAttemptSettings();
                }

                var authenticationResult = await m_authenticationService.AuthenticateAsync(
                    GaltevanHost!,
                    Login!,
                    Password!,
                    isOtpRequest ? Otp : null);

                // An edit or cancel during the request bumped the version; the stale result is
                // dropped, and the finally block still re-enables the commands.
                if (authenticationVersion != m_authenticationVersion)
                    return;

                // Success needs a non-empty cookie and a positive user id, not just the success
                // flag.
                if (authenticationResult.IsSuccess && !string.IsNullOrEmpty(authenticationResult.AuthCookie) && authenticationResult.UserId > 0)
                {
                    // Read before ResetAuthenticationFlow clears the field; an empty string means
                    // the password isn't remembered.
                    var password = RememberMe ? Password! : "";
                    ResetAuthenticationFlow();
                    Jobs.Add(
                        nameof(LoginPageViewModel) + "." + nameof(LoginPageViewModel.UpdateSettingsAsync),
                        UpdateSettingsAsync(authenticationResult.AuthCookie!, authenticationResult.UserId, password));

                    m_pageNavigator.OpenMainPage();
                    return;
                }
                // Both a plain OTP request and a first-time activation lead to the OTP prompt.
                if (authenticationResult.IsOtpRequired || authenticationResult.IsTwoFactorActivationRequired)
                {
                    ProcessOtpRequired(authenticationResult, isOtpRequest);
                }
                else
                {
                    ResetTwoFactorChallenge();
                    ErrorMessage = authenticationResult.Error ?? "Authentication failed";
                }
                // Reached on every non-success outcome, so the stored password, cookie, name and
                // photo are blanked after any failed or OTP-pending attempt.
                SaveAuthenticationAttemptSettings();
            }
            catch (Exception ex)
            {
                m_logger.LogError(ex, "Failed to login");
                // The exception text is shown to the user as it is.
                ErrorMessage = ex.Message;
            }
            finally
            {
                // Runs on every path, including validation failures and stale results, so the
                // commands never stay disabled.
                m_isConnecting = false;
                ConnectCommand.ChangeCanExecute();
                CancelOtpCommand.ChangeCanExecute();
            }
        }

        /// <summary>
        /// Runs as a job after navigation. Host, login and RememberMe are read when the save
        /// happens, not when the job was queued.
        /// </summary>
        private async Task UpdateSettingsAsync(string authCookie, long userId, string password)
        {
            // The continuation may run off the UI thread because of ConfigureAwait(false).
            await m_userService.InitializeAsync().ConfigureAwait(false);
            var userInfo = m_userService.GetCurrentUser();

            // Missing user info saves an empty name and PhotoId 0. The cookie is kept only when
            // Remember me is on.
            m_settingsService.SaveAuthenticationSettings(
                new AuthenticationSettings()
                {
                    GaltevanHost = GaltevanHost!,
                    Login       = Login!,
                    Password    = password,
                    Name        = userInfo?.Name ?? "",
                    PhotoId     = userInfo?.PhotoId ?? 0,
                    UserId      = userId,
                    AuthCookie  = RememberMe ? authCookie : ""
                });
        }

        /// <summary>
        /// Clears the previous message, then reports only the first missing field: host, then
        /// login, then password. A whitespace-only host counts as missing, but a whitespace login
        /// or password doesn't.
        /// </summary>
        private bool ValidateInputs()
        {
            ErrorMessage = null;

            if (string.IsNullOrWhiteSpace(GaltevanHost))
            {
                ErrorMessage = "Host name is required";
                return false;
            }

            if (string.IsNullOrEmpty(Login))
            {
                ErrorMessage = "Username is required";
                return false;
            }

            if (string.IsNullOrEmpty(Password))
            {
                ErrorMessage = "Password is required";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes the password field directly and raises the notice itself, so the setter's
        /// challenge reset doesn't run twice. The page ends with the password masked and not marked
        /// as recovered.
        /// </summary>
        public void ResetAuthenticationFlow()
        {
            if (m_password != null)
            {
                m_password = null;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Password)));
            }

            ResetTwoFactorChallenge();
            IsRecovered = false;
            IsPassword = true;
        }

        private void ProcessOtpRequired(AuthenticationResult authenticationResult, bool isOtpRequest)
        {
            // Bad activation data ends the prompt with an error instead of showing an OTP field
            // the user couldn't set up.
            if (!TryPrepareOtpActivation(authenticationResult))
            {
                ResetTwoFactorChallenge();
                ErrorMessage = "Unable to read 2FA activation data. Please try logging in again.";
                return;
            }

            Otp              = "";
            OtpLabel         = string.IsNullOrWhiteSpace(authenticationResult.OtpLabel)
                ? DEFAULT_OTP_LABEL
                : authenticationResult.OtpLabel;
            IsOtpRequired    = true;
            // An error is shown only when this request already carried a code. The first prompt
            // appears without one, and a rejected code shows the server's text or a default.
            ErrorMessage     = isOtpRequest ? authenticationResult.Error ?? "OTP verification failed" : null;

            // During first-time activation, focus isn't forced until a code has been tried,
            // leaving the user free to scan or copy the key first.
            if (!IsTwoFactorActivationRequired || isOtpRequest)
                OtpFocusRequested?.Invoke(this, EventArgs.Empty);
        }

        private bool TryPrepareOtpActivation(AuthenticationResult result)
        {
            if (!result.IsTwoFactorActivationRequired)
            {
                SetOtpActivation(null, null, null);
                return true;
            }

            try
            {
                if (!Uri.TryCreate(result.ActivationUrl, UriKind.Absolute, out var activationUri) ||
                    activationUri.Scheme != "otpauth" ||
                    activationUri.Host != "totp")
                {
                    return false;
                }

                var queryParameters = HttpUtility.ParseQueryString(activationUri.Query);
                var secrets = queryParameters.GetValues("secret");
                if (secrets is not { Length: 1 } || string.IsNullOrWhiteSpace(secrets[0]))
                    return false;

                var density = DeviceDisplay.Current.MainDisplayInfo.Density;
                // The same URL on the same display keeps the existing QR image, so a repeated OTP
                // answer doesn't redraw it.
                if (m_activationUrl == result.ActivationUrl && Math.Abs(m_otpQrCodeDensity - density) < 0.001)
                {
                    return true;
                }

                using var qrGenerator = new QRCodeGenerator();
                using var qrData = qrGenerator.CreateQrCode(
                    result.ActivationUrl,
                    QRCodeGenerator.ECCLevel.M);
                var moduleCount = qrData.ModuleMatrix.Count;
                // Example: density 2 and 41 modules give floor(150·2/41) = 7 pixels per module and
                // a size of 41·7/2 = 143.5 units. At density 1 with 61 modules the floor gives 2,
                // which is raised to the minimum of 3, so the size is 183, above the target.
                var pixelsPerModule = Math.Max(3, (int)Math.Floor(OtpQrCodeTargetSize * density / moduleCount));
                OtpQrCodeSize = moduleCount * pixelsPerModule / density;
                using var qrCode = new PngByteQRCode(qrData);
                var png = qrCode.GetGraphic(pixelsPerModule, drawQuietZones: true);
                // Recorded only after a successful render, so a failed attempt is retried next
                // time.
                m_otpQrCodeDensity = density;

                SetOtpActivation(
                    result.ActivationUrl,
                    secrets[0],
                    ImageSource.FromStream(() => new MemoryStream(png, writable: false)));
                return true;
            }
            catch (Exception ex)
            {
                // Any failure in parsing or rendering is logged and reported as unreadable
                // activation data.
                m_logger?.LogError(ex, "Failed to prepare otp activation");
                return false;
            }
        }

        private void SetOtpActivation(string? url, string? secret, ImageSource? qrCode)
        {
            // An unchanged URL keeps the current secret and QR image and raises no notices.
            if (m_activationUrl == url)
                return;

            var wasRequired = IsTwoFactorActivationRequired;
            m_activationUrl = url;
            m_otpSecret = secret;
            m_otpQrCode = qrCode;

            // The activation flag is announced only when it flips; the secret and QR code are
            // always announced after a change.
            if (wasRequired != IsTwoFactorActivationRequired)
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsTwoFactorActivationRequired)));

            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(OtpSecret)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(OtpQrCode)));
        }

        /// <summary>
        /// Hands the otpauth URI to the system launcher so an installed authenticator can take it.
        /// </summary>
        private async Task OpenAuthenticatorAsync()
        {
            if (m_activationUrl == null) return;
            var authenticationVersion = m_authenticationVersion;

            try
            {
                if (await Launcher.Default.OpenAsync(new Uri(m_activationUrl)))
                    return;
            }
            catch (Exception)
            {
            }

            // A false result and a thrown exception both lead here. The error is shown only if the
            // challenge hasn't been reset meanwhile.
            if (authenticationVersion == m_authenticationVersion)
                ErrorMessage = "Unable to open an authenticator. Scan the QR code or enter the key manually.";
        }

        /// <summary>
        /// Copies the raw secret for manual entry into an authenticator.
        /// </summary>
        private async Task CopyOtpSecretAsync()
        {
            if (m_otpSecret == null) return;
            var authenticationVersion = m_authenticationVersion;

            try
            {
                await Clipboard.Default.SetTextAsync(m_otpSecret);
            }
            catch (Exception)
            {
                // The message is dropped if the challenge was reset while the copy was running.
                if (authenticationVersion == m_authenticationVersion)
                    ErrorMessage = "Unable to copy the key. Enter it manually or scan the QR code.";
            }
        }

        /// <summary>
        /// Keeps only the host and login of the last attempt and blanks the cookie, password, name
        /// and photo id.
        /// </summary>
        private void SaveAuthenticationAttemptSettings()
        {
            m_settingsService.SaveAuthenticationSettings(
                new AuthenticationSettings
                {
                    GaltevanHost = GaltevanHost!,
                    AuthCookie = "",
                    Login = Login!,
                    Password = "",
                    Name = "",
                    PhotoId = 0
                });
        }

        private void ResetTwoFactorChallenge()
        {
            // The version is bumped first so any running request or authenticator task sees its
            // challenge as stale.
            m_authenticationVersion++;
            SetOtpActivation(null, null, null);
            // Clearing the code and the OTP flag also refreshes ConnectCommand through their
            // setters.
            Otp = "";
            OtpLabel = DEFAULT_OTP_LABEL;
            IsOtpRequired = false;
            ErrorMessage = null;
        }

        private string? TrimHostName(string? hostName)
        {
            if (string.IsNullOrEmpty(hostName))
                return "";

            hostName = hostName.ToLower().Trim('/', ' ');

            if (hostName.StartsWith("https://"))
                return hostName[8..];
            else if (hostName.StartsWith("http://"))
                return hostName[7..];

            return hostName;
        }

        private void OnSwitchIsPasswordCommand()
        {
            IsPassword = !IsPassword;
        }

        private void OnSwitchRememberMeCommand()
        {
            RememberMe = !RememberMe;
        }

        private void OnOpenJournalsCommand()
        {
        }

        private void OnOpenSiteCommand()
        {
            // The browser launch task is tracked through Jobs like the other async actions.
            Jobs.Add("Open www.quasavo.net", Browser.Default.OpenAsync("https://www.quasavo.net/"));
        }

        /// <summary>
        /// Clearing the password box means the entry no longer holds the remembered password, so
        /// the recovered flag is dropped. Other edits leave it as it is.
        /// </summary>
        private void OnPasswordChanged(string password)
        {
            if (password == "")
                IsRecovered = false;
        }
    }
}
