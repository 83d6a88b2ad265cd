using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalteVan.Communicator.BusinessLogic.Converters.Json;

/// <summary>
/// Reads a UTC DateTime from a Windows file time (100 ns since 1601, as DateTime.ToFileTimeUtc)
/// sent as a string or a number; 0 reads as default(DateTime). Writes the file time as a string.
/// </summary>
public class TicksStringFromFileTimeConverter : JsonConverter<DateTime>
{
    public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        long fileTime = reader.GetInt64FromNumberOrString();
        return fileTime <= 0 ? default : DateTime.FromFileTimeUtc(fileTime);
    }

    public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
    {
        writer.WriteStringValue((value == default ? 0 : value.ToFileTimeUtc()).ToString(CultureInfo.InvariantCulture));
    }
}
