using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalteVan.Communicator.BusinessLogic.Converters.Json;

/// <summary>
/// Reads a bool from true/false, from a number (non-zero is true) or from a string holding either
/// ("1", "0", "true"); writes true/false.
/// </summary>
public class JsonBoolConverterWithNumberSupport : JsonConverter<bool>
{
    public override bool Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.True:
                return true;
            case JsonTokenType.False:
            case JsonTokenType.Null:
                return false;
            case JsonTokenType.Number:
                return reader.GetDouble() != 0;
            case JsonTokenType.String:
                var text = reader.GetString();
                if (bool.TryParse(text, out var value))
                    return value;
                return double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var number) && number != 0;
            default:
                throw new JsonException($"Unexpected token {reader.TokenType} for a bool");
        }
    }

    public override void Write(Utf8JsonWriter writer, bool value, JsonSerializerOptions options)
    {
        writer.WriteBooleanValue(value);
    }
}
