/*
 * Immutable user data carried through System.Text.Json, with every property settable only during
 * object initialization and three of them mapped to explicit JSON member names.
 */
using System.Text.Json.Serialization;

namespace GalteVan.Communicator.BusinessLogic.Models
{
    /// <summary>
    /// Shorter user profile without work state, status message or phone number.
    /// </summary>
    public class UserShort
    {
        public long Id { get; init; }
        public UserType Type { get; init; }
        public string Name { get; init; }
        public bool Status { get; init; }
        public string Position { get; init; }
        /// <summary>
        /// Serialized under the key department even though the value is a numeric identifier.
        /// </summary>
        [JsonPropertyName("department")]
        public long DepartmentId { get; init; }
        public bool Sex { get; init; }
        [JsonPropertyName("use_photo")]
        public bool UsePhoto { get; init; }
        public string Email { get; init; }
        [JsonPropertyName("photo_id")]
        public long PhotoId { get; init; }
        public string Photo { get; init; }
    }
}
