/*
 * Grid-based MAUI control whose child layout is built from its XAML markup.
 */
using Microsoft.Maui.Controls;

namespace GalteVan.Communicator.Controls.Calendar
{
    public partial class CalendarMonthView : Grid
    {
        public CalendarMonthView()
        {
            InitializeComponent();
        }
    }
}
