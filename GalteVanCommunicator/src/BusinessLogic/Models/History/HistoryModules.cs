/*
 * Binds the module section key "19" to the list of chat items; no other key has a property here.
 */
using System.Text.Json.Serialization;

namespace GalteVan.Communicator.BusinessLogic.Models.History;

public class HistoryModules
{
    [JsonPropertyName("19")]
    public IReadOnlyList<ChatModuleItem> ChatModuleItems { get; init; }
}
