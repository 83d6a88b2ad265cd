/*
 * Holds one chat as read from JSON with System.Text.Json: its status, group, author, user, client
 * and contact links, assigned participants and the messages loaded with it. Every property is
 * init-only, so an instance is filled once by the deserializer or an object initializer and not
 * changed afterwards. Keys given by JsonPropertyName are snake_case; the other properties bind by
 * their own names under the serializer options in use.
 */
using System.Text.Json.Serialization;
using GalteVan.Communicator.BusinessLogic.Converters.Json;

namespace GalteVan.Communicator.BusinessLogic.Models.Chats;

public class Chat
{
    public long Id { get; init; }

    public ChatStatus Status { get; init; }

    [JsonPropertyName("group_id")]
    public long GroupId { get; init; }
    [JsonPropertyName("group_name")]
    public string GroupName { get; init; }

    [JsonPropertyName("user_id")]
    public long UserId { get; init; }
    [JsonPropertyName("author_id")]
    public long AuthorId { get; init; }
    /// <summary>
    /// The JSON key "name" fills AuthorName, not a chat or group name.
    /// </summary>
    [JsonPropertyName("name")]
    public string AuthorName { get; init; }

    [JsonPropertyName("user_name")]
    public string UserName { get; init; }

    [JsonPropertyName("transfer_files")]
    public bool TransferFiles { get; init; }

    public string Topic { get; init; }
    public string Email { get; init; }

    /// <summary>
    /// DateString keeps the raw "date" value as text, while Date is read separately from "date64"
    /// through TicksStringDateTimeConverter; nothing in this class keeps the two in step.
    /// </summary>
    [JsonPropertyName("date")]
    public string DateString { get; init; }
    [JsonPropertyName("date64")]
    [JsonConverter(typeof(TicksStringDateTimeConverter))]
    public DateTime Date { get; init; }

    public string Company { get; init; }
    public string Phone { get; init; }

    [JsonPropertyName("client_id")]
    public long ClientId { get; init; }
    [JsonPropertyName("client_name")]
    public string ClientName { get; init; }
    [JsonPropertyName("client_url")]
    public string ClientUrl { get; init; }

    [JsonPropertyName("contact_name")]
    public string ContactName { get; init; }
    [JsonPropertyName("contact_url")]
    public string ContactUrl { get; init; }

    public bool Joined { get; init; }
    public string Account { get; init; }
    [JsonPropertyName("ip_addr")]
    public string IpAddress { get; init; }
    /// <summary>
    /// Assigned is read through ChatParticipantArrayConverter instead of default array binding, so
    /// its accepted JSON shape is whatever that converter reads.
    /// </summary>
    [JsonPropertyName("assigned")]
    [JsonConverter(typeof(ChatParticipantArrayConverter))]
    public ChatParticipant[] Assigned { get; init; }

    public int Count { get; init; }
    [JsonPropertyName("last_tid")]
    public long LastTid { get; init; }

    public ChatMessage[] Messages { get; init; }

    /// <summary>
    /// JsonIgnore makes the serializer skip Typing both ways, so after deserialization it stays
    /// null unless set in code.
    /// </summary>
    [JsonIgnore]
    public object[] Typing { get; init; }
}
