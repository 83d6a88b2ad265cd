/*
 * Code-behind that only loads the participant list from its XAML.
 */
namespace GalteVan.Communicator.Controls.Chats;

public partial class ChatParticipantListView
{
    public ChatParticipantListView()
    {
        InitializeComponent();
    }
}
