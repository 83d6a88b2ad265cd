/*
 * Fixed group identifiers typed long like Chat.GroupId; the custom value sits at 1000, apart from
 * the consecutive values 0 to 4.
 */
namespace GalteVan.Communicator.BusinessLogic.Models.Chats;

internal sealed class ChatConstants
{
    public const long CHAT_GROUP_USERS = 0;
    public const long CHAT_GROUP_PERSONAL = 1;
    public const long CHAT_GROUP_CLIENTS = 2;
    public const long CHAT_GROUP_CONTACTS = 3;
    public const long CHAT_GROUP_ASSIGNED = 4;
    public const long CHAT_GROUP_CUSTOM = 1000;
}
