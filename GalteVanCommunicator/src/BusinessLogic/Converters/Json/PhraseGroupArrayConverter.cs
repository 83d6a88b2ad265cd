using System.Text.Json;
using System.Text.Json.Serialization;
using GalteVan.Communicator.BusinessLogic.Models.Chats;

namespace GalteVan.Communicator.BusinessLogic.Converters.Json;

/// <summary>
/// Reads the fast phrases of chat/group/phrases, an object keyed by group id whose values are the
/// group's phrases ({"3":["Hello","Bye"]}); an empty answer may come as []. Writes the same form.
/// </summary>
public class PhraseGroupArrayConverter : JsonConverter<PhraseGroup[]>
{
    public override PhraseGroup[] Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
            return null;
        var groups = new List<PhraseGroup>();
        if (reader.TokenType == JsonTokenType.StartArray)
        {
            reader.Skip();
            return [];
        }
        if (reader.TokenType != JsonTokenType.StartObject)
            throw new JsonException($"Unexpected token {reader.TokenType} for phrase groups");

        while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
        {
            long groupId = long.Parse(reader.GetString());
            reader.Read();
            var phrases = new List<string>();
            var end = reader.TokenType == JsonTokenType.StartArray ? JsonTokenType.EndArray : JsonTokenType.EndObject;
            while (reader.Read() && reader.TokenType != end)
            {
                if (reader.TokenType != JsonTokenType.PropertyName)
                    phrases.Add(reader.GetStringOrNumberText());
            }
            groups.Add(new PhraseGroup { GroupId = groupId, Phrases = phrases });
        }
        return groups.ToArray();
    }

    public override void Write(Utf8JsonWriter writer, PhraseGroup[] value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        foreach (var group in value)
        {
            writer.WriteStartArray(group.GroupId.ToString(System.Globalization.CultureInfo.InvariantCulture));
            foreach (var phrase in group.Phrases ?? [])
                writer.WriteStringValue(phrase);
            writer.WriteEndArray();
        }
        writer.WriteEndObject();
    }
}
