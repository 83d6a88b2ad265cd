// Stand-in server: the update CDN (download.updates.example/cdn/files/twx4com), in the format the app's UpdateService reads.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GalteVan.Server;

/// <summary>
/// Serves cdn.txt (lines name|build|size) and the main package of the newest build that seed.json's updateBuild names (0 or
/// absent: none), or that <see cref="Publish"/> names later. The package is made then: a 689-byte prefix, then a zip holding
/// one text file, scrambled as UpdateService.ExtractFile unscrambles it (XorHelper with MD5 of the name without .png in
/// UTF-16 and "QuasaVo").
/// </summary>
public static class UpdateEndpoints
{
    private const string PackageName = "twx4comx64.png";
    private const int PrefixLength = 689;

    private record UpdateSeed(int UpdateBuild);

    private record Published(int Build, byte[]? Package);

    private static Published s_published = new(0, null);

    public static void Map(WebApplication app, string seedPath)
    {
        Publish(JsonSerializer.Deserialize<UpdateSeed>(File.ReadAllText(seedPath), new JsonSerializerOptions(JsonSerializerDefaults.Web))!.UpdateBuild);

        app.MapGet("/cdn/files/twx4com/cdn.txt", () => s_published is { Package: { } package } published
            ? Results.Text($"{PackageName}|{published.Build}|{package.Length - PrefixLength}\n")
            : Results.NotFound());

        app.MapGet("/cdn/files/twx4com/{packageBuild:int}/{file}", (int packageBuild, string file) =>
            s_published is { Package: { } package } published && packageBuild == published.Build && file == PackageName
                ? Results.Bytes(package, "image/png")
                : Results.NotFound());
    }

    /// <summary>Makes the build the newest that the CDN serves (0: none).</summary>
    public static void Publish(int build) => s_published = new(build, build > 0 ? MakePackage(build) : null);

    private static byte[] MakePackage(int build)
    {
        var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
        using (var writer = new StreamWriter(archive.CreateEntry("update.txt").Open()))
            writer.Write($"GalteVan Communicator update, build {build} (made by the stand-in server)\n");

        var key = MD5.HashData([.. Encoding.Unicode.GetBytes(PackageName[..^4]), .. Encoding.ASCII.GetBytes("QuasaVo")]);
        var package = new byte[PrefixLength + zip.Length];
        zip.ToArray().CopyTo(package, PrefixLength);
        // XorHelper.Xor: each byte is xored with the previous scrambled byte plus the key byte.
        byte last = 0;
        for (var i = 0; i < package.Length - PrefixLength; i++)
            last = package[PrefixLength + i] ^= (byte)(last + key[i % key.Length]);
        return package;
    }
}
