// Stand-in server: the user's settings kept on the server (the favourite contacts, in memory per user), and the history
// item that tells the user's apps of a change.
using System.Collections.Concurrent;

namespace GalteVan.Server;

/// <summary>Maps server/users/settings and server/users/settings/update.</summary>
internal static class UserSettingsEndpoints
{
    // The server module and its user-changed event (the app's Modules.SERVER and ServerChangeTypes.UserChanged).
    private const int ServerModule = 1;
    private const string UserChanged = "2";

    public static void Map(WebApplication app, ServerState state)
    {
        var favorites = new ConcurrentDictionary<long, long[]>();

        app.MapGet("/server/users/settings", (HttpContext context) => Endpoints.Authorized(context, state, session =>
            Results.Json(new { favorites = favorites.GetValueOrDefault(session.User.Id, []) })));

        // The app's NotificationService reads the item (record: the user) and, for communicator_settings, loads the settings again.
        app.MapPost("/server/users/settings/update", async (HttpContext context) =>
        {
            var form = await ChatEndpoints.FormOf(context);
            return Endpoints.Authorized(context, state, session =>
            {
                favorites[session.User.Id] = ChatEndpoints.Ids(form["favorites"]);
                state.AddHistory([session.User.Id], ServerModule, UserChanged, session.User.Id.ToString(), new() { ["communicator_settings"] = true });
                return Results.Ok();
            });
        });
    }
}
