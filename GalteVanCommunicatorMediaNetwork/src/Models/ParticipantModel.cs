/*
 * Plain participant model pairing a display name with a numeric identifier.
 */
namespace GalteVan.Communicator.MediaNetwork.Telephony.Models;

public class ParticipantModel
{
    public string Name { get; set; }
    public long Id { get; set; }
}
