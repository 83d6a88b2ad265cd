using System.ComponentModel;
using GalteVan.Communicator.Controls.RichText;

namespace GalteVan.Communicator.Controls.Chats;

/// <summary>
/// Per-message part of a <see cref="ChatMessagesGroupViewModel"/>.
/// </summary>
/// <remarks>
/// <see cref="TextFragments"/> raises <see cref="PropertyChanged"/> when it is
/// replaced by a translation or restored.
/// </remarks>
public class ChatMessagesItemViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// The original fragments are captured once, here. Later translations never overwrite them, so
    /// CancelTranslation can always restore the text the item was built with.
    /// </summary>
    public ChatMessagesItemViewModel(IReadOnlyList<ChatMessagesTextFragmentViewModel> textFragments)
    {
        TextFragments = textFragments;
        m_originalTextFragments = textFragments;
    }

    /// <summary>Record index of the message within the chat.</summary>
    public long Index { get; init; }

    /// <summary>Sender user id.</summary>
    public long UserId { get; init; }

    /// <summary>Message creation time.</summary>
    public DateTime CreatedAt { get; init; }

    /// <summary>Command invoked when a link in the message is clicked.</summary>
    public Command<ClickArgs>? OpenLinkCommand { get; init; }

    /// <summary>Command bound to hover.</summary>
    public Command<bool>? HoverCommand { get; set; }

    /// <summary>Message body fragments.</summary>
    public IReadOnlyList<ChatMessagesTextFragmentViewModel> TextFragments { get; private set; }

    /// <summary>Message attachments.</summary>
    public IReadOnlyList<ChatMessagesAttachmentViewModel> Attachments { get; init; }

    /// <summary>Participant add/remove actions.</summary>
    public IReadOnlyList<ChatMessagesParticipantActionsViewModel> ParticipantActions { get; init; }

    /// <summary>True when the item is a system message.</summary>
    public bool IsSystemMessage { get; init; }

    /// <summary>
    /// Only TextFragments raises this event. The other members are init-only, except HoverCommand,
    /// which raises nothing when set.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Replaces <see cref="TextFragments"/> with a translation and raises
    /// <see cref="PropertyChanged"/>.
    /// </summary>
    /// <param name="textFragments">Translated text fragments.</param>
    public void SetTranslatedTextFragments(IReadOnlyList<ChatMessagesTextFragmentViewModel> textFragments)
    {
        // The event may fire on whatever thread calls this method. ChatMessagesTextView marshals
        // the re-render to the main thread.
        TextFragments = textFragments;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TextFragments)));
    }

    /// <summary>
    /// Returns the original (untranslated) text fragments regardless of the current translation state.
    /// </summary>
    public IReadOnlyList<ChatMessagesTextFragmentViewModel> GetOriginalTextFragments()
    {
        return m_originalTextFragments;
    }

    /// <summary>
    /// Reverts <see cref="TextFragments"/> back to the original text fragments, raising
    /// <see cref="PropertyChanged"/>.
    /// </summary>
    public void CancelTranslation()
    {
        // The field is assigned from the constructor argument, so this check matters only when
        // null was passed in. In that case the fragments stay as they are and no event is raised.
        if (m_originalTextFragments is not null)
        {
            TextFragments = m_originalTextFragments;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TextFragments)));
        }
    }

    private readonly IReadOnlyList<ChatMessagesTextFragmentViewModel>? m_originalTextFragments;
}
