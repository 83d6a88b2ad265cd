/*
 * Wraps every outgoing HTTP request so that a unique-user cookie is ensured in the shared cookie
 * container before sending. After the response arrives, the id is refreshed from what the server
 * returned.
 */
using System.Net;
using GalteVan.Communicator.BusinessLogic.Services;

namespace GalteVan.Communicator.BusinessLogic.NetworkClients;

/// <summary>
/// Handler to update cookies before/after requests
/// </summary>
public sealed class FintezaCookieResponseHandler(
    HttpMessageHandler innerHandler,
    CookieContainer cookieContainer,
    FintezaCookieService fintezaCookieService) : DelegatingHandler(innerHandler)
{
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        await fintezaCookieService.EnsureUniqueUserCookieAsync(cookieContainer, request.RequestUri).ConfigureAwait(false);

        HttpResponseMessage response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);

        // Prefers the URI of the request attached to the response and falls back to the original
        // request's URI when that is null.
        await fintezaCookieService.UpdateUniqueUserIdFromServerAsync(cookieContainer, response.RequestMessage?.RequestUri ?? request.RequestUri).ConfigureAwait(false);

        return response;
    }
}
