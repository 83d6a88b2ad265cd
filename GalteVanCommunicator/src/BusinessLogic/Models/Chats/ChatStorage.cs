using System.Collections.Concurrent;

namespace GalteVan.Communicator.BusinessLogic.Models.Chats;

/// <summary>
/// Contents of chats.dat: opened chats, the last opened chat and the last tid seen per chat.
/// </summary>
public class ChatStorage
{
    public long LastMessageTid { get; set; }
    public long LastOpenedChatId { get; set; }
    public IReadOnlyList<long> OpenedChatIds { get; set; }
    public ConcurrentDictionary<long, long> LastTidMap { get; init; } = new();
}
