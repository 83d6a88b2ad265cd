/*
 * Constructs the page by running InitializeComponent, which builds its XAML-declared content.
 */
namespace GalteVan.Communicator.Pages;

public partial class AboutWindowPage : WindowPage
{
	public AboutWindowPage()
	{
		InitializeComponent();
	}
}
