/*
 * Carries a text with source and target language ids, read from the JSON keys source and target.
 */
using System.Text.Json.Serialization;

namespace GalteVan.Communicator.BusinessLogic.Models
{
    public class TranslationData
    {
        public string Text { get; init; }
        [JsonPropertyName("source")]
        public int SourceLanguageId { get; init; } // from
        [JsonPropertyName("target")]
        public int TargetLanguageId { get; init; } // to
    }
}
