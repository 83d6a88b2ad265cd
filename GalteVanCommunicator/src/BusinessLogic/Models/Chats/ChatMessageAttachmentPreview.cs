namespace GalteVan.Communicator.BusinessLogic.Models.Chats;

/// <summary>
/// Size of the image preview of an attachment (chat/preview/{id}).
/// </summary>
public class ChatMessageAttachmentPreview
{
    public int Width { get; init; }
    public int Height { get; init; }
}
