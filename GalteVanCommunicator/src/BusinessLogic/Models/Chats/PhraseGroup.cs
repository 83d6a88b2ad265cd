namespace GalteVan.Communicator.BusinessLogic.Models.Chats;

/// <summary>
/// Fast phrases of one chat group, read by PhraseGroupArrayConverter.
/// </summary>
public class PhraseGroup
{
    public long GroupId { get; init; }
    public IReadOnlyList<string> Phrases { get; init; }
}
