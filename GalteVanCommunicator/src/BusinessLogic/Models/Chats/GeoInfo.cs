namespace GalteVan.Communicator.BusinessLogic.Models.Chats;

/// <summary>
/// Where a public chat visitor's IP address is located.
/// </summary>
public class GeoInfo
{
    public string City { get; init; }
    public string Country { get; init; }
}
