namespace GalteVan.Communicator.BusinessLogic.Models.Chats;

/// <summary>
/// File attached to a chat message.
/// </summary>
public class ChatMessageAttachment
{
    public long Id { get; init; }
    public string Name { get; init; }
    public string Mime { get; init; }
    public int Size { get; init; }
    /// <summary>
    /// Null when the server has no image preview for the file.
    /// </summary>
    public ChatMessageAttachmentPreview Preview { get; init; }
    public int Type { get; init; }
}
