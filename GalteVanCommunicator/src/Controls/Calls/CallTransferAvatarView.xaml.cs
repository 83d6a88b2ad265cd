/*
 * Grid-based view whose children are built when its constructor calls InitializeComponent.
 */
using Microsoft.Maui.Controls;
#nullable disable
namespace GalteVan.Communicator.Controls.Calls;

public partial class CallTransferAvatarView : Grid
{
	public CallTransferAvatarView()
	{
		// Without this call the grid stays empty.
		InitializeComponent();
	}
}
