namespace GalteVan.Communicator.BusinessLogic.Models.Chats;

/// <summary>
/// Stream to upload to a chat as a file named Name.
/// </summary>
public class SendStream
{
    public string Name { get; init; }
    public string ContentType { get; init; }
    public Stream Stream { get; init; }
}
