using System.Runtime.CompilerServices;
using GalteVan.Communicator.Host;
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
    public AppFixture()
    {
        Root = Directory.CreateTempSubdirectory("galtevan-app-").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Root, "config")).FullName);
        Environment.SetEnvironmentVariable("GALTEVAN_SOUND_DIR", Path.Combine(Root, "sound"));
        Environment.SetEnvironmentVariable("GALTEVAN_HOST_DIR", Path.Combine(Root, "host"));
        BindingDiagnostics.BindingFailed += (_, e) => BindingErrors.Add(e.Message);
        Port = int.TryParse(Environment.GetEnvironmentVariable("GALTEVAN_TEST_SERVER_PORT"), out var port) ? port : 443;
        Server = ServerHost.Start(Port, Path.Combine(ServerDirectory(), "certs"), Path.Combine(ServerDirectory(), "seed.json"));
        App.Start();
    }

    public string Root { get; }

    /// <summary>The server's port: 443 unless GALTEVAN_TEST_SERVER_PORT says otherwise (the telephony gateway needs 443).</summary>
    public int Port { get; }

    /// <summary>The host name that a user types in to log in to the server.</summary>
    public string Host => Port == 443 ? "localhost" : $"localhost:{Port}";

    public WebApplication Server { get; }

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
