using Microsoft.Maui.Controls;


namespace GalteVan.Communicator.Controls.Alerts;

/// <summary>
/// Interaction logic for AlertMessageView.xaml
/// </summary>
public partial class AlertMessageView : Grid
{
	public AlertMessageView()
	{
		// Loads the markup, whose bindings expect an AlertMessageViewModel binding context.
		InitializeComponent();
	}
}
