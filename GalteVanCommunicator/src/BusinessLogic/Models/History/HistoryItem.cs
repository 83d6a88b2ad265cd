/*
 * One history entry: Tid, a Date read through TicksStringDateTimeConverter, flags, module, type
 * and record ids, and its payload in Data. TypeId and RecordId are strings here, unlike the long
 * record ids in the other models.
 */
using System.Text.Json.Serialization;
using GalteVan.Communicator.BusinessLogic.Converters.Json;

namespace GalteVan.Communicator.BusinessLogic.Models.History;

public class HistoryItem
{
    public long Tid { get; init; }

    [JsonConverter(typeof(TicksStringDateTimeConverter))]
    public DateTime Date { get; init; }
    public EventFlags Flags { get; init; }

    [JsonPropertyName("module_id")]
    public int ModuleId { get; init; }
    [JsonPropertyName("type_id")]
    public string TypeId { get; init; }
    [JsonPropertyName("record_id")]
    public string RecordId { get; init; }

    public HistoryItemData Data { get; init; }
}
