/*
 * Grid-based view that builds its XAML-defined content when constructed.
 */
namespace GalteVan.Communicator.Controls.Calls.IncomingCalls;

public partial class IncomingCallView : Grid
{
    public IncomingCallView()
    {
        InitializeComponent();
    }
}
