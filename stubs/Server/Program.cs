// Stand-in for the GalteVan company server, which can't be had here: the endpoints the app calls, over HTTPS on
// 127.0.0.1 (port 443 unless GALTEVAN_SERVER_PORT says otherwise), with the certificate that setup.sh makes.
// Seed data (users, departments, groups, phrase groups, session lifetime) comes from seed.json; what users make is kept
// in memory and shared between the logged-in users.
using GalteVan.Server;

var here = AppContext.BaseDirectory;
var certs = Environment.GetEnvironmentVariable("GALTEVAN_SERVER_CERTS") ?? Path.Combine(here, "..", "..", "..", "certs");
var port = int.TryParse(Environment.GetEnvironmentVariable("GALTEVAN_SERVER_PORT"), out var p) ? p : 443;
var seed = Environment.GetEnvironmentVariable("GALTEVAN_SERVER_SEED") ?? Path.Combine(here, "seed.json");

var app = ServerHost.Start(port, certs, seed, args);
Console.WriteLine($"GalteVan stand-in server on https://localhost:{port}/");
app.WaitForShutdown();
