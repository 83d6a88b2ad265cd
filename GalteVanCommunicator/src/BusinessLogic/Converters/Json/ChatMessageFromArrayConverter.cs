using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using GalteVan.Communicator.BusinessLogic.Models.Chats;

namespace GalteVan.Communicator.BusinessLogic.Converters.Json;

/// <summary>
/// Reads a chat message from the array the server sends:
/// [index, created (file time), type, author_id, author_name, user_id, user_name, message, attachments, users],
/// where attachments and users are arrays of objects or null. Writes the same form.
/// </summary>
public class ChatMessageFromArrayConverter : JsonConverter<ChatMessage>
{
    public override ChatMessage Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType != JsonTokenType.StartArray)
            throw new JsonException($"Unexpected token {reader.TokenType} for a chat message");

        reader.Read(); int index = (int)reader.GetInt64FromNumberOrString();
        reader.Read(); long created = reader.GetInt64FromNumberOrString();
        reader.Read(); var type = (GaltevanChatMessageType)reader.GetInt64FromNumberOrString();
        reader.Read(); long authorId = reader.GetInt64FromNumberOrString();
        reader.Read(); string authorName = reader.GetStringOrNumberText();
        reader.Read(); long userId = reader.GetInt64FromNumberOrString();
        reader.Read(); string userName = reader.GetStringOrNumberText();
        reader.Read(); string message = reader.GetStringOrNumberText();
        reader.Read(); var attachments = JsonSerializer.Deserialize(ref reader, (JsonTypeInfo<ChatMessageAttachment[]>)options.GetTypeInfo(typeof(ChatMessageAttachment[])));
        reader.Read(); var users = JsonSerializer.Deserialize(ref reader, (JsonTypeInfo<ChatMessageUser[]>)options.GetTypeInfo(typeof(ChatMessageUser[])));
        // Fields a later server adds after these are skipped.
        while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
            reader.Skip();

        return new ChatMessage
        {
            Index = index,
            CreatedAt = created <= 0 ? default : DateTime.FromFileTimeUtc(created),
            GaltevanChatMessageType = type,
            AuthorId = authorId,
            AuthorName = authorName,
            UserId = userId,
            UserName = userName,
            Message = message ?? string.Empty,
            Attachments = attachments,
            Users = users
        };
    }

    public override void Write(Utf8JsonWriter writer, ChatMessage value, JsonSerializerOptions options)
    {
        writer.WriteStartArray();
        writer.WriteNumberValue(value.Index);
        writer.WriteNumberValue(value.CreatedAt == default ? 0 : value.CreatedAt.ToFileTimeUtc());
        writer.WriteNumberValue((int)value.GaltevanChatMessageType);
        writer.WriteNumberValue(value.AuthorId);
        writer.WriteStringValue(value.AuthorName);
        writer.WriteNumberValue(value.UserId);
        writer.WriteStringValue(value.UserName);
        writer.WriteStringValue(value.Message);
        JsonSerializer.Serialize(writer, value.Attachments, (JsonTypeInfo<ChatMessageAttachment[]>)options.GetTypeInfo(typeof(ChatMessageAttachment[])));
        JsonSerializer.Serialize(writer, value.Users, (JsonTypeInfo<ChatMessageUser[]>)options.GetTypeInfo(typeof(ChatMessageUser[])));
        writer.WriteEndArray();
    }
}
