/*
 * Grid-derived view whose constructor builds its layout from the companion XAML markup.
 */
#nullable enable

namespace GalteVan.Communicator.Controls.Chats;

public partial class SendAttachmentsView : global::Microsoft.Maui.Controls.Grid {
	public SendAttachmentsView() {
		InitializeComponent();
	}
}
