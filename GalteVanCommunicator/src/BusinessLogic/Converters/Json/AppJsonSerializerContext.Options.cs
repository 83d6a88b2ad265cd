using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalteVan.Communicator.BusinessLogic.Converters.Json;

/// <summary>
/// The options of the GalteVan and Formatted instances (AppJsonSerializerContext.Instances.cs), taken from
/// AppJsonSerializerContext1.cs, whose hand copies of generated code stay out of the build.
/// </summary>
partial class AppJsonSerializerContext
{
    private static JsonSerializerOptions CreateGaltevanProtocolOptions()
    {
        JsonSerializerOptions options = new()
        {
            PropertyNameCaseInsensitive = true,
            NumberHandling = JsonNumberHandling.AllowReadingFromString
        };
        options.Converters.Add(new JsonBoolConverterWithNumberSupport());
        options.Converters.Add(new PhraseGroupArrayConverter());
        return options;
    }

    private static JsonSerializerOptions CreateFormattedOptions()
    {
        JsonSerializerOptions options = new()
        {
            PropertyNameCaseInsensitive = true,
            NumberHandling = JsonNumberHandling.AllowReadingFromString,
            WriteIndented = true
        };
        return options;
    }
}
