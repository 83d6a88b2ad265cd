/*
 * MAUI Grid code-behind; its contents come from the paired XAML markup.
 */
using Microsoft.Maui.Controls;

namespace GalteVan.Communicator.Controls.Calendar;

public partial class CalendarNavigationView : Grid
{
	public CalendarNavigationView()
	{
		// Without this call the XAML-declared children are never created.
		InitializeComponent();
	}
}
