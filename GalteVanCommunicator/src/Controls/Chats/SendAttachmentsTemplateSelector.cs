/*
 * Chooses the view for each pending attachment by the type of its view model. SendBitmapViewModel
 * gets SendBitmapView, SendFilesViewModel gets SendFilesView, and any other item gets null. Both
 * templates are created once in the constructor and reused for every item.
 */
using Microsoft.Maui.Controls;

namespace GalteVan.Communicator.Controls.Chats;

public class SendAttachmentsTemplateSelector
	: DataTemplateSelector
{
	public SendAttachmentsTemplateSelector()
	{
		m_bitmapTemplate = new DataTemplate(typeof(SendBitmapView));
		m_sendFileListTemplate = new DataTemplate(typeof(SendFilesView));
	}

	protected override DataTemplate? OnSelectTemplate(object? item, BindableObject container)
	{
		if (item is SendBitmapViewModel)
		{
			return m_bitmapTemplate;
		}
		else if(item is SendFilesViewModel)
		{
			return m_sendFileListTemplate;
		}

		return null;
	}

	private readonly DataTemplate m_bitmapTemplate;
	private readonly DataTemplate m_sendFileListTemplate;
}
