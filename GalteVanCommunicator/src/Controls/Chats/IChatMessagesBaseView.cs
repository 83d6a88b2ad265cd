using GalteVan.Communicator.Controls.RichText;

namespace GalteVan.Communicator.Controls.Chats;

/// <summary>
/// One message of a chat messages group, rendered as a FragmentBlock in the group's RichTextControl.
/// </summary>
public interface IChatMessagesBaseView : IDisposable
{
    FragmentBlock? FragmentBlock { get; }

    void Remove();
}
