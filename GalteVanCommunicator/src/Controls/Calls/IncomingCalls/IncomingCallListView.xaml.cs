/*
 * Code-behind for a vertical stack layout that only loads its XAML.
 */
namespace GalteVan.Communicator.Controls.Calls.IncomingCalls;

public partial class IncomingCallListView : VerticalStackLayout
{
	public IncomingCallListView()
	{
		InitializeComponent();
	}
}
