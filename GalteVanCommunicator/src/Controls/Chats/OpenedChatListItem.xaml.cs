/*
 * Code-behind for the opened chat list item control; the constructor only loads its XAML.
 */
using GalteVan.Communicator.Controls.Users;

namespace GalteVan.Communicator.Controls.Chats;

public partial class OpenedChatListItem
{
    public OpenedChatListItem()
    {
        InitializeComponent();
    }
}
