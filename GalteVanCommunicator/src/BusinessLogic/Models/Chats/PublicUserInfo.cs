namespace GalteVan.Communicator.BusinessLogic.Models.Chats;

/// <summary>
/// What the server knows of a public chat's visitor.
/// </summary>
public class PublicUserInfo
{
    public string Company { get; init; }
    public string Email { get; init; }
    public string IpAddress { get; init; }
    public string Phone { get; init; }
    public long ClientId { get; init; }
    public string ClientName { get; init; }
    public string ClientUrl { get; init; }
    public string ContactName { get; init; }
    public string ContactUrl { get; init; }
}
