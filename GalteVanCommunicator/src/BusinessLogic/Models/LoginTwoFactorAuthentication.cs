/*
 * Carries two-factor login state deserialized from JSON: whether an OTP is required, whether
 * activation is required, and a URL.
 */
using System.Text.Json.Serialization;

namespace GalteVan.Communicator.BusinessLogic.Models;

public class LoginTwoFactorAuthentication
{
	[JsonPropertyName("required_otp")]
	public bool RequiredOtp { get; init; }

	[JsonPropertyName("required_activate")]
	public bool RequiredActivate { get; init; }

	/// <summary>
	/// Without a JsonPropertyName attribute, this binds under its own name.
	/// </summary>
	public string Url { get; init; }
}
