// Stand-in server: the events that seed.json lists, added to the history that the app's long poll reads (EventsService).
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalteVan.Server;

/// <summary>
/// One seed event: module id (4 task, 6 document, 7 email, 8 forum, 9 organization, 10 contacts, 12 calendar, 22 service
/// desk, 65535 administration, 1 server), type id, record id (default: its place in the list), the users it goes to (null:
/// everyone), history flags (1: reset) and seconds after start; every other field (title, url, status, mark, category,
/// is_priority...) is the item's data as HistoryItemData reads it.
/// </summary>
public record SeedEvent(int Module, string? Type, string? Record, long[]? Users, int Flags, int AfterSeconds)
{
    [JsonExtensionData]
    public Dictionary<string, object?> Data { get; init; } = [];
}

/// <summary>Adds seed.json's "events" to the history at start, or after their afterSeconds.</summary>
public static class SeedEvents
{
    private record EventsSeed(SeedEvent[]? Events);

    public static void Start(ServerState state, string seedPath)
    {
        var events = JsonSerializer.Deserialize<EventsSeed>(File.ReadAllText(seedPath), new JsonSerializerOptions(JsonSerializerDefaults.Web))!.Events ?? [];
        for (var i = 0; i < events.Length; i++)
        {
            var (item, record) = (events[i], events[i].Record ?? (i + 1).ToString());
            void Add() => state.AddHistory(item.Users, item.Module, item.Type ?? "0", record, item.Data, item.Flags);
            if (item.AfterSeconds > 0)
                Task.Delay(TimeSpan.FromSeconds(item.AfterSeconds)).ContinueWith(_ => Add());
            else
                Add();
        }
    }
}
