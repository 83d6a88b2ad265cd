/*
 * Code-behind whose only work is building this view from its XAML markup.
 */
namespace GalteVan.Communicator.Controls.Settings
{
	public partial class EventsSettingsView
	{

		public EventsSettingsView()
		{
			InitializeComponent();
		}
	}
}
