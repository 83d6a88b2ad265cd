// Stand-in server: the user's settings kept on the server (the favourite contacts, in memory per user), and the history
// item that tells the user's apps of a change; the user's profile changes (status message, photo), told to every app.
using System.Collections.Concurrent;

namespace GalteVan.Server;

/// <summary>Maps server/users/settings, server/users/settings/update and server/users/profile/update.</summary>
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

        // A user changes their status message or photo (base64 PNG), as on the web: every app is told by a history item
        // (status_message, changed_photo) and reads the user again from server/users/list?users=.
        app.MapPost("/server/users/profile/update", async (HttpContext context) =>
        {
            var form = await ChatEndpoints.FormOf(context);
            return Endpoints.Authorized(context, state, session =>
            {
                var old = state.Profiles.GetValueOrDefault(session.User.Id);
                string? status = form.ContainsKey("status_message") ? form["status_message"].ToString() : old?.StatusMessage;
                string? photo = form.ContainsKey("photo") ? form["photo"].ToString() is { Length: > 0 } given ? given : null : old?.Photo;
                state.Profiles[session.User.Id] = new UserProfile(status, photo, (old?.PhotoId ?? session.User.Id) + (form.ContainsKey("photo") ? 1000 : 0));
                state.AddHistory(null, ServerModule, UserChanged, session.User.Id.ToString(),
                    new() { ["status_message"] = status, ["changed_photo"] = form.ContainsKey("photo") });
                return Results.Ok();
            });
        });
    }
}
