namespace GalteVan.Communicator.Controls.Chats;

/// <summary>View model for a chat message that signals that participants were added/removed
/// to/from a chat.</summary>
public class ChatMessagesParticipantActionsViewModel
{
    public long Id { get; init; }

    /// <summary>
    /// This name is joined directly into the participant list text.
    /// </summary>
    public string Name { get; init; }

    /// <summary>True if participant was added to the chat. The flag selects the icon.</summary>
    public bool IsAdded { get; init; }
}
