/*
 * Code-behind for a MAUI Label whose layout is defined in its paired XAML.
 */
using Microsoft.Maui.Controls;

namespace GalteVan.Communicator.Controls.Calendar;

public partial class CalendarCellView : Label
{
	public CalendarCellView()
	{
		InitializeComponent();
	}
}
