/*
 * Reports an authentication outcome: an optional error, cookie and user id, and flags for whether
 * an OTP or two-factor activation is still needed.
 */
namespace GalteVan.Communicator.BusinessLogic.Models
{
    public record AuthenticationResult(bool IsSuccess,
                                       string? Error = null,
                                       string? AuthCookie = null,
                                       long UserId = 0,
                                       bool IsOtpRequired = false,
                                       bool IsTwoFactorActivationRequired = false,
                                       string? OtpLabel = null,
                                       string? ActivationUrl = null)
    {
        /// <summary>
        /// Prints only the three flags, so Error, AuthCookie, UserId, OtpLabel and ActivationUrl
        /// never appear in the string.
        /// </summary>
        public override string ToString()
            => $"AuthenticationResult {{ IsSuccess = {IsSuccess}, IsOtpRequired = {IsOtpRequired}, IsTwoFactorActivationRequired = {IsTwoFactorActivationRequired} }}";
    }
}
