using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalteVan.Communicator.BusinessLogic.Converters.Json;

/// <summary>
/// Reads an enum from its number sent as a string ("4") or a number; an empty string reads as the
/// zero value. Writes the number as a string.
/// </summary>
public class NumberStringToEnumConverter<T> : JsonConverter<T> where T : struct, Enum
{
    public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        return (T)Enum.ToObject(typeof(T), reader.GetInt64FromNumberOrString());
    }

    public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(Convert.ToInt64(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture));
    }
}
