// Stand-in server: the chats, their messages and attachments, kept in memory and shared between the logged-in users, in
// the JSON that the app's Chat, ChatListItem, ChatCommandResponse, ChatReceiveMessagesResponse and ChatModuleItem read.
// Every change takes a tid from ServerState (a history item or Touch), which wakes the history long polls.
namespace GalteVan.Server;

/// <summary>A file sent into a chat; Preview is the image's size, null for a file that is no image.</summary>
public sealed record StoredAttachment(long Id, long ChatId, string Name, string Mime, byte[] Content, (int Width, int Height)? Preview);

/// <summary>A participant that a message tells of: Action 1 added, 0 removed (the app's ChatMessageUserAction).</summary>
public sealed record StoredMessageUser(long Id, string Name, int Action);

/// <summary>One chat message; Tid is the server change that made it.</summary>
public sealed record StoredMessage(long Tid, int Index, DateTime CreatedAt, int Type, long AuthorId, string AuthorName, long UserId,
    string UserName, string Text, StoredAttachment[]? Attachments, StoredMessageUser[]? Users);

/// <summary>A team chat (group 0) between its author and assigned users, or a site visitor's public chat in a group.</summary>
public sealed class StoredChat
{
    public long Id { get; init; }
    public long GroupId { get; init; }
    public long AuthorId { get; init; }
    public string AuthorName { get; init; } = "";
    public string? Email { get; init; }
    public string? Phone { get; init; }
    public string? Company { get; init; }
    public string? IpAddress { get; init; }
    public DateTime CreatedAt { get; } = DateTime.UtcNow;
    public int Status { get; set; }
    public long LastTid { get; set; }
    public List<long> Assigned { get; set; } = [];
    public List<StoredMessage> Messages { get; } = [];
}

/// <summary>The chats shared between the logged-in users; each method takes the store's lock.</summary>
public sealed class ChatStore(ServerState state)
{
    // The app's ChatStatus values, GaltevanChatMessageType.Message, ChatHistoryType values and the chat module (Modules.CHAT).
    public const int StatusActive = 1, StatusWaiting = 2, StatusClosed = 4, MessageTypeText = 0, ChatModule = 19;
    public const string HistoryMessage = "0", HistoryNewChat = "1", HistoryOnline = "2";

    private readonly object m_lock = new();
    private readonly Dictionary<long, StoredChat> m_chats = [];
    private readonly Dictionary<long, StoredAttachment> m_attachments = [];
    private long m_lastId;

    /// <summary>A team chat is seen by its author and assigned users; a public chat by every user (the operators of its group).</summary>
    public static bool CanSee(StoredChat chat, long userId) =>
        chat.GroupId != 0 || chat.AuthorId == userId || chat.Assigned.Contains(userId);

    public StoredChat? Find(long chatId)
    {
        lock (m_lock)
            return m_chats.GetValueOrDefault(chatId);
    }

    /// <summary>Starts a team chat, or (unless forceNew) finds the open one with just these participants.</summary>
    public StoredChat Start(SeedUser author, long[] assigned, bool forceNew)
    {
        var participants = assigned.Append(author.Id).ToHashSet();
        lock (m_lock)
        {
            var chat = forceNew ? null : m_chats.Values.FirstOrDefault(c => c.GroupId == 0 && c.Status != StatusClosed
                && participants.SetEquals(c.Assigned.Append(c.AuthorId)));
            if (chat != null)
                return chat;
            chat = new StoredChat
            {
                Id = ++m_lastId, AuthorId = author.Id, AuthorName = author.Name, Status = StatusActive,
                Assigned = assigned.Where(id => id != author.Id).Distinct().ToList()
            };
            m_chats[chat.Id] = chat;
            chat.LastTid = Notify(chat, HistoryNewChat);
            return chat;
        }
    }

    /// <summary>Starts a site visitor's public chat in the group, waiting for an operator.</summary>
    public StoredChat StartPublic(long groupId, string name, string? email, string? phone, string? company, string? ipAddress)
    {
        lock (m_lock)
        {
            var chat = new StoredChat
            {
                Id = ++m_lastId, GroupId = groupId, AuthorName = name, Email = email, Phone = phone, Company = company,
                IpAddress = ipAddress, Status = StatusWaiting
            };
            m_chats[chat.Id] = chat;
            chat.LastTid = Notify(chat, HistoryNewChat);
            return chat;
        }
    }

