/*
 * Holds a login HTTP response: the status code and cookies alongside the fields of its JSON body,
 * with nested objects for two-factor state and localized texts. Snake_case JSON keys such as
 * user_id and upload_max reach their properties through JsonPropertyName. The rest bind by
 * property name as the serializer options allow.
 */
using System.Net;
using System.Text.Json.Serialization;

namespace GalteVan.Communicator.BusinessLogic.Models
{
    public class LoginResult
    {
        /// <summary>
        /// StatusCode and Cookies have plain setters, unlike the init-only body fields, so they can
        /// be assigned after the object is created.
        /// </summary>
        public HttpStatusCode StatusCode { get; set; }
        public Cookie[] Cookies { get; set; }

        public string Error { get; init; }
        [JsonPropertyName("auth_2fa")]
        public LoginTwoFactorAuthentication TwoFactorAuthentication { get; init; }
        public LoginLocalization Localization { get; init; }
        public string Company { get; init; }
        public long Id { get; init; }
        [JsonPropertyName("user_id")]
        public long UserId { get; init; }
        public long Tabs { get; init; }
        public long[] Modules { get; init; }
        [JsonPropertyName("upload_max")]
        public long UploadMax { get; init; }
        [JsonPropertyName("srv_build")]
        public long SrvBuild { get; init; }
        [JsonPropertyName("telephony_build")]
        public long TelephonyBuild { get; init; }
        [JsonPropertyName("modules_edit")]
        public long[] ModulesEdit { get; init; }
        /// <summary>
        /// The JSON key language maps to an integer id, not a language code.
        /// </summary>
        [JsonPropertyName("language")]
        public int LanguageId { get; init; }
        [JsonPropertyName("translate_enabled")]
        public bool TranslateEnabled { get; init; }
    }

    public class LoginTwoFactorAuthentication
    {
        [JsonPropertyName("required_otp")]
        public bool RequiredOtp { get; init; }
        [JsonPropertyName("required_activate")]
        public bool RequiredActivate { get; init; }
        public string Url { get; init; }
    }

    public class LoginLocalization
    {
        public string Otp { get; init; }
        [JsonPropertyName("required_2fa_activate")]
        public string RequiredTwoFactorActivate { get; init; }
        [JsonPropertyName("required_2fa_activate_desc")]
        public string RequiredTwoFactorActivateDescription { get; init; }
    }
}
