// Stand-in server: what the users make, kept in memory: sessions and the history that the long poll hands out.
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace GalteVan.Server;

public class Session(string cookie, SeedUser user)
{
    public string Cookie { get; } = cookie;
    public SeedUser User { get; } = user;
    public DateTime CreatedAt { get; } = DateTime.UtcNow;
    public string TelephonyKey { get; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
}

/// <summary>A user's status message and photo (base64 PNG) with its id, as the user set them.</summary>
public record UserProfile(string? StatusMessage, string? Photo, long PhotoId);

/// <summary>One history entry: which users see it (null: everyone) and the JSON object the poll returns.</summary>
public record HistoryEntry(long Tid, long[]? UserIds, Dictionary<string, object?> Item);

public class ServerState(Seed seed)
{
    private readonly ConcurrentDictionary<string, Session> m_sessions = new();
    private readonly List<HistoryEntry> m_history = [];
    private TaskCompletionSource m_changed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    // From the clock, so that a client which keeps its last tid across a server restart still sees what is new.
    private long m_lastTid = DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond;

    public Seed Seed { get; } = seed;

    /// <summary>The chats, their messages and attachments (ChatStore.cs).</summary>
    public ChatStore Chats => m_chats ??= new ChatStore(this);
    private ChatStore? m_chats;

    /// <summary>What users changed in their profiles (server/users/profile/update), by user id.</summary>
    public ConcurrentDictionary<long, UserProfile> Profiles { get; } = new();

    /// <summary>The open sessions (the telephony gateway finds a user's key among them).</summary>
    public IEnumerable<Session> Sessions => m_sessions.Values;

    public Session Open(SeedUser user)
    {
        var session = new Session(Convert.ToHexString(RandomNumberGenerator.GetBytes(24)), user);
        m_sessions[session.Cookie] = session;
        return session;
    }

    public void Close(string cookie) => m_sessions.TryRemove(cookie, out _);

    /// <summary>Drops a user's sessions, as the end of their lifetime does, and wakes the long polls (which then answer 401).</summary>
    public void Expire(long userId)
    {
        foreach (var session in Sessions.Where(s => s.User.Id == userId))
            Close(session.Cookie);
        Touch();
    }

    /// <summary>The live session of a cookie; a session older than the seed's lifetime is forgotten.</summary>
    public Session? Find(string? cookie)
    {
        if (cookie == null || !m_sessions.TryGetValue(cookie, out var session))
            return null;
        if (DateTime.UtcNow - session.CreatedAt > TimeSpan.FromSeconds(Seed.SessionLifetimeSeconds))
        {
            Close(cookie);
            return null;
        }
        return session;
    }

    public long LastTid => Interlocked.Read(ref m_lastTid);

    /// <summary>Adds a history item (module, type, record, data) and wakes the long polls.</summary>
    public long AddHistory(long[]? userIds, int moduleId, string typeId, string recordId, Dictionary<string, object?> data, int flags = 0)
    {
        TaskCompletionSource changed;
        long tid;
        lock (m_history)
        {
            tid = ++m_lastTid;
            m_history.Add(new HistoryEntry(tid, userIds, new()
            {
                ["tid"] = tid, ["date"] = DateTime.UtcNow.Ticks.ToString(), ["flags"] = flags, ["module_id"] = moduleId,
                ["type_id"] = typeId, ["record_id"] = recordId, ["data"] = data
            }));
            changed = m_changed;
            m_changed = new(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        changed.TrySetResult();
        return tid;
    }

    /// <summary>Wakes the long polls without a history item (a chat changed: module 19 is read per poll).</summary>
    public long Touch()
    {
        TaskCompletionSource changed;
        long tid;
        lock (m_history)
        {
            tid = ++m_lastTid;
            changed = m_changed;
            m_changed = new(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        changed.TrySetResult();
        return tid;
    }

    public (List<Dictionary<string, object?>> Items, Task Changed) HistorySince(long tid, long userId)
    {
        lock (m_history)
            return (m_history.Where(h => h.Tid > tid && (h.UserIds == null || h.UserIds.Contains(userId))).Select(h => h.Item).ToList(),
                m_changed.Task);
    }
}
