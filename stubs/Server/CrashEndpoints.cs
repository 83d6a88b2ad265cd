// Stand-in server: the crash server (updates.example/public/crashlogs), answering as the app's CrashDumpSenderService reads it.
namespace GalteVan.Server;

/// <summary>
/// GET {hash}/{build}: 200 when the crash is new (upload needed), 304 when its archive is already here; POST {hash} with the
/// multipart field "file": keeps the archive as {hash}.zip in a folder made under the temp dir at start.
/// </summary>
public static class CrashEndpoints
{
    public static void Map(WebApplication app)
    {
        var folder = Directory.CreateTempSubdirectory("galtevan-crashlogs-").FullName;
        Console.WriteLine($"Crash uploads are kept in {folder}");
        string? PathOf(string hash) => hash.Length == 32 && hash.All(char.IsAsciiHexDigit) ? Path.Combine(folder, hash.ToUpperInvariant() + ".zip") : null;

        app.MapGet("/public/crashlogs/TWX4COMX64/{hash}/{build:int}", (string hash, int build) =>
            PathOf(hash) is not { } path ? Results.BadRequest() : File.Exists(path) ? Results.StatusCode(304) : Results.Ok());

        app.MapPost("/public/crashlogs/TWX4COMX64/{hash}", async (HttpContext context, string hash) =>
        {
            var file = context.Request.HasFormContentType ? (await context.Request.ReadFormAsync()).Files["file"] : null;
            if (PathOf(hash) is not { } path || file == null)
                return Results.BadRequest();
            await using (var stream = File.Create(path))
                await file.CopyToAsync(stream);
            return Results.Ok();
        });
    }
}
