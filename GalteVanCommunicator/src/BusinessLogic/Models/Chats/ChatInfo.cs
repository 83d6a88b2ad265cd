using Microsoft.Extensions.Logging;

namespace GalteVan.Communicator.BusinessLogic.Models.Chats;

/// <summary>
/// A chat as the client keeps it: state, participants and the messages loaded so far (ordered by
/// Index). StateChanged and MessagesChanged tell the views of changes.
/// </summary>
public class ChatInfo
{
    private readonly object m_lock = new();
    private readonly long m_currentUserId;
    private readonly ILogger m_logger;
    private readonly List<ChatMessage> m_messages = new();
    private bool m_hasNewMessages;

    public ChatInfo(User currentUser, long id, ChatStatus status, long authorId, string authorName, long groupId, string topic,
        DateTime date, IEnumerable<long> assignedIds, long lastTid, IEnumerable<ChatMessage> messages, bool openedByUser, bool joined,
        ILogger logger, PublicUserInfo publicUserInfo)
    {
        m_currentUserId = currentUser?.Id ?? 0;
        m_logger = logger;
        Id = id;
        Status = status;
        AuthorId = authorId;
        AuthorName = authorName;
        GroupId = groupId;
        Topic = topic;
        Date = date;
        LastTid = lastTid;
        OpenedByUser = openedByUser;
        Joined = joined;
        PublicUserInfo = publicUserInfo;
        SetAssigned(assignedIds ?? []);
        if (messages != null)
        {
            MergeMessages(messages);
        }
        // A chat the user did not open counts as unread when its last message is someone else's.
        m_hasNewMessages = !openedByUser && IsLastMessageFromOthers();
    }

    public event Action<ChatInfo> StateChanged;
    public event Action<ChatMessage[]> MessagesChanged;

    public long Id { get; }
    public ChatStatus Status { get; private set; }
    public long AuthorId { get; }
    public string AuthorName { get; }
    public long GroupId { get; }
    public string Topic { get; private set; }
    public DateTime Date { get; }
    public long LastTid { get; private set; }
    public bool Joined { get; private set; }
    public bool OpenedByUser { get; set; }
    public PublicUserInfo PublicUserInfo { get; }
    public long[] AssignedIds { get; private set; }

    /// <summary>
    /// The author and the assigned users, without the current user; in a personal chat the first
    /// is the other person.
    /// </summary>
    public long[] ParticipantIds { get; private set; }

    /// <summary>
    /// Chats of the public groups (clients, contacts, assigned, custom) come from site visitors.
    /// </summary>
    public bool IsPublic => GroupId != ChatConstants.CHAT_GROUP_USERS && GroupId != ChatConstants.CHAT_GROUP_PERSONAL;
    public bool IsClosed => Status == ChatStatus.Closed;
    public bool IsInvolved => AssignedIds.Contains(m_currentUserId);

    public int MessagesCount
    {
        get { lock (m_lock) return m_messages.Count; }
    }

    public ChatMessage LastMessage
    {
        get { lock (m_lock) return m_messages.Count == 0 ? null : m_messages[^1]; }
    }

    /// <summary>
    /// Time of the last message, or the chat's date when it has none.
    /// </summary>
    public DateTime LastTimeModified => LastMessage is { } last && last.CreatedAt > Date ? last.CreatedAt : Date;

    public bool HasNewMessages
    {
        get => m_hasNewMessages;
        set
        {
            if (m_hasNewMessages == value)
                return;
            m_hasNewMessages = value;
            RaiseStateChanged();
        }
    }

    public IReadOnlyList<ChatMessage> GetMessages()
    {
        lock (m_lock)
        {
            return m_messages.ToArray();
        }
    }