    /// <summary>
    /// Adds a message by the user (null: the public chat's visitor). An operator who writes into a public chat joins it.
    /// Users: the participants that the message tells were added or removed.
    /// </summary>
    public void Post(StoredChat chat, SeedUser? author, string text, StoredAttachment[]? attachments = null, StoredMessageUser[]? users = null)
    {
        lock (m_lock)
        {
            if (author != null && users == null && chat.GroupId != 0 && !chat.Assigned.Contains(author.Id))
            {
                chat.Assigned.Add(author.Id);
                chat.Status = StatusActive;
            }
            // The history item tells the participants' apps (ChatService opens the chat), and its tid orders the message.
            var tid = Notify(chat, HistoryMessage);
            chat.Messages.Add(new StoredMessage(tid, chat.Messages.Count, DateTime.UtcNow, MessageTypeText, author?.Id ?? 0,
                author?.Name ?? chat.AuthorName, author?.Id ?? 0, author?.Name ?? chat.AuthorName, text, attachments, users));
            chat.LastTid = tid;
        }
    }

    /// <summary>Replaces the assigned users, with a message that tells who was added and removed.</summary>
    public void Assign(StoredChat chat, SeedUser by, long[] assigned)
    {
        lock (m_lock)
        {
            var users = assigned.Except(chat.Assigned).Select(id => new StoredMessageUser(id, NameOf(id), 1))
                .Concat(chat.Assigned.Except(assigned).Select(id => new StoredMessageUser(id, NameOf(id), 0))).ToArray();
            if (users.Length == 0)
                return;
            // A removed user's app learns it from the history poll's module 19 (the chat reported as denied).
            chat.Assigned = assigned.Distinct().ToList();
            Post(chat, by, "", users: users);
        }
    }

    public void Close(StoredChat chat)
    {
        lock (m_lock)
        {
            chat.Status = StatusClosed;
            chat.LastTid = state.Touch();
        }
    }

    public StoredAttachment AddAttachment(long chatId, string name, string mime, byte[] content)
    {
        lock (m_lock)
        {
            var attachment = new StoredAttachment(++m_lastId, chatId, name, mime, content, ImageSize(content));
            m_attachments[attachment.Id] = attachment;
            return attachment;
        }
    }

    /// <summary>The attachment, when the user may see its chat.</summary>
    public StoredAttachment? Attachment(long attachmentId, long userId)
    {
        lock (m_lock)
            return m_attachments.TryGetValue(attachmentId, out var a) && CanSee(m_chats[a.ChatId], userId) ? a : null;
    }

    /// <summary>
    /// chat/list: the user's chats created between the file times from and to (0: unbounded), newest first, at most count
    /// (0: all), whose topic, names or messages hold the keyword; with the last message when asked.
    /// </summary>
    public List<Dictionary<string, object?>> List(long userId, int count, string? keyword, long from, long to, bool lastMessage)
    {
        lock (m_lock)
        {
            return m_chats.Values
                .Where(c => CanSee(c, userId) && (from <= 0 || c.CreatedAt.ToFileTimeUtc() >= from) && (to <= 0 || c.CreatedAt.ToFileTimeUtc() <= to)
                    && (string.IsNullOrEmpty(keyword) || c.Assigned.Select(NameOf).Append(c.AuthorName)
                        .Concat(c.Messages.Select(m => m.Text)).Any(t => t.Contains(keyword, StringComparison.OrdinalIgnoreCase))))
                .OrderByDescending(c => c.CreatedAt)
                .Take(count > 0 ? count : int.MaxValue)
                .Select(c =>
                {
                    var json = Header(c, userId);
                    json["assigned"] = c.Assigned.ToArray();
                    json["ip_geo"] = null;
                    json["last_message"] = lastMessage && c.Messages.Count > 0 ? MessageJson(c.Messages[^1]) : null;
                    return json;
                })
                .ToList();
        }
    }

    /// <summary>chat/dialog/info: the whole chat with all its messages.</summary>
    public Dictionary<string, object?> ChatJson(StoredChat chat, long userId)
    {
        lock (m_lock)
        {
            var json = Header(chat, userId);
            json["date"] = chat.CreatedAt.ToString("yyyy-MM-dd HH:mm");
            foreach (var (key, value) in State(chat, userId, 0))
                json[key] = value;
            return json;
        }
    }

    /// <summary>The chat's state and its messages after the tid (ChatCommandResponse, ChatReceiveMessagesResponse, ChatModuleItem).</summary>
    public Dictionary<string, object?> StateJson(StoredChat chat, long userId, long afterTid)
    {
        lock (m_lock)
            return State(chat, userId, afterTid);
    }

    /// <summary>
    /// The history poll's module 19: for each chat the app tracks (module_19 = "[id;lastTid,...]") that changed after both
    /// its tracked tid and the poll's tid, its state and the messages after the tracked tid; a chat the user may no longer
    /// see is reported as denied. Unknown chats are left out.
    /// </summary>
    public List<Dictionary<string, object?>> ModuleItems(long userId, string? tracked, long tid)
    {
        var items = new List<Dictionary<string, object?>>();
        lock (m_lock)
        {
            foreach (var pair in (tracked ?? "").Trim('[', ']').Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = pair.Split(';');
                if (!long.TryParse(parts[0], out var chatId) || !m_chats.TryGetValue(chatId, out var chat))
                    continue;
                long.TryParse(parts.ElementAtOrDefault(1), out var lastTid);
                if (!CanSee(chat, userId))
                    items.Add(new() { ["id"] = chatId, ["accessdenied"] = true });
                else if (chat.LastTid > Math.Max(lastTid, tid))
                    items.Add(State(chat, userId, lastTid));
            }
        }
        return items;
    }

