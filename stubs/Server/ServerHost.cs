// Stand-in server: builds and starts the server, so that Program and the tests start the same one.
using System.Net;
using System.Security.Cryptography.X509Certificates;
using GalteVan.Server.Telephony;

namespace GalteVan.Server;

/// <summary>Builds the stand-in server (HTTPS on 127.0.0.1) with its certificate and seed data, and starts it.</summary>
public static class ServerHost
{
    /// <summary>Starts the server on the port; the caller waits for its shutdown or stops it.</summary>
    public static WebApplication Start(int port, string certs, string seedPath, string[]? args = null)
    {
        var state = new ServerState(Seed.Load(seedPath));

        var builder = WebApplication.CreateSlimBuilder(args ?? []);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.AddSingleton(state);
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port, listen =>
            listen.UseHttps(X509Certificate2.CreateFromPemFile(Path.Combine(certs, "server.crt"), Path.Combine(certs, "server.key")))));

        var app = builder.Build();
        Endpoints.Map(app, state);
        TelephonyEndpoints.Map(app, state);
        ChatEndpoints.Map(app, state);
        UserSettingsEndpoints.Map(app, state);
        UpdateEndpoints.Map(app, seedPath);
        CrashEndpoints.Map(app);
        SeedEvents.Start(state, seedPath);
        app.StartAsync().GetAwaiter().GetResult();
        return app;
    }
}
