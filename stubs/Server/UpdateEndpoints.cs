// Stand-in server: the update CDN (download.updates.example/cdn/files/twx4com), in the format the app's UpdateService reads.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GalteVan.Server;

/// <summary>
/// Serves cdn.txt (lines name|build|size) and the main package of the newest build that seed.json's updateBuild names (0 or
/// absent: none). The package is made at start: a 689-byte prefix, then a zip holding one text file, scrambled as
/// UpdateService.ExtractFile unscrambles it (XorHelper with MD5 of the name without .png in UTF-16 and "QuasaVo").
/// </summary>
public static class UpdateEndpoints
{
    private const string PackageName = "twx4comx64.png";
    private const int PrefixLength = 689;

    private record UpdateSeed(int UpdateBuild);

    public static void Map(WebApplication app, string seedPath)
    {
        var build = JsonSerializer.Deserialize<UpdateSeed>(File.ReadAllText(seedPath), new JsonSerializerOptions(JsonSerializerDefaults.Web))!.UpdateBuild;
        var package = build > 0 ? MakePackage(build) : null;

        app.MapGet("/cdn/files/twx4com/cdn.txt", () => package == null
            ? Results.NotFound()
            : Results.Text($"{PackageName}|{build}|{package.Length - PrefixLength}\n"));

        app.MapGet("/cdn/files/twx4com/{packageBuild:int}/{file}", (int packageBuild, string file) =>
            package != null && packageBuild == build && file == PackageName ? Results.Bytes(package, "image/png") : Results.NotFound());
    }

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
