using Microsoft.Maui;
using Microsoft.UI.Xaml.Markup;

// To learn more about WinUI, the WinUI project structure,
// and more about our project templates, see: http://aka.ms/winui-project-info.

namespace GalteVan.Communicator.WinUI;

/// <summary>
/// Provides application-specific behavior to supplement the default Application class.
/// </summary>
public partial class App : MauiWinUIApplication, IXamlMetadataProvider
{
	/// <summary>
	/// Initializes the singleton application object. This is the first line of authored code
	/// executed, and as such is the logical equivalent of main() or WinMain().
	/// </summary>
	public App()
	{
		// Loads the resources declared in App.xaml before MAUI is started.
		this.InitializeComponent();
	}

	/// <summary>
	/// The shared MAUI setup builds the app, so Windows and other platforms use the same service
	/// registration.
	/// </summary>
	protected override Microsoft.Maui.Hosting.MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
