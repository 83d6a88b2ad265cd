// Stand-in server: the chat endpoints (chat/*, home/translate) on the chats that ChatStore keeps, each answering in the
// JSON names that the app's models read; and POST chat/visitor, which stands in for the site's chat widget, so that a
// visitor's public chat can be had.
using System.Collections.Concurrent;
using Microsoft.Extensions.Primitives;

namespace GalteVan.Server;

/// <summary>Maps the chat endpoints onto the server's ChatStore.</summary>
internal static class ChatEndpoints
{
    public static void Map(WebApplication app, ServerState state)
    {
        var chats = state.Chats;
        var online = new ConcurrentDictionary<long, bool>();

        // A chat the user may see, else the status to answer.
        (StoredChat? Chat, IResult? Error) Open(long chatId, Session session)
        {
            var chat = chats.Find(chatId);
            return chat == null ? (null, Results.NotFound())
                : ChatStore.CanSee(chat, session.User.Id) ? (chat, null) : (null, Results.StatusCode(403));
        }

        app.MapGet("/chat/list", (HttpContext context, int? count, string? keyword, long? dt_from, long? dt_to, int? last_message) =>
            Endpoints.Authorized(context, state, session =>
                Results.Json(chats.List(session.User.Id, count ?? 0, keyword, dt_from ?? 0, dt_to ?? 0, last_message == 1))));

        app.MapGet("/chat/dialog/info", (HttpContext context, long dialog_id) => Endpoints.Authorized(context, state, session =>
        {
            var (chat, error) = Open(dialog_id, session);
            return error ?? Results.Json(chats.ChatJson(chat!, session.User.Id));
        }));

        // group_id (sent as 0) asks for a new chat even when an open one has the same participants.
        app.MapGet("/chat/dialog/new", (HttpContext context, string? assigned, long? group_id) => Endpoints.Authorized(context, state, session =>
            Results.Json(new { dialog_id = chats.Start(session.User, Ids(assigned), group_id != null).Id })));

        app.MapPost("/chat/dialog/assign", async (HttpContext context) =>
        {
            var form = await FormOf(context);
            return Endpoints.Authorized(context, state, session => Command(form, "tid", session, chat => chats.Assign(chat, session.User, Ids(form["assigned"]))));
        });

        app.MapPost("/chat/dialog/close", async (HttpContext context) =>
        {
            var form = await FormOf(context);
            return Endpoints.Authorized(context, state, session => Command(form, "tid", session, chats.Close));
        });

        // A text (form message), or files (multipart, each part named attachments) sent as one message.
        app.MapPost("/chat/send", async (HttpContext context) =>
        {
            var form = await FormOf(context);
            var files = new List<(string Name, string Mime, byte[] Content)>();
            foreach (var file in form.Files.GetFiles("attachments"))
            {
                using var content = new MemoryStream();
                await file.CopyToAsync(content);
                files.Add((file.FileName, string.IsNullOrEmpty(file.ContentType) ? "application/octet-stream" : file.ContentType, content.ToArray()));
            }
            return Endpoints.Authorized(context, state, session =>
            {
                if (files.Count == 0)
                    return Command(form, "last_tid", session, chat => chats.Post(chat, session.User, form["message"].ToString()));
                var (chat, error) = Open(long.Parse(form["dialog_id"]!), session);
                if (error != null)
                    return error;
                var attachments = files.Select(f => chats.AddAttachment(chat!.Id, f.Name, f.Mime, f.Content)).ToArray();
                chats.Post(chat!, session.User, "", attachments);
                return Results.Json(attachments.Select(a => new { id = a.Id, name = a.Name }));
            });
        });

        // dialog_tid={chatId}_{lastTid}, repeated: each chat's messages after its tid.
        app.MapGet("/chat/receive", (HttpContext context) => Endpoints.Authorized(context, state, session =>
            Results.Json(context.Request.Query["dialog_tid"].Select(value => value!.Split('_'))
                .Select(parts => (Chat: chats.Find(long.Parse(parts[0])), Tid: long.Parse(parts[1])))
                .Where(p => p.Chat != null && ChatStore.CanSee(p.Chat, session.User.Id))
                .Select(p => chats.StateJson(p.Chat!, session.User.Id, p.Tid)))));

        app.MapGet("/chat/download/{attachmentId:long}", (HttpContext context, long attachmentId) => Endpoints.Authorized(context, state, session =>
            chats.Attachment(attachmentId, session.User.Id) is { } a ? Results.File(a.Content, a.Mime, a.Name) : Results.NotFound()));

        // An image is its own preview; other files have none (the app asks only when the attachment has a preview).
        app.MapGet("/chat/preview/{attachmentId:long}", (HttpContext context, long attachmentId) => Endpoints.Authorized(context, state, session =>
            chats.Attachment(attachmentId, session.User.Id) is { Preview: not null } a ? Results.File(a.Content, a.Mime) : Results.NotFound()));

        // The user's public chat operator status; a change goes to the user's apps as the chat module's Online history item
        // (flags Reset: offline).
        app.MapGet("/chat/status/get", (HttpContext context) => Endpoints.Authorized(context, state, session =>
            Results.Json(new { status = online.GetValueOrDefault(session.User.Id) ? "online" : "offline" })));

        app.MapPost("/chat/status/set", async (HttpContext context) =>
        {
            var form = await FormOf(context);
            return Endpoints.Authorized(context, state, session =>
            {
                var isOnline = form["status"] == "1";
                online[session.User.Id] = isOnline;
                state.AddHistory([session.User.Id], ChatStore.ChatModule, ChatStore.HistoryOnline, session.User.Id.ToString(), [], isOnline ? 0 : 1);
                return Results.Json(new { status = isOnline ? "online" : "offline" });
            });
        });

        // The public chat groups the user is an operator of: the seed gives no members, so every user is in every group.
        app.MapGet("/chat/group/count", (HttpContext context) => Endpoints.Authorized(context, state, _ =>
            Results.Json(new { count = state.Seed.Groups.Length })));

        // Fast phrases as the app's PhraseGroupArrayConverter reads them: {"groupId": ["phrase", ...]}.
        app.MapGet("/chat/group/phrases/{group}", (HttpContext context, string group) => Endpoints.Authorized(context, state, _ =>
            Results.Json(state.Seed.PhraseGroups.Where(g => group == "all" || g.GroupId.ToString() == group)
                .ToDictionary(g => g.GroupId.ToString(), g => g.Phrases))));

        // A plain stand-in for the translation service: the words in reverse order, marked with the target language id;
        // the source language is the one asked for (0: not detected).
        app.MapPost("/home/translate", async (HttpContext context) =>
        {
            var form = await FormOf(context);
            return Endpoints.Authorized(context, state, _ => Results.Json(new
            {
                text = $"[{form["target"]}] " + string.Join(' ', form["text"].ToString().Split(' ').Reverse()),
                source = int.TryParse(form["source"], out var source) ? source : 0,
                target = int.Parse(form["target"]!)
            }));
        });

        // The site's chat widget: a visitor starts a public chat in a group (form group_id, name, email, phone, company,
        // message) or writes into one (dialog_id, message). No log-in: the visitor is not a user.
        app.MapPost("/chat/visitor", async (HttpContext context) =>
        {
            var form = await FormOf(context);
            var chat = long.TryParse(form["dialog_id"], out var chatId) ? chats.Find(chatId)
                : chats.StartPublic(long.TryParse(form["group_id"], out var groupId) ? groupId : state.Seed.Groups[0].Id, form["name"].ToString(),
                    form["email"], form["phone"], form["company"], context.Connection.RemoteIpAddress?.ToString());
            if (chat == null || chat.GroupId == 0)
                return Results.NotFound();
            if (form["message"].ToString().Length > 0)
                chats.Post(chat, null, form["message"].ToString());
            return Results.Json(new { dialog_id = chat.Id });
        });

        // Runs a command on the form's dialog_id and answers the chat's state with the messages after the form's tid.
        IResult Command(IFormCollection form, string tidName, Session session, Action<StoredChat> command)
        {
            var (chat, error) = Open(long.Parse(form["dialog_id"]!), session);
            if (error != null)
                return error;
            command(chat!);
            long.TryParse(form[tidName], out var tid);
            return Results.Json(chats.StateJson(chat!, session.User.Id, tid));
        }
    }

    /// <summary>The request's form; empty when it has none (so that a request without a session gets its 401).</summary>
    public static async Task<IFormCollection> FormOf(HttpContext context) =>
        context.Request.HasFormContentType ? await context.Request.ReadFormAsync() : FormCollection.Empty;

    /// <summary>The ids of a comma-separated list.</summary>
    public static long[] Ids(StringValues csv) =>
        csv.ToString().Split(',', StringSplitOptions.RemoveEmptyEntries).Select(long.Parse).ToArray();
}
