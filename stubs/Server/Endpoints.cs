// Stand-in server: the HTTP endpoints, each answering in the JSON names that the app's models read.
using OtpNet;

namespace GalteVan.Server;

public static class Endpoints
{
    private const string CookieName = "LLT";

    // The app's UserType values.
    private const int UserTypeUser = 0, UserTypeGroup = 1, UserTypeDepartment = 2;

    public static void Map(WebApplication app, ServerState state)
    {
        app.MapPost("/server/login", async (HttpContext context) =>
        {
            var form = await context.Request.ReadFormAsync();
            var user = state.Seed.Users.FirstOrDefault(u => u.Login == form["login"].ToString() && u.Password == form["password"].ToString());
            if (user == null)
                return Results.Json(new { error = "Wrong login or password" }, statusCode: 401);
            if (user.OtpSecret != null)
            {
                var otp = form["otp"].ToString();
                if (otp.Length == 0 || !new Totp(Base32Encoding.ToBytes(user.OtpSecret)).VerifyTotp(otp, out _, VerificationWindow.RfcSpecifiedNetworkDelay))
                    return Results.Json(new
                    {
                        error = otp.Length == 0 ? null : "Wrong one-time code",
                        auth_2fa = new { required_otp = true, required_activate = false },
                        localization = new { otp = "Enter the one-time code from your authenticator app" }
                    }, statusCode: 401);
            }
            var session = state.Open(user);
            context.Response.Cookies.Append(CookieName, session.Cookie, new CookieOptions { Path = "/", Secure = true, HttpOnly = true });
            return Results.Json(new
            {
                company = state.Seed.Company, id = 1, user_id = user.Id, tabs = 0, modules = new[] { 19 }, upload_max = 50 * 1024 * 1024,
                srv_build = 1, telephony_build = 1, modules_edit = Array.Empty<long>(), language = 0, translate_enabled = true
            });
        });

        app.MapPost("/server/logout", (HttpContext context) =>
        {
            if (context.Request.Cookies.TryGetValue(CookieName, out var cookie))
                state.Close(cookie);
            return Results.Ok();
        });

        app.MapGet("/server/users/list", (HttpContext context, string? users) => Authorized(context, state, _ =>
        {
            var ids = users?.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(long.Parse).ToHashSet();
            var list = state.Seed.Users.Where(u => ids == null || ids.Contains(u.Id)).Select(u => UserJson(state, u)).ToList();
            if (ids == null)
            {
                list.AddRange(state.Seed.Departments.Select(d => UnitJson(d, UserTypeDepartment)));
                list.AddRange(state.Seed.Groups.Select(g => UnitJson(g, UserTypeGroup)));
            }
            return Results.Json(list);
        }));

        app.MapGet("/server/users/photo/{userId:long}/{photoId:long}", (HttpContext context, long userId, long photoId) => Authorized(context, state, _ =>
        {
            var user = state.Seed.Users.FirstOrDefault(u => u.Id == userId);
            var photo = user == null ? null : PhotoOf(state, user);
            return photo == null ? Results.NotFound() : Results.Bytes(Convert.FromBase64String(photo), "image/png");
        }));

        app.MapPost("/server/history", async (HttpContext context) =>
        {
            var session = state.Find(CookieOf(context));
            if (session == null)
                return Results.StatusCode(401);
            var form = await context.Request.ReadFormAsync();
            long.TryParse(form["tid"], out var tid);
            // next_tid is read before the answer is made, so that what changes meanwhile comes with the next poll.
            var nextTid = state.LastTid;
            var (items, changed) = state.HistorySince(tid, session.User.Id);
            var chats = state.Chats.ModuleItems(session.User.Id, form["module_19"], tid);
            if (items.Count == 0 && chats.Count == 0 && context.Request.Headers["X-Suspending-Request"] == "true")
            {
                // The long poll: wait until something happens or the time runs out.
                await Task.WhenAny(changed, Task.Delay(TimeSpan.FromSeconds(state.Seed.HistoryPollSeconds), context.RequestAborted));
                if (state.Find(CookieOf(context)) == null)
                    return Results.StatusCode(401);
                nextTid = state.LastTid;
                items = state.HistorySince(tid, session.User.Id).Items;
                chats = state.Chats.ModuleItems(session.User.Id, form["module_19"], tid);
            }
            return Results.Json(new { history = items, next_tid = nextTid, modules = new Dictionary<string, object> { ["19"] = chats } });
        });

        app.MapGet("/telephony/request_session", (HttpContext context) =>
            Authorized(context, state, session => Results.Json(new { key = session.TelephonyKey })));
    }

    public static string? CookieOf(HttpContext context) =>
        context.Request.Cookies.TryGetValue(CookieName, out var cookie) ? cookie : null;

    /// <summary>Runs the handler for a live session, else answers 401.</summary>
    public static IResult Authorized(HttpContext context, ServerState state, Func<Session, IResult> handler)
    {
        var session = state.Find(CookieOf(context));
        return session == null ? Results.StatusCode(401) : handler(session);
    }

    private static Dictionary<string, object?> UserJson(ServerState state, SeedUser user) => new()
    {
        ["id"] = user.Id, ["type"] = UserTypeUser, ["name"] = user.Name, ["status"] = false, ["position"] = user.Position,
        ["department"] = user.Department, ["department_name"] = state.Seed.Departments.FirstOrDefault(d => d.Id == user.Department)?.Name ?? "",
        ["sex"] = false, ["use_photo"] = PhotoOf(state, user) != null, ["email"] = user.Email, ["work_state"] = 0, ["phone_mobile"] = user.Phone,
        // Photo ids are unique (the app caches photos by id): the user's id, a changed photo a new one.
        ["photo_id"] = PhotoOf(state, user) == null ? 0 : state.Profiles.GetValueOrDefault(user.Id)?.PhotoId ?? user.Id,
        ["status_message"] = state.Profiles.GetValueOrDefault(user.Id)?.StatusMessage
    };

    private static string? PhotoOf(ServerState state, SeedUser user) => state.Profiles.GetValueOrDefault(user.Id)?.Photo ?? user.Photo;

    private static Dictionary<string, object?> UnitJson(SeedUnit unit, int type) => new()
    {
        ["id"] = unit.Id, ["type"] = type, ["name"] = unit.Name
    };
}
