using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalteVan.Communicator.BusinessLogic.Models.Settings;

/// <summary>
/// Writes a WindowSize as {"width","height","density","x","y"} (width and height in real pixels);
/// reads that object or the older "width,height" string.
/// </summary>
public class WindowSizeConverter : JsonConverter<WindowSize>
{
    public override WindowSize Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.String)
            return reader.GetString();
        if (reader.TokenType != JsonTokenType.StartObject)
            throw new JsonException($"Unexpected token {reader.TokenType} for a window size");

        int width = 0, height = 0, x = 0, y = 0;
        double density = 1;
        while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
        {
            var property = reader.GetString()?.ToLowerInvariant();
            reader.Read();
            switch (property)
            {
                case "width": width = reader.GetInt32(); break;
                case "height": height = reader.GetInt32(); break;
                case "density": density = reader.GetDouble(); break;
                case "x": x = reader.GetInt32(); break;
                case "y": y = reader.GetInt32(); break;
                default: reader.Skip(); break;
            }
        }
        return new WindowSize(width, height, density, x, y);
    }

    public override void Write(Utf8JsonWriter writer, WindowSize value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WriteNumber("width", value.GetWidthInRealPixels());
        writer.WriteNumber("height", value.GetHeightInRealPixels());
        writer.WriteNumber("density", value.Density);
        writer.WriteNumber("x", value.X);
        writer.WriteNumber("y", value.Y);
        writer.WriteEndObject();
    }
}
