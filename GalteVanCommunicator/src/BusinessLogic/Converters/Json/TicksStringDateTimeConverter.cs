using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalteVan.Communicator.BusinessLogic.Converters.Json;

/// <summary>
/// Reads a UTC DateTime from its ticks (DateTime.Ticks) sent as a string or a number; writes the
/// ticks as a string.
/// </summary>
public class TicksStringDateTimeConverter : JsonConverter<DateTime>
{
    public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        return new DateTime(reader.GetInt64FromNumberOrString(), DateTimeKind.Utc);
    }

    public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(value.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture));
    }
}
