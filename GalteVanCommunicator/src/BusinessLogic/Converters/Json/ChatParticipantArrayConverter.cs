using System.Text.Json;
using System.Text.Json.Serialization;
using GalteVan.Communicator.BusinessLogic.Models.Chats;

namespace GalteVan.Communicator.BusinessLogic.Converters.Json;

/// <summary>
/// Reads a chat's assigned users from an array ([{"id":5,"order":1,"name":"Ann"}] or bare ids
/// [5, 7]) or from an object keyed by user id ({"5":"Ann"} or {"5":{"order":1,"name":"Ann"}}),
/// the form a server map takes; [] is an empty list. Order is the position when not sent.
/// Writes an array of objects.
/// </summary>
public class ChatParticipantArrayConverter : JsonConverter<ChatParticipant[]>
{
    public override ChatParticipant[] Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
            return null;

        var participants = new List<ChatParticipant>();
        if (reader.TokenType == JsonTokenType.StartArray)
        {
            while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
            {
                participants.Add(reader.TokenType == JsonTokenType.StartObject
                    ? ReadParticipant(ref reader, 0, participants.Count)
                    : new ChatParticipant { Id = reader.GetInt64FromNumberOrString(), Order = participants.Count });
            }
        }
        else if (reader.TokenType == JsonTokenType.StartObject)
        {
            while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
            {
                long id = long.Parse(reader.GetString());
                reader.Read();
                participants.Add(reader.TokenType == JsonTokenType.StartObject
                    ? ReadParticipant(ref reader, id, participants.Count)
                    : new ChatParticipant { Id = id, Order = participants.Count, Name = reader.GetStringOrNumberText() });
            }
        }
        else
        {
            throw new JsonException($"Unexpected token {reader.TokenType} for chat participants");
        }
        return participants.ToArray();
    }

    public override void Write(Utf8JsonWriter writer, ChatParticipant[] value, JsonSerializerOptions options)
    {
        writer.WriteStartArray();
        foreach (var participant in value)
        {
            writer.WriteStartObject();
            writer.WriteNumber("id", participant.Id);
            writer.WriteNumber("order", participant.Order);
            writer.WriteString("name", participant.Name);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
    }

    private static ChatParticipant ReadParticipant(ref Utf8JsonReader reader, long id, int order)
    {
        string name = null;
        while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
        {
            var property = reader.GetString();
            reader.Read();
            if (string.Equals(property, "id", StringComparison.OrdinalIgnoreCase))
                id = reader.GetInt64FromNumberOrString();
            else if (string.Equals(property, "order", StringComparison.OrdinalIgnoreCase))
                order = (int)reader.GetInt64FromNumberOrString();
            else if (string.Equals(property, "name", StringComparison.OrdinalIgnoreCase))
                name = reader.GetStringOrNumberText();
            else
                reader.Skip();
        }
        return new ChatParticipant { Id = id, Order = order, Name = name };
    }
}
