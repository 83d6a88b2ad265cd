/*
 * Code-behind for a Grid view whose content is declared in XAML.
 */
namespace GalteVan.Communicator.Controls.Chats;

public partial class SendBitmapView : Grid
{
    public SendBitmapView()
    {
        InitializeComponent();
    }
}
