/*
 * Models a user as read from JSON. Snake_case keys such as department_name, photo_id and
 * phone_mobile map through JsonPropertyName, and the rest bind by property name. Two DateTime
 * fields go through a custom converter.
 */
using System;
using System.Text.Json.Serialization;
using GalteVan.Communicator.BusinessLogic.Converters.Json;

namespace GalteVan.Communicator.BusinessLogic.Models
{
    public class User
    {
        public long Id { get; init; }
        public UserType Type { get; init; }
        public string Name { get; init; }
        public bool Status { get; init; }
        public string Position { get; init; }

        [JsonPropertyName("department")]
        public long DepartmentId { get; init; }
        /// <summary>
        /// Starts as an empty string, so it stays non-null when the JSON has no department_name.
        /// </summary>
        [JsonPropertyName("department_name")]
        public string DepartmentName { get; init; } = "";
        public bool Sex { get; init; }
        [JsonPropertyName("use_photo")]
        public bool UsePhoto { get; init; }
        [JsonPropertyName("photo_id")]
        public long PhotoId { get; init; }
        /// <summary>
        /// It is the only property with a public setter, so the status message can be replaced
        /// after the object is built.
        /// </summary>
        [JsonPropertyName("status_message")]
        public string StatusMessage { get; set; }
        public string Email { get; init; }
        public string Photo { get; init; }
        [JsonPropertyName("work_state")]
        public WorkState WorkState { get; init; }
        /// <summary>
        /// The named converter reads and writes this DateTime in place of the default handling;
        /// WorkStateEnd uses the same converter.
        /// </summary>
        [JsonPropertyName("work_state_start")]
        [JsonConverter(typeof(TicksStringFromFileTimeConverter))]
        public DateTime WorkStateStart { get; init; }
        [JsonPropertyName("work_state_end")]
        [JsonConverter(typeof(TicksStringFromFileTimeConverter))]
        public DateTime WorkStateEnd { get; init; }
        [JsonPropertyName("last_activity")]
        public string LastActivity { get; init; }
        [JsonPropertyName("phone_mobile")]
        public string MobileNumber { get; init; }
    }
}
