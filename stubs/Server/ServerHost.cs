// Stand-in server: builds and starts the server, so that Program and the tests start the same one.
using System.Net;
using System.Security.Cryptography;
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
        // The telephony gateway's routing (who calls whom, how calls end, DTMF keys) is logged too.
        builder.Logging.AddFilter("GalteVan.Server.Telephony", LogLevel.Information);
        builder.Services.AddSingleton(state);
        // The app checks the certificate's revocation (CheckCertificateRevocationList), which needs a CRL that the
        // certificate names and that is served over plain HTTP: here on a second port, the one the system gives at the
        // start (the certificate is made then), under a new name, since .NET keeps CRLs on disk by issuer and address
        // (an earlier start's, of a CA that setup.sh made again in a fresh clone, would fail the check).
        var crlPath = $"/ca-{Guid.NewGuid():N}.crl";
        (X509Certificate2? certificate, byte[] crl) = (null, []);
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(https => https.ServerCertificateSelector = (_, _) => certificate));
            kestrel.Listen(IPAddress.Loopback, 0);
        });

        var app = builder.Build();
        app.MapGet(crlPath, () => Results.Bytes(crl, "application/pkix-crl"));
        Endpoints.Map(app, state);
        TelephonyEndpoints.Map(app, state);
        ChatEndpoints.Map(app, state);
        UserSettingsEndpoints.Map(app, state);
        UpdateEndpoints.Map(app, seedPath);
        CrashEndpoints.Map(app);
        SeedEvents.Start(state, seedPath);
        app.StartAsync().GetAwaiter().GetResult();
        (certificate, crl) = Certificate(certs, $"http://127.0.0.1:{new Uri(app.Urls.First(url => url.StartsWith("http:"))).Port}{crlPath}");
        return app;
    }

    /// <summary>
    /// The server certificate (setup.sh's, with its names) issued again by setup.sh's CA with the CRL's address in it,
    /// and that CA's empty CRL.
    /// </summary>
    private static (X509Certificate2, byte[]) Certificate(string certs, string crlUrl)
    {
        using var ca = X509Certificate2.CreateFromPemFile(Path.Combine(certs, "ca.crt"), Path.Combine(certs, "ca.key"));
        using var setupCertificate = X509Certificate2.CreateFromPemFile(Path.Combine(certs, "server.crt"), Path.Combine(certs, "server.key"));
        using var key = RSA.Create(2048);
        var request = new CertificateRequest(setupCertificate.SubjectName, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        foreach (var extension in setupCertificate.Extensions.Where(e => e is X509SubjectAlternativeNameExtension or X509EnhancedKeyUsageExtension))
            request.CertificateExtensions.Add(extension);
        request.CertificateExtensions.Add(CertificateRevocationListBuilder.BuildCrlDistributionPointExtension([crlUrl]));
        var notAfter = setupCertificate.NotAfter < ca.NotAfter ? setupCertificate.NotAfter : ca.NotAfter;
        using var issued = request.Create(ca, setupCertificate.NotBefore, notAfter, RandomNumberGenerator.GetBytes(16));
        var crl = new CertificateRevocationListBuilder().Build(ca, 1, notAfter, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return (issued.CopyWithPrivateKey(key), crl);
    }
}
