using GalteVan.Communicator.Controls.RichText;

namespace GalteVan.Communicator.Controls.Chats;

/// <summary>An inline piece of a message's text.</summary>
public class ChatMessagesTextFragmentViewModel
{
    /// <summary>Fragment text.</summary>
    public required string Text { get; init; }
    /// <summary>True when the fragment is a clickable link.</summary>
    public bool IsLink { get; init; }
    /// <summary>Command invoked when the link is clicked.</summary>
    public Command<ClickArgs>? ClickCommand { get; init; }
    /// <summary>True when the fragment belongs to a system message.</summary>
    public bool IsSystemMessage { get; init; }
}
