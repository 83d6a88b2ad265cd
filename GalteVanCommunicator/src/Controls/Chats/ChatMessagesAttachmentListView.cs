/*
 * Renders all attachments of one chat message as a single FragmentBlock inserted into a
 * RichTextControl after a given block. Each attachment gets a ChatMessagesAttachmentView that
 * writes its fragments into that shared block. The list owns those views and disposes them on
 * Remove or Dispose. Remove uses FragmentBlock directly, so AddAfter must have run first.
 */
using System;
using System.Collections.Generic;
using Microsoft.Maui.Controls;
using GalteVan.Communicator.BusinessLogic.Services;
using GalteVan.Communicator.Controls.RichText;

namespace GalteVan.Communicator.Controls.Chats
{
	internal class ChatMessagesAttachmentListView(
		ChatMessagesItemViewModel chatMessagesItemViewModel,
		RichTextControl richTextControl,
		StylesService stylesService)
		: IChatMessagesBaseView, IDisposable
	{
		private readonly RichTextControl m_richTextControl = richTextControl;
		private readonly StylesService m_stylesService = stylesService;
		private List<ChatMessagesAttachmentView> m_attachmentViews = new List<ChatMessagesAttachmentView>();

		public ChatMessagesItemViewModel ChatMessagesItemViewModel { get; } = chatMessagesItemViewModel;

		public FragmentBlock FragmentBlock { get; private set; }

		public void AddAfter(FragmentBlock afterBlock, Thickness margin)
		{
			FragmentBlock = new FragmentBlock
			{
				FontFamily = m_stylesService.TextNormalFontFamily,
				FontSize = m_stylesService.ChatTextSize,
				HoverCommand = ChatMessagesItemViewModel.HoverCommand,
				LineHeight = m_stylesService.ChatLineHeight,
				Margin = margin,
				TextColor = m_stylesService.MainBlack
			};

			m_richTextControl.AddBlockAfter(afterBlock, FragmentBlock);

			// Fragment additions are wrapped in a batch; EndBatchAdd sits in finally so the block
			// does not stay in batch mode if a view throws.
			FragmentBlock.BeginBatchAdd();
			try
			{
				bool isFirst = true;
				foreach (ChatMessagesAttachmentViewModel attachment in this.ChatMessagesItemViewModel.Attachments)
				{
					// Line breaks go between attachments, not before the first: three attachments
					// get two breaks.
					if (!isFirst)
						FragmentBlock.AddFragment(new LineBreak());
					isFirst = false;

					var attachmentView = new ChatMessagesAttachmentView(attachment, FragmentBlock, m_stylesService);
					m_attachmentViews.Add(attachmentView);
					attachmentView.AddToBlock();
				}
			}
			finally
			{
				FragmentBlock.EndBatchAdd();
			}
		}

		public void Dispose()
		{
			foreach (var attachmentView in m_attachmentViews)
			{
				attachmentView.Dispose();
			}

			FragmentBlock?.Dispose();
		}

		public void Remove()
		{
			foreach (var attachmentView in m_attachmentViews)
			{
				attachmentView.Dispose();
			}

			// Emptied so a later Dispose does not dispose the same views a second time.
			m_attachmentViews.Clear();
			FragmentBlock.Remove();
		}
	}
}
