namespace GalteVan.Communicator.Controls.Chats;

/// <summary>
/// Files waiting to be sent in the chat's send panel, with Send and Cancel; the binding context must be a
/// SendFilesViewModel.
/// </summary>
public partial class SendFilesView : Grid
{
    public SendFilesView()
    {
        InitializeComponent();
    }
}
