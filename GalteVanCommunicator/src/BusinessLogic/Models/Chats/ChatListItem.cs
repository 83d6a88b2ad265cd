using System.Text.Json.Serialization;
using GalteVan.Communicator.BusinessLogic.Converters.Json;

namespace GalteVan.Communicator.BusinessLogic.Models.Chats;

/// <summary>
/// One chat of chat/list, with its last message when asked for.
/// </summary>
public class ChatListItem
{
    public long Id { get; init; }
    public string Topic { get; init; }
    [JsonPropertyName("group_id")]
    public long GroupId { get; init; }
    [JsonPropertyName("author_id")]
    public long AuthorId { get; init; }
    [JsonPropertyName("name")]
    public string AuthorName { get; init; }
    public ChatStatus Status { get; init; }
    [JsonPropertyName("date64")]
    [JsonConverter(typeof(TicksStringDateTimeConverter))]
    public DateTime DateCreatedAt { get; init; }
    [JsonPropertyName("assigned")]
    public long[] AssignedIds { get; init; }
    [JsonPropertyName("transfer_files")]
    public bool TransferFiles { get; init; }
    public bool Joined { get; init; }
    [JsonPropertyName("client_id")]
    public long ClientId { get; init; }
    [JsonPropertyName("client_name")]
    public string ClientName { get; init; }
    [JsonPropertyName("client_url")]
    public string ClientUrl { get; init; }
    public string Referrer { get; init; }
    [JsonPropertyName("contact_name")]
    public string ContactName { get; init; }
    [JsonPropertyName("contact_url")]
    public string ContactUrl { get; init; }
    public string Company { get; init; }
    public string Phone { get; init; }
    public string Email { get; init; }
    public string Account { get; init; }
    [JsonPropertyName("ip_addr")]
    public string IpAddress { get; init; }
    [JsonPropertyName("ip_geo")]
    public GeoInfo IpAddressGeoInfo { get; init; }
    [JsonPropertyName("last_tid")]
    public long LastTid { get; init; }
    [JsonPropertyName("last_message")]
    public ChatMessage LastMessage { get; init; }
}
