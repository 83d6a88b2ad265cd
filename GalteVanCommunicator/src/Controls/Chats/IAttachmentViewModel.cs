namespace GalteVan.Communicator.Controls.Chats;

/// <summary>
/// An attachment waiting to be sent in the chat's send panel: a pasted bitmap or a list of files.
/// </summary>
public interface IAttachmentViewModel
{
}
