/*
 * One chat entry from a history response's module section, combining chat state with outcome flags
 * for that entry. Unlike Chat, ClientId and ContactId are nullable, so a missing or null key
 * leaves null instead of 0. Assigned uses the same participant converter as Chat.
 */
using System.Text.Json.Serialization;
using GalteVan.Communicator.BusinessLogic.Converters.Json;
using GalteVan.Communicator.BusinessLogic.Models.Chats;

namespace GalteVan.Communicator.BusinessLogic.Models.History;

public class ChatModuleItem
{
    public long Id { get; init; }
    /// <summary>
    /// AccessDenied, NotFound and Failed are independent booleans; nothing here stops several being
    /// true at once or requires the chat fields to be empty when one is.
    /// </summary>
    public bool AccessDenied { get; init; }
    public bool NotFound { get; init; }
    public bool Failed { get; init; }

    public string Topic { get; init; }
    public ChatStatus Status { get; init; }
    [JsonPropertyName("transfer_files")]
    public bool TransferFiles { get; init; }
    public bool Joined { get; init; }
    [JsonPropertyName("client_id")]
    public long? ClientId { get; init; }
    [JsonPropertyName("client_name")]
    public string ClientName { get; init; }
    [JsonPropertyName("client_url")]
    public string ClientUrl { get; init; }
    [JsonPropertyName("contact_id")]
    public long? ContactId { get; init; }
    [JsonPropertyName("contact_name")]
    public string ContactName { get; init; }
    [JsonPropertyName("contact_url")]
    public string ContactUrl { get; init; }
    public bool ReadOnly { get; init; }
    [JsonPropertyName("assigned")]
    [JsonConverter(typeof(ChatParticipantArrayConverter))]
    public ChatParticipant[] Assigned { get; init; }
    
    public int Count { get; init; }
    [JsonPropertyName("last_tid")]
    public long LastTid { get; init; }

    public ChatModuleItemFlags Flags { get; init; }

    public ChatMessage[] Messages { get; init; }
}
