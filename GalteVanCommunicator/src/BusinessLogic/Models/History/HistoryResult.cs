/*
 * Top-level history response: the list of entries, the next_tid value and the module data.
 */
using System.Text.Json.Serialization;

namespace GalteVan.Communicator.BusinessLogic.Models.History;

public class HistoryResult
{
    public IReadOnlyList<HistoryItem> History { get; init; }
    [JsonPropertyName("next_tid")]
    public long NextTid { get; init; }
    public HistoryModules Modules { get; init; }
}
