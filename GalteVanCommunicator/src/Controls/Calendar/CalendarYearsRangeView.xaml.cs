/*
 * Code-behind for a Grid-based calendar view that only loads its XAML-defined content when
 * constructed.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;

namespace GalteVan.Communicator.Controls.Calendar;

public partial class CalendarYearsRangeView : Grid
{
	#region ctor

	public CalendarYearsRangeView()
	{
		InitializeComponent();
	}

    #endregion ctor
}
