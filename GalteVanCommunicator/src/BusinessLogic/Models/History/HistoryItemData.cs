/*
 * Payload of a HistoryItem: link, title and mark text, role and state flags, a category, status
 * and comment count, and flags for settings or photo changes. Url, Title, Mark and Status bind by
 * their own names; the rest use the snake_case keys given.
 */
using System.Text.Json.Serialization;
using GalteVan.Communicator.BusinessLogic.Converters.Json;

namespace GalteVan.Communicator.BusinessLogic.Models.History;

public class HistoryItemData
{
    public string Url { get; init; }
    public string Title { get; init; }
    public string Mark { get; init; }
    [JsonPropertyName("is_assign")]
    public bool IsAssign { get; init; }
    [JsonPropertyName("is_assign_personal")]
    public bool IsAssignPersonal { get; init; }
    [JsonPropertyName("is_responsible")]
    public bool IsResponsible { get; init; }
    [JsonPropertyName("is_author")]
    public bool IsAuthor { get; init; }
    /// <summary>
    /// IsFavorite binds only from the key spelled exactly "is_favoritie"; changing this attribute
    /// text changes which JSON field fills it.
    /// </summary>
    [JsonPropertyName("is_favoritie")]
    public bool IsFavorite { get; init; }
    [JsonPropertyName("is_time_limit")]
    public bool IsTimeLimit { get; init; }
    [JsonPropertyName("is_priority")]
    public bool IsPriority { get; init; }
    /// <summary>
    /// Nullable and read through NumberStringToEnumConverter&lt;EmailCategory&gt;, so Category
    /// stays null when the key is absent.
    /// </summary>
    [JsonConverter(typeof(NumberStringToEnumConverter<EmailCategory>))]
    public EmailCategory? Category { get; init; }
    public string Status { get; init; }
    [JsonPropertyName("comments_count")]
    public int CommentsCount { get; init; }
    [JsonPropertyName("communicator_tabs")]
    public bool CommunicatorTabs { get; init; }
    [JsonPropertyName("status_message")]
    public string StatusMessage { get; init; }
    [JsonPropertyName("changed_photo")]
    public bool IsPhotoChanged { get; init; }
    [JsonPropertyName("communicator_settings")]
    public bool CommunicatorSettings { get; init; }
}
