using System.Globalization;
using System.Text.Json;

namespace GalteVan.Communicator.BusinessLogic.Converters.Json;

/// <summary>
/// Number reading shared by the converters: the server sends numbers either bare or as strings.
/// </summary>
internal static class JsonReaderExtensions
{
    public static long GetInt64FromNumberOrString(this ref Utf8JsonReader reader)
    {
        if (reader.TokenType == JsonTokenType.Number)
            return reader.GetInt64();
        if (reader.TokenType == JsonTokenType.String)
        {
            var text = reader.GetString();
            return string.IsNullOrEmpty(text) ? 0 : long.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
        }
        if (reader.TokenType == JsonTokenType.Null)
            return 0;
        throw new JsonException($"Unexpected token {reader.TokenType} for a number");
    }

    public static string GetStringOrNumberText(this ref Utf8JsonReader reader)
    {
        return reader.TokenType switch
        {
            JsonTokenType.String => reader.GetString(),
            JsonTokenType.Null => null,
            JsonTokenType.Number => reader.GetInt64().ToString(CultureInfo.InvariantCulture),
            _ => throw new JsonException($"Unexpected token {reader.TokenType} for a string")
        };
    }
}
