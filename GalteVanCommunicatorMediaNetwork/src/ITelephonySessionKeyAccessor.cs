using System.Threading.Tasks;

namespace GalteVan.Communicator.MediaNetwork.Telephony;

/// <summary>
/// Supplies the session key used when authorizing with the media server.
/// </summary>
public interface ITelephonySessionKeyAccessor
{
    /// <summary>
    /// Gets telephony session key required for network authorization.
    /// Valid only for current call.
    /// Called from background thread!
    /// </summary>
    Task<string?> GetTelephonySessionKeyAsync(CancellationToken cancellationToken);
}
