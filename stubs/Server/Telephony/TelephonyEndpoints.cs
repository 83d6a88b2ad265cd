// Stand-in server: the telephony endpoints: the gateway's long POST and the calls journal list.
using GalteVan.Communicator.MediaNetwork.Telephony.Serializers;
using Microsoft.AspNetCore.Mvc;

namespace GalteVan.Server.Telephony;

/// <summary>Maps POST /telephony/gateway and GET /telephony/api/journal/list onto one gateway and its journal.</summary>
internal static class TelephonyEndpoints
{
    public static void Map(WebApplication app, ServerState state)
    {
        var loggers = app.Services.GetRequiredService<ILoggerFactory>();
        var journal = new CallsJournal();
        var gateway = new TelephonyGateway(state, journal, new GatewayMessages(new NetMessagesSerializerFactory(loggers)),
            loggers.CreateLogger<TelephonyGateway>(), app.Lifetime.ApplicationStopping);

        app.MapPost("/telephony/gateway", (RequestDelegate)gateway.ServeAsync);
        app.MapGet("/telephony/api/journal/list", (HttpContext context, int? count, string? keyword, [FromQuery(Name = "dt_from")] long? from,
            [FromQuery(Name = "dt_to")] long? to) =>
            Endpoints.Authorized(context, state, session => Results.Json(journal.List(session.User.Id, count ?? 0, keyword, from ?? 0, to ?? 0))));
    }
}
