/*
 * Code-behind for the sound setting item view; it only loads its XAML.
 */
namespace GalteVan.Communicator.Controls.Settings;

public partial class SoundSettingItemView
{

	#region Constructors (1)

	public SoundSettingItemView()
	{
		InitializeComponent();
	}

	#endregion Constructors
}