    /// <summary>
    /// A null topic leaves the topic as it is. Returns true and raises StateChanged when anything
    /// changed.
    /// </summary>
    public bool UpdateState(ChatStatus status, string topic, long lastTid, bool joined)
    {
        bool updated = false;
        lock (m_lock)
        {
            if (Status != status) { Status = status; updated = true; }
            if (topic != null && Topic != topic) { Topic = topic; updated = true; }
            if (LastTid != lastTid) { LastTid = lastTid; updated = true; }
            if (Joined != joined) { Joined = joined; updated = true; }
        }
        if (updated)
        {
            RaiseStateChanged();
        }
        return updated;
    }

    /// <summary>
    /// Adds new messages and replaces those with the same Index; null assignedIds leaves the
    /// assigned users as they are. Raises MessagesChanged with the added or replaced messages.
    /// </summary>
    public bool AddMessages(IEnumerable<ChatMessage> chatMessages, IEnumerable<long> assignedIds)
    {
        bool assignedChanged = false;
        ChatMessage[] changed;
        lock (m_lock)
        {
            if (assignedIds != null)
            {
                var assigned = assignedIds.ToArray();
                if (!assigned.SequenceEqual(AssignedIds))
                {
                    SetAssigned(assigned);
                    assignedChanged = true;
                }
            }
            changed = MergeMessages(chatMessages);
        }
        if (assignedChanged)
        {
            RaiseStateChanged();
        }
        if (changed.Length > 0)
        {
            try
            {
                MessagesChanged?.Invoke(changed);
            }
            catch (Exception exception)
            {
                m_logger?.LogError(exception, $"Chat #{Id}: Error triggering messages changed: {exception.Message}");
            }
        }
        return assignedChanged || changed.Length > 0;
    }

    /// <summary>
    /// The chat has new messages when the server's LastTid is past the tid the user has seen and
    /// the last message is not the user's own.
    /// </summary>
    public void UpdateHasNewMessages(long lastTid)
    {
        HasNewMessages = LastTid > lastTid && IsLastMessageFromOthers();
    }

    /// <summary>
    /// True when the chat's participants (the current user aside) are exactly the given users.
    /// </summary>
    public bool CheckParticipantsMatch(IEnumerable<long> userIds)
    {
        var others = userIds.Where(u => u != m_currentUserId).ToHashSet();
        return others.SetEquals(ParticipantIds);
    }

    private bool IsLastMessageFromOthers()
    {
        var lastMessage = LastMessage;
        return lastMessage != null && lastMessage.AuthorId != m_currentUserId;
    }

    private void SetAssigned(IEnumerable<long> assignedIds)
    {
        AssignedIds = assignedIds.ToArray();
        ParticipantIds = AssignedIds.Prepend(AuthorId).Where(u => u > 0 && u != m_currentUserId).Distinct().ToArray();
    }

    // Called under m_lock (or from the constructor).
    private ChatMessage[] MergeMessages(IEnumerable<ChatMessage> chatMessages)
    {
        var changed = new List<ChatMessage>();
        foreach (var message in chatMessages)
        {
            if (message == null)
                continue;
            int i = m_messages.Count > 0 && m_messages[^1].Index < message.Index ? -1 : m_messages.FindIndex(m => m.Index >= message.Index);
            if (i < 0)
            {
                m_messages.Add(message);
            }
            else if (m_messages[i].Index != message.Index)
            {
                m_messages.Insert(i, message);
            }
            else if (!IsSameMessage(m_messages[i], message))
            {
                m_messages[i] = message;
            }
            else
            {
                continue;
            }
            changed.Add(message);
        }
        return changed.ToArray();
    }

    private static bool IsSameMessage(ChatMessage a, ChatMessage b)
    {
        return a.Message == b.Message && a.CreatedAt == b.CreatedAt && a.GaltevanChatMessageType == b.GaltevanChatMessageType
            && a.Attachments?.Length == b.Attachments?.Length && a.Users?.Length == b.Users?.Length;
    }

    private void RaiseStateChanged()
    {
        try
        {
            StateChanged?.Invoke(this);
        }
        catch (Exception exception)
        {
            m_logger?.LogError(exception, $"Chat #{Id}: Error triggering state changed: {exception.Message}");
        }
    }
}