    /// <summary>The names of a user, group or department id (an assigned id may be any of them).</summary>
    public string NameOf(long id) =>
        state.Seed.Users.FirstOrDefault(u => u.Id == id)?.Name ?? state.Seed.Groups.Concat(state.Seed.Departments).FirstOrDefault(u => u.Id == id)?.Name ?? "";

    /// <summary>Adds the chat's history item for its participants (every user for a public chat) and returns its tid.</summary>
    private long Notify(StoredChat chat, string type)
    {
        var users = chat.GroupId != 0 ? state.Seed.Users.Select(u => u.Id) : chat.Assigned.Append(chat.AuthorId);
        return state.AddHistory(users.Distinct().ToArray(), ChatModule, type, chat.Id.ToString(), []);
    }

    // What ChatListItem and Chat share.
    private static Dictionary<string, object?> Header(StoredChat chat, long userId) => new()
    {
        ["id"] = chat.Id, ["status"] = chat.Status, ["group_id"] = chat.GroupId, ["author_id"] = chat.AuthorId,
        ["name"] = chat.AuthorName, ["date64"] = chat.CreatedAt.Ticks.ToString(), ["transfer_files"] = true,
        ["joined"] = chat.AuthorId == userId || chat.Assigned.Contains(userId), ["company"] = chat.Company, ["email"] = chat.Email,
        ["phone"] = chat.Phone, ["ip_addr"] = chat.IpAddress, ["last_tid"] = chat.LastTid
    };

    private Dictionary<string, object?> State(StoredChat chat, long userId, long afterTid) => new()
    {
        ["id"] = chat.Id, ["status"] = chat.Status, ["transfer_files"] = true,
        ["joined"] = chat.AuthorId == userId || chat.Assigned.Contains(userId),
        ["assigned"] = chat.Assigned.Select((id, i) => new { id, order = i, name = NameOf(id) }).ToArray(),
        ["count"] = chat.Messages.Count, ["last_tid"] = chat.LastTid,
        ["messages"] = chat.Messages.Where(m => m.Tid > afterTid).Select(MessageJson).ToArray()
    };

    /// <summary>
    /// A message as the app's ChatMessageFromArrayConverter reads it: [index, created (file time), type, author_id,
    /// author_name, user_id, user_name, message, attachments, users].
    /// </summary>
    private static object?[] MessageJson(StoredMessage m) =>
    [
        m.Index, m.CreatedAt.ToFileTimeUtc(), m.Type, m.AuthorId, m.AuthorName, m.UserId, m.UserName, m.Text,
        // The attachment's type is not read by the app: 1 marks an image, 0 another file.
        m.Attachments?.Select(a => new
        {
            id = a.Id, name = a.Name, mime = a.Mime, size = a.Content.Length, type = a.Preview == null ? 0 : 1,
            preview = a.Preview is { } p ? new { width = p.Width, height = p.Height } : null
        }).ToArray(),
        m.Users?.Select(u => new { id = u.Id, name = u.Name, action = u.Action }).ToArray()
    ];

    /// <summary>The width and height of a PNG, GIF or JPEG image; null for other content.</summary>
    private static (int, int)? ImageSize(byte[] b)
    {
        if (b.Length > 24 && b[0] == 0x89 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G')
            return (b[16] << 24 | b[17] << 16 | b[18] << 8 | b[19], b[20] << 24 | b[21] << 16 | b[22] << 8 | b[23]);
        if (b.Length > 10 && b[0] == 'G' && b[1] == 'I' && b[2] == 'F')
            return (b[6] | b[7] << 8, b[8] | b[9] << 8);
        // JPEG: walk the segments to a start-of-frame (C0..CF, but C4, C8 and CC are other segments).
        for (int i = 2; b.Length > 3 && b[0] == 0xFF && b[1] == 0xD8 && i + 9 < b.Length && b[i] == 0xFF; i += 2 + (b[i + 2] << 8 | b[i + 3]))
        {
            if (b[i + 1] >= 0xC0 && b[i + 1] <= 0xCF && b[i + 1] != 0xC4 && b[i + 1] != 0xC8 && b[i + 1] != 0xCC)
                return (b[i + 7] << 8 | b[i + 8], b[i + 5] << 8 | b[i + 6]);
        }
        return null;
    }
}
