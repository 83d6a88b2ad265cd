/*
 * Participant with id, order and name, as held in Assigned arrays.
 */
namespace GalteVan.Communicator.BusinessLogic.Models.Chats;

public class ChatParticipant
{
    public long Id { get; init; }

    public int Order { get; init; }

    public string Name { get; init; }
}
