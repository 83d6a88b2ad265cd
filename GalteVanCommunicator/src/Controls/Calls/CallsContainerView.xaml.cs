/*
 * Code-behind for a Grid whose compiled XAML layout is loaded at construction.
 */
using Microsoft.Maui.Controls.Xaml;

namespace GalteVan.Communicator.Controls.Calls;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class CallsContainerView : Grid
{
	public CallsContainerView() => this.InitializeComponent();
}
