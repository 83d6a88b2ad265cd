namespace GalteVan.Communicator.BusinessLogic.Models.Chats;

/// <summary>
/// Participant a system message tells of, and whether they were added or removed.
/// </summary>
public class ChatMessageUser
{
    public long Id { get; init; }
    public string Name { get; init; }
    public ChatMessageUserAction Action { get; init; }
}
