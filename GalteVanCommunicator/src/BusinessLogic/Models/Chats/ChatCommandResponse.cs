/*
 * Carries a subset of Chat's properties, without group, author, client or contact fields, using
 * the same key names and participant converter for the fields they share.
 */
using System.Text.Json.Serialization;
using GalteVan.Communicator.BusinessLogic.Converters.Json;

namespace GalteVan.Communicator.BusinessLogic.Models.Chats;

public class ChatCommandResponse
{
    public long Id { get; init; }
    public ChatStatus Status { get; init; }
    public string Topic { get; init; }
    [JsonPropertyName("assigned")]
    [JsonConverter(typeof(ChatParticipantArrayConverter))]
    public ChatParticipant[] Assigned { get; init; }
    [JsonPropertyName("last_tid")]
    public long LastTid { get; init; }
    public int Count { get; init; }
    public ChatMessage[] Messages { get; init; }
    public bool Joined { get; init; }
    [JsonPropertyName("transfer_files")]
    public bool TransferFiles { get; init; }

    /// <summary>
    /// Ignored by the serializer, so Typing is never filled from JSON.
    /// </summary>
    [JsonIgnore]
    public object[] Typing { get; init; }
}
