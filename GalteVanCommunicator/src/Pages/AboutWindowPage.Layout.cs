/*
 * Builds an About window whose labels, update button and link labels are all bound to a view model
 * that reports the build and drives an update check. When the window becomes visible, the view
 * model subscribes to the update service's download event, resets to the up-to-date state and
 * queues CheckUpdateAsync as a job. That check either waits for a running download, finds an
 * already downloaded package, or starts a download whose progress callbacks set the state. An
 * interlocked flag lets only one check run at a time, and a second flag replays a download
 * notification that arrived mid-check. Pressing Update hands the stored package paths and build to
 * the update service.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Controls;
using System;

namespace GalteVan.Communicator.Pages;

public partial class AboutWindowPage : WindowPage
{
	public AboutWindowPage()
	{
		// TwoWay, so a visibility change made on either the page or the view model reaches the
		// other.
		this.SetBinding(IsVisibleProperty, new Binding(nameof(AboutWindowPageViewModel.IsVisible), BindingMode.TwoWay));

		var buildLabel = new Label();
		// The build label and the up-to-date label share IsShownUpToDate, and the new-build label
		// and Update button share IsShownUpdateLink. At most one of the three IsShown flags is
		// true for a given UpdateState, so each row shows only one set of content.
		buildLabel.SetBinding(VisualElement.IsVisibleProperty, nameof(AboutWindowPageViewModel.IsShownUpToDate));
		buildLabel.SetBinding(Label.TextProperty, nameof(AboutWindowPageViewModel.BuildText));

		var newBuildLabel = new Label();
		newBuildLabel.SetBinding(VisualElement.IsVisibleProperty, nameof(AboutWindowPageViewModel.IsShownUpdateLink));
		newBuildLabel.SetBinding(Label.TextProperty, nameof(AboutWindowPageViewModel.UpdateText));

		var upToDateLabel = new Label { Text = "up to date" };
		upToDateLabel.SetBinding(VisualElement.IsVisibleProperty, nameof(AboutWindowPageViewModel.IsShownUpToDate));

		var updateButton = new Button { Text = "Update" };
		updateButton.SetBinding(VisualElement.IsVisibleProperty, nameof(AboutWindowPageViewModel.IsShownUpdateLink));
		updateButton.SetBinding(Button.CommandProperty, nameof(AboutWindowPageViewModel.UpdateLink));

		var checkingLabel = new Label();
		checkingLabel.SetBinding(VisualElement.IsVisibleProperty, nameof(AboutWindowPageViewModel.IsShownCheckingUpdate));
		// The checking label reuses UpdateText, so it shows both the loading... progress and the
		// Failed to update message, because failures are reported in the Checking state.
		checkingLabel.SetBinding(Label.TextProperty, nameof(AboutWindowPageViewModel.UpdateText));

		var copyrightLabel = new Label();
		copyrightLabel.SetBinding(Label.TextProperty, nameof(AboutWindowPageViewModel.CopyrightDateString));

		Content = new VerticalStackLayout
		{
			Padding = 20,
			Spacing = 8,
			Children =
			{
				new HorizontalStackLayout { Spacing = 6, Children = { buildLabel, newBuildLabel } },
				new HorizontalStackLayout { Spacing = 6, Children = { upToDateLabel, updateButton, checkingLabel } },
				CreateLink("Website", "https://www.vendor.example/"),
				CreateLink("Documentation", "https://www.vendor.example/docs"),
				CreateLink("Support", "https://www.vendor.example/support"),
				CreateLink("Forum", "https://www.vendor.example/forum"),
				CreateLink("News", "https://www.vendor.example/news"),
				CreateLink("Contacts", "https://www.vendor.example/contacts"),
				copyrightLabel,
				CreateLink("www.vendor.example", "https://www.vendor.example/")
			}
		};
	}

	/// <summary>
	/// The URL travels as the tap's CommandParameter, and the command is bound to OpenLink, so a
	/// tap reaches the view model only when it is the label's binding context.
	/// </summary>
	private static Label CreateLink(string text, string url)
	{
		var link = new Label { Text = text, TextDecorations = TextDecorations.Underline };
		var tap = new TapGestureRecognizer { CommandParameter = url };
		tap.SetBinding(TapGestureRecognizer.CommandProperty, nameof(AboutWindowPageViewModel.OpenLink));
		link.GestureRecognizers.Add(tap);
		return link;
	}
}

public class AboutWindowPageViewModel : GalteVan.Communicator.Controls.ModalWindows.ModalWindowViewModel
{
	private readonly GalteVan.Communicator.BusinessLogic.Execution.IApplicationInformation m_applicationInformation;
	private readonly GalteVan.Communicator.BusinessLogic.Execution.ApplicationTokens m_applicationTokens;
	private readonly GalteVan.Communicator.BusinessLogic.Execution.Jobs m_jobs;
    private readonly GalteVan.Communicator.BusinessLogic.Services.UpdateService m_updateService;
    private AboutPageUpdateState m_updateState;
	private string m_updateText;
	/// <summary>
	/// Holds 0 or 1 and is swapped with Interlocked.Exchange; it is 1 while a CheckUpdateAsync run
	/// owns the check.
	/// </summary>
	private int m_checkingUpdatesFlag;
	/// <summary>
	/// Set to 1 by OnUpdateDownloaded; if it is still 1 when a check finishes, that check replays
	/// the notification, so an event that arrives while the busy flag is held is not lost.
	/// </summary>
	private int m_refreshDownloadedUpdateFlag;
    /// <summary>
    /// These three are written together by CheckDownloadedPackages: the found paths and build on
    /// success, or null, null and -1 on failure.
    /// </summary>
    private string? m_packagesPath;
    private string? m_updatesPath;
    private int m_lastDownloadedBuild;

    public AboutWindowPageViewModel(GalteVan.Communicator.BusinessLogic.Execution.ApplicationTokens applicationTokens,
		GalteVan.Communicator.BusinessLogic.Execution.IApplicationInformation applicationInformation,
		GalteVan.Communicator.BusinessLogic.Execution.Jobs jobs,
		GalteVan.Communicator.BusinessLogic.Services.UpdateService updateService,
		Microsoft.Extensions.Logging.ILogger<AboutWindowPageViewModel> logger)
		: base(logger)
	{
		this.Version = $"version {applicationInformation.Version} build {applicationInformation.Build}";
		this.BuildText = $"build {applicationInformation.Build}";
		this.CopyrightDateString = "© " + applicationInformation.CopyrightDateString + " QuasaVo Ltd";

		this.OpenLink = new Microsoft.Maui.Controls.Command<string>(this.OnOpenLink);
		this.UpdateLink = new Microsoft.Maui.Controls.Command(this.OnUpdateLink);

		this.m_applicationTokens = applicationTokens;
		this.m_applicationInformation = applicationInformation;
		this.m_jobs = jobs;
        this.m_updateService = updateService;
        this.m_updateText = "";
		this.m_checkingUpdatesFlag = 0;
	}

	#region public properties

	public string CopyrightDateString { get; }
	public string BuildText { get; }
	public string Version { get; }
	public Microsoft.Maui.Controls.Command<string> OpenLink { get; }
	public Microsoft.Maui.Controls.Command UpdateLink { get; }

	/// <summary>
	/// Raises only the three derived IsShown flags, which are what the page binds to.
	/// </summary>
	public AboutPageUpdateState UpdateState
	{
		get { return this.m_updateState; }
		set
		{
			if (this.m_updateState != value)
			{
				this.m_updateState = value;
				RaisePropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("IsShownCheckingUpdate"));
				RaisePropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("IsShownUpdateLink"));
				RaisePropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("IsShownUpToDate"));
			}
		}
	}

    public bool IsShownCheckingUpdate => this.m_updateState == AboutPageUpdateState.Checking;

    public bool IsShownUpdateLink => this.m_updateState == AboutPageUpdateState.Update;

    public bool IsShownUpToDate => this.m_updateState == AboutPageUpdateState.None;

    public string UpdateText
	{
		get { return this.m_updateText; }
		private set
		{
			if (this.m_updateText != value)
			{
				this.m_updateText = value;
				RaisePropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("UpdateText"));
			}
		}
	}

	#endregion

	/// <summary>
	/// The subscription follows visibility, so a hidden page stops receiving download events. Each
	/// time the page becomes visible, the state resets to None and a fresh check is queued, which
	/// may start a download.
	/// </summary>
	protected override void OnIsVisibleChanged(bool isVisible)
	{
		base.OnIsVisibleChanged(isVisible);
        if (isVisible)
            this.m_updateService.UpdateDownloaded += OnUpdateDownloaded;
        else
            this.m_updateService.UpdateDownloaded -= OnUpdateDownloaded;
        if (isVisible)
        {
            SetUpdateState(AboutPageUpdateState.None, "");
            this.m_jobs.Add("Update in about page", CheckUpdateAsync());
        }
	}

	private void OnUpdateDownloaded()
	{
        if (!this.IsVisible || this.m_applicationTokens.Stopping.IsCancellationRequested)
            return;

        // The flag is raised before queuing. If a check is already running, the queued call
        // returns at its busy test, and the running check's finally block sees the flag and calls
        // this method again.
        System.Threading.Interlocked.Exchange(ref this.m_refreshDownloadedUpdateFlag, 1);
        this.m_jobs.Add("Refresh update in about page", CheckUpdateAsync(false));
	}

	private void OnOpenLink(string? link)
	{
		Microsoft.Maui.ApplicationModel.Browser.Default.OpenAsync(link);
	}

	/// <summary>
	/// Each guard reports its failure through the Checking state, so the message appears in the
	/// checking label. The value -1 is what CheckDownloadedPackages stores when nothing was found.
	/// </summary>
	private void OnUpdateLink()
	{
        if (string.IsNullOrWhiteSpace(this.m_packagesPath))
        {
            Logger?.LogError("Failed to update. Packages path is empty");
            SetUpdateState(AboutPageUpdateState.Checking, "Failed to update");
            return;
        }
        if (string.IsNullOrWhiteSpace(this.m_updatesPath))
        {
            Logger?.LogError("Failed to update. Updates path is empty");
            SetUpdateState(AboutPageUpdateState.Checking, "Failed to update");
            return;
        }
        if (this.m_lastDownloadedBuild < 0)
        {
            Logger?.LogError($"Failed to update. Last downloaded build is {this.m_lastDownloadedBuild}");
            SetUpdateState(AboutPageUpdateState.Checking, "Failed to update");
            return;
        }

        this.m_updateService.RunUpdates(this.m_packagesPath, this.m_updatesPath, this.m_lastDownloadedBuild);
	}

	private async System.Threading.Tasks.Task CheckUpdateAsync(bool downloadIfMissing = true)
	{
		// On the UI thread, this forces a yield to the thread pool, so the service calls and the
		// polling loop below don't run on the UI thread.
		if (Microsoft.Maui.ApplicationModel.MainThread.IsMainThread)
			await System.Threading.Tasks.Task.CompletedTask.ConfigureAwait(System.Threading.Tasks.ConfigureAwaitOptions.ForceYielding);

		// Exchange returns the previous value: 0 means this call now owns the check, and 1 means
		// another run holds it, so this call leaves without touching the flag.
		if (System.Threading.Interlocked.Exchange(ref this.m_checkingUpdatesFlag, 1) != 0)
			return;

		try
		{
			// Cleared because this run is about to read the current download state itself; only
			// notifications arriving after this point need replaying.
			System.Threading.Interlocked.Exchange(ref this.m_refreshDownloadedUpdateFlag, 0);
            if (this.m_updateService.IsDownloading)
            {
                SetUpdateState(AboutPageUpdateState.Checking, "loading...");
                await WaitForDownloadingAsync().ConfigureAwait(false);
                return;
            }

            if (CheckDownloadedPackages())
            {
                ShowUpdateLink();
                return;
            }

            // The replay after a download event passes false, so a missing package just shows up
            // to date instead of starting another download.
            if (!downloadIfMissing)
            {
                SetUpdateState(AboutPageUpdateState.None, "");
                return;
            }

            // On false, the page shows loading... and polls until IsDownloading clears; on true,
            // the state is left as the OnDownloadStateChanged callbacks set it.
            if (!await this.m_updateService.DownloadUpdatesAsync(OnDownloadStateChanged).ConfigureAwait(false))
            {
                SetUpdateState(AboutPageUpdateState.Checking, "loading...");
                await WaitForDownloadingAsync().ConfigureAwait(false);
            }
        }
		finally
		{
			// Released before the replay so that the replayed CheckUpdateAsync can take the busy
			// flag itself.
			System.Threading.Interlocked.Exchange(ref this.m_checkingUpdatesFlag, 0);
            if (System.Threading.Interlocked.Exchange(ref this.m_refreshDownloadedUpdateFlag, 0) != 0)
                OnUpdateDownloaded();
        }
	}

    private async System.Threading.Tasks.Task WaitForDownloadingAsync()
	{
		try
		{
            // Polls every 200 ms. Cancelling the Stopping token ends the delay with
            // TaskCanceledException, which is an OperationCanceledException, so the method returns
            // without changing the state.
            while (this.m_updateService.IsDownloading && !this.m_applicationTokens.Stopping.IsCancellationRequested)
                await System.Threading.Tasks.Task.Delay(200, this.m_applicationTokens.Stopping).ConfigureAwait(false);
		}
        catch (OperationCanceledException)
		{
			return;
		}
		catch (Exception ex)
		{
            Logger?.LogWarning(ex, "Failed to wait updates downloading in About page");
            SetUpdateState(AboutPageUpdateState.None, "");
            return;
        }

        // Reached when downloading has finished, or when stopping was requested between polls; in
        // that case SetUpdateState drops the call anyway.
        if (CheckDownloadedPackages())
            ShowUpdateLink();
        else
            SetUpdateState(AboutPageUpdateState.None, "");
    }

    /// <summary>
    /// Stores the service's findings so that ShowUpdateLink and OnUpdateLink use the same build and
    /// paths. A failed check clears them, so a stale build can't be installed.
    /// </summary>
    private bool CheckDownloadedPackages()
	{
        if (this.m_updateService.CheckDownloadedPackages(out var packagesPath, out var updatesPath, out var downloadedBuild))
        {
            this.m_packagesPath = packagesPath;
            this.m_updatesPath = updatesPath;
            this.m_lastDownloadedBuild = downloadedBuild;
            return true;
        }

        this.m_packagesPath = null;
        this.m_updatesPath = null;
        this.m_lastDownloadedBuild = -1;
        return false;
	}

	/// <summary>
	/// Downloaded re-reads what is on disk instead of trusting the event, and shows either the link
	/// or up to date. An unmatched state value leaves the display unchanged.
	/// </summary>
	private void OnDownloadStateChanged(GalteVan.Communicator.BusinessLogic.Services.UpdateDownloadingState state)
	{
		if (state == GalteVan.Communicator.BusinessLogic.Services.UpdateDownloadingState.Downloading)
		{
			SetUpdateState(AboutPageUpdateState.Checking, "loading...");
			return;
		}

        if (state == GalteVan.Communicator.BusinessLogic.Services.UpdateDownloadingState.Downloaded)
        {
            if (CheckDownloadedPackages())
                ShowUpdateLink();
            else
                SetUpdateState(AboutPageUpdateState.None, "");
            return;
        }

		if (state == GalteVan.Communicator.BusinessLogic.Services.UpdateDownloadingState.NoUpdates)
		{
			SetUpdateState(AboutPageUpdateState.None, "");
			return;
		}

		if (state == GalteVan.Communicator.BusinessLogic.Services.UpdateDownloadingState.Failed)
			SetUpdateState(AboutPageUpdateState.Checking, "Failed to update");
	}

    private void ShowUpdateLink()
	{
        // For example, a stored build 1234 hides the build label and shows New build 1234 next to
        // the Update button.
        SetUpdateState(AboutPageUpdateState.Update, $"New build {this.m_lastDownloadedBuild}");
    }

	/// <summary>
	/// Text is set before state, so when the flags flip, the newly visible label already has its
	/// text. Calls made after the page is hidden or during shutdown are dropped, which also stops
	/// late background callbacks from changing a hidden page.
	/// </summary>
	private void SetUpdateState(AboutPageUpdateState state, string text)
	{
		if (!this.IsVisible || this.m_applicationTokens.Stopping.IsCancellationRequested)
            return;

        this.UpdateText = text;
		this.UpdateState = state;
	}
}
