/*
 * Code-behind for a content view laid out by compiled XAML.
 */
namespace GalteVan.Communicator.Controls.Settings;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class SettingsView : ContentView
{
	public SettingsView()
	{
		// Builds the XAML-declared children; without it the view stays empty.
		InitializeComponent();
	}
}
