namespace GalteVan.Communicator.BusinessLogic.Models.Chats;

/// <summary>
/// File to upload to a chat: read from FullPath, or from Content when set.
/// </summary>
public class SendFile
{
    public string FullPath { get; init; }
    public string FileName { get; init; }
    public string ContentType { get; init; }
    public byte[] Content { get; init; }
}
