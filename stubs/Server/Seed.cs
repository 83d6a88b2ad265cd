// Stand-in server: the seed data file's shape.
using System.Text.Json;

namespace GalteVan.Server;

public record SeedUser(long Id, string Login, string Password, string Name, long Department, string Position, string Email,
    string Phone, string? Photo, string? OtpSecret);

public record SeedUnit(long Id, string Name);

public record SeedPhraseGroup(long GroupId, string[] Phrases);

public record Seed(string Company, int SessionLifetimeSeconds, int HistoryPollSeconds, SeedUnit[] Departments,
    SeedUnit[] Groups, SeedUser[] Users, SeedPhraseGroup[] PhraseGroups)
{
    public static Seed Load(string path) =>
        JsonSerializer.Deserialize<Seed>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
}
