/*
 * Code-behind for the send attachment preview border, which only loads its XAML-defined content.
 */
namespace GalteVan.Communicator.Controls.Chats;

using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

public partial class SendAttachmentPreviewView
	: Border
{
	public SendAttachmentPreviewView()
	{
		InitializeComponent();
	}
}
