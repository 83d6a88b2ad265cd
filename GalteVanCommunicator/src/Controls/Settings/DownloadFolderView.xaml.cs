/*
 * Picker control that, whenever its selected index changes, runs the selection command of its
 * binding context if that context is a DownloadFolderViewModel.
 */
using GalteVan.Communicator.Controls.Settings;

namespace GalteVan.Communicator.Controls.Settings;

public partial class DownloadFolderView : SafePicker
{
	#region Construct/destruct

	public DownloadFolderView()
	{
		InitializeComponent();
	}

	#endregion

	#region Event handlers

	private void OnSelectedIndexChanged( object sender, EventArgs e )
	{
		if ( BindingContext is DownloadFolderViewModel viewModel )
		{
			viewModel.SelectedIndexChangedCommand.Execute( null );
		}
	}

	#endregion
}
