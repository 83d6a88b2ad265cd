using Microsoft.Extensions.Logging;
using GalteVan.Communicator.BusinessLogic.NetworkClients;
using GalteVan.Communicator.MediaNetwork.Telephony;

namespace GalteVan.Communicator.BusinessLogic.Services;

/// <summary>
/// Gets the telephony session key from the server (telephony/request_session) for each
/// connection attempt; null when the request fails, which the authenticator treats as no key.
/// </summary>
public class TelephonySessionKeyAccessor : ITelephonySessionKeyAccessor
{
    private readonly GalteVanHttpClient m_galteVanHttpClient;
    private readonly ILogger<TelephonySessionKeyAccessor> m_logger;

    public TelephonySessionKeyAccessor(GalteVanHttpClient galteVanHttpClient, ILogger<TelephonySessionKeyAccessor> logger)
    {
        m_galteVanHttpClient = galteVanHttpClient;
        m_logger = logger;
    }

    public async Task<string?> GetTelephonySessionKeyAsync(CancellationToken cancellationToken)
    {
        var result = await m_galteVanHttpClient.GetTelephonySessionKeyAsync(cancellationToken).ConfigureAwait(false);
        if (result.IsSuccess)
            return result.Result.Key;

        m_logger?.LogError($"Failed to get telephony session key. {result.FullMessage}");
        return null;
    }
}
