/*
 * Code-behind for a Grid-based year calendar view; the constructor only loads its compiled XAML
 * layout.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using System.Runtime;

namespace GalteVan.Communicator.Controls.Calendar;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class CalendarYearView : Grid
{
    public CalendarYearView()
    {
        InitializeComponent();
    }
}
