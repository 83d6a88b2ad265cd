using Microsoft.Extensions.Logging;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Logging;

namespace GalteVan.Communicator.Pages
{
    /// <summary>
    /// The login page.
    /// </summary>
    public partial class LoginPage : ContentPage, IDisposable
    {
        private readonly ILogReader m_logReader;
        private readonly Jobs m_jobs;
        private readonly LoginPageViewModel m_loginPageViewModel;
        private readonly ILogger<LoginPage> m_logger;

        /// <summary>
        /// Initializes a new instance of the <see cref="LoginPage"/> class.
        /// </summary>
        /// <param name="logReader">Provides access to log entries.</param>
        /// <param name="jobs">The contract for managing the execution of background jobs.</param>
        /// <param name="loginPageViewModel">The login page view model.</param>
        /// <param name="logger">The logger.</param>
        public LoginPage
        (
            ILogReader logReader,
            Jobs jobs,
            LoginPageViewModel loginPageViewModel,
            ILogger<LoginPage> logger
        )
        {
            m_logReader = logReader;
            m_jobs = jobs;
            m_loginPageViewModel = loginPageViewModel;
            m_logger = logger;
            // Set before InitializeComponent so the XAML bindings resolve against the view model
            // on first load.
            BindingContext = m_loginPageViewModel;

            InitializeComponent();

            m_loginPageViewModel.OtpFocusRequested += OnOtpFocusRequested;
            Loaded += OnPageLoaded;
        }

        /// <summary>
        /// Handles the Loaded event for the page. Sets focus to the appropriate login field based on the
        /// current authentication state.
        /// </summary>
        /// <param name="sender">The source of the Loaded event.</param>
        /// <param name="e">The event data associated with the Loaded event.</param>
        private void OnPageLoaded(object? sender, EventArgs e)
        {
            try
            {
                // With no host entered, focus is left as is. With every field filled, no field
                // takes focus.
                if (!string.IsNullOrWhiteSpace(m_loginPageViewModel.GaltevanHost))
                {
                    if (string.IsNullOrWhiteSpace(m_loginPageViewModel.Login))
                    {
                        loginEntry.Focus();
                    }
                    else if (string.IsNullOrWhiteSpace(m_loginPageViewModel.Password))
                    {
                        passwordEntry.Focus();
                    }
                }
            }
            catch (Exception ex)
            {
                m_logger.LogError(ex, "Failed on login page loaded");
            }
        }

        ///<inheritdoc/>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Runs as a tracked background job so the appearing event does not wait on
            // initialization.
            m_jobs.Add("Login page initialization", m_loginPageViewModel.InitializeAsync());
        }

        /// <inheritdoc/>
        public void Dispose()
        {
            // Unsubscribes so the view model, which may outlive the page, no longer keeps it
            // alive.
            m_loginPageViewModel.OtpFocusRequested -= OnOtpFocusRequested;
            // Clears any half-finished OTP or two-factor state so a later login does not resume
            // it.
            m_loginPageViewModel.ResetAuthenticationFlow();
        }

        /// <summary>
        /// Handles the OtpFocusRequested event from the view model.
        /// </summary>
        private void OnOtpFocusRequested(object? sender, EventArgs e)
        {
            // Dispatched to the UI thread because the view model may raise this event from another
            // thread. Focus is applied only while an OTP is still required, since the state can
            // change before the dispatched action runs.
            Dispatcher.Dispatch(() =>
            {
                if (m_loginPageViewModel.IsOtpRequired)
                {
                    // During two-factor activation the OTP entry sits in a hidden block and only
                    // the verification view is visible, so focus goes to that view's input.
                    View otpElement = m_loginPageViewModel.IsTwoFactorActivationRequired ? otpView.OtpInput : otpEntry;
                    otpElement.Focus();
                }
            });
        }
    }
}
