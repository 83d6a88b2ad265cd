using System.Runtime.CompilerServices;
using GalteVan.Communicator.BusinessLogic.Models;
using GalteVan.Communicator.BusinessLogic.Services;
using GalteVan.Communicator.Controls.Events;
using GalteVan.Communicator.Host;
using GalteVan.Communicator.Pages;
using GalteVan.Communicator.Sound;
using GalteVan.Server;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Xaml.Diagnostics;

namespace GalteVan.Communicator.Tests;

/// <summary>
/// The app as the host starts it (one per process: MAUI's statics are process-wide), against the server stand-in on
/// 127.0.0.1 (see <see cref="Port"/>), with its data, sound devices and files in a fresh folder.
/// </summary>
public sealed class AppFixture : IDisposable
{
    private static string s_root = "";

    /// <summary>
    /// Sets the folders before any test runs: the app's DirectoryHelper and the host read them once, when first touched,
    /// and tests outside the App collection (run first) touch them; else the app's data would be the user's, kept across runs.
    /// </summary>
    [ModuleInitializer]
    internal static void UseFreshFolders()
    {
        s_root = Directory.CreateTempSubdirectory("galtevan-app-").FullName;
        // HOME is the user profile whose Downloads folder the app's FolderPickerService names.
        Environment.SetEnvironmentVariable("HOME", s_root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(s_root, "config")).FullName);
        Environment.SetEnvironmentVariable("GALTEVAN_SOUND_DIR", Path.Combine(s_root, "sound"));
        Environment.SetEnvironmentVariable("GALTEVAN_HOST_DIR", Path.Combine(s_root, "host"));
    }

    public AppFixture()
    {
        BindingDiagnostics.BindingFailed += (_, e) => BindingErrors.Add(e.Message);
        Port = int.TryParse(Environment.GetEnvironmentVariable("GALTEVAN_TEST_SERVER_PORT"), out var port) ? port : 443;
        Server = ServerHost.Start(Port, Path.Combine(ServerDirectory(), "certs"), Path.Combine(ServerDirectory(), "seed.json"));
        var state = Server.Services.GetRequiredService<ServerState>();
        var david = state.Seed.Users.First(u => u.Id == 4);
        var chat = state.Chats.Start(david, [1], forceNew: true);
        EarlierDownload = state.Chats.AddAttachment(chat.Id, "report.txt", "text/plain", "report"u8.ToArray());
        state.Chats.Post(chat, david, "", [EarlierDownload]);
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(s_root, "Downloads", EarlierDownload.Id.ToString())).FullName, "report.txt"), "report");
        App.Start();
    }

    public string Root => s_root;

    /// <summary>The server's port: 443 unless GALTEVAN_TEST_SERVER_PORT says otherwise (the telephony gateway needs 443).</summary>
    public int Port { get; }

    /// <summary>The host name that a user types in to log in to the server.</summary>
    public string Host => Port == 443 ? "localhost" : $"localhost:{Port}";

    public WebApplication Server { get; }

    /// <summary>An attachment of david's chat with anna that an earlier run downloaded to Downloads/&lt;id&gt;/ before the app starts.</summary>
    public StoredAttachment EarlierDownload { get; }

    public HostedApp App { get; } = new();

    public List<string> BindingErrors { get; } = [];

    public T Get<T>() where T : notnull => App.Services.GetRequiredService<T>();

    public Page? MainWindowPage => App.Pages.FirstOrDefault();

    /// <summary>Waits until the condition, read on the main thread, holds.</summary>
    public async Task WaitFor(Func<bool> condition, int seconds = 20, [CallerArgumentExpression(nameof(condition))] string what = "")
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!await App.RunOnMainThread(() => Task.FromResult(condition())))
        {
            if (DateTime.UtcNow > until)
                throw new TimeoutException($"Not within {seconds} s: {what}", App.Dispatcher.UnhandledExceptions.LastOrDefault());
            await Task.Delay(100);
        }
    }

    public Task OnMainThread(Action action) => App.RunOnMainThread(() => { action(); return Task.CompletedTask; });

    /// <summary>Logs in through LoginPage as a user types and clicks ("remember me" on), waiting for MainPage.</summary>
    public async Task<MainPageViewModel> LogInAsync(string login, string password)
    {
        var vm = await LoginPageViewModel();
        await OnMainThread(() =>
        {
            (vm.GaltevanHost, vm.Login, vm.Password) = (Host, login, password);
            if (!vm.RememberMe)
                vm.SwitchRememberMeCommand.Execute(null);
            vm.ConnectCommand.Execute(null);
        });
        return await MainPageStarted();
    }

    /// <summary>
    /// Waits for MainPage and the end of its start-up, the history poll's start (a log-out before that would leave the
    /// poll to start logged out).
    /// </summary>
    public async Task<MainPageViewModel> MainPageStarted()
    {
        await WaitFor(() => MainWindowPage is MainPage && Get<HistoryService>().Status == HistoryServiceStatus.Connected);
        return (MainPageViewModel)MainWindowPage!.BindingContext;
    }

    /// <summary>
    /// The shown LoginPage's view model, once the page has filled it from the saved settings (after <see cref="ResetAsync"/>,
    /// so a test that starts here starts logged out whatever the last one left).
    /// </summary>
    public async Task<LoginPageViewModel> LoginPageViewModel()
    {
        await ResetAsync();
        await WaitFor(() => MainWindowPage is LoginPage { BindingContext: LoginPageViewModel { AvatarTitle: not null } });
        return (LoginPageViewModel)MainWindowPage!.BindingContext;
    }

    /// <summary>Logs out through the main menu's "Logout" item, waiting for LoginPage.</summary>
    public async Task LogOutAsync()
    {
        await OnMainThread(() => ((MainPageViewModel)MainWindowPage!.BindingContext).FilterPanelViewModel.CommonMenuViewModel
            .MenuItemViewModels.First(i => i.Text == "Logout").ClickedCommand.Execute(null));
        await WaitFor(() => MainWindowPage is LoginPage);
    }

    /// <summary>
    /// Brings the app back to LoginPage, logging out through the main menu if MainPage is shown, once MainPage's start-up
    /// (which also starts the history poll) has ended with the journals' views.
    /// </summary>
    public async Task ResetAsync()
    {
        await WaitFor(() => MainWindowPage is LoginPage or MainPage);
        if (MainWindowPage is not MainPage page)
            return;
        await WaitFor(() => page.GetVisualTreeDescendants().OfType<EventsView>().Any());
        await LogOutAsync();
    }

    /// <summary>
    /// Whether the newest sound played into the speaker's folder (the sound stand-in's wave-*.wav) begins with the PCM of the
    /// app's sound <paramref name="name"/> (Resources/Raw: placeholders of a pitch each).
    /// </summary>
    public static bool Played(string speakerFolder, string name, [CallerFilePath] string file = "")
    {
        var sound = File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(file)!, "..", "..", "GalteVanCommunicator", "src", "Resources", "Raw", name))[WaveHeader.Size..];
        var played = new DirectoryInfo(speakerFolder).GetFiles("wave-*.wav").MaxBy(f => f.Name);
        using var stream = new FileStream(played!.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var data = new byte[WaveHeader.Size + sound.Length];
        return stream.ReadAtLeast(data, data.Length, false) == data.Length && data.AsSpan(WaveHeader.Size).SequenceEqual(sound);
    }

    public void Dispose()
    {
        App.Stop();
        Server.StopAsync().GetAwaiter().GetResult();
    }

    private static string ServerDirectory([CallerFilePath] string file = "") =>
        Path.Combine(Path.GetDirectoryName(file)!, "..", "..", "stubs", "Server");
}

[CollectionDefinition("App", DisableParallelization = true)]
public class AppCollection : ICollectionFixture<AppFixture>;
