/*
 * Writes one attachment into a shared FragmentBlock: an optional clickable preview image, the file
 * name, a link fragment and a trailing space. The link's text, command and colour follow the
 * view-model's IsDownloaded and IsDownloading. Property changes that arrive through
 * PropertyChanged are posted to the main thread before fragments are touched. The constructor
 * subscribes to the view-model and Dispose unsubscribes.
 */
using System;
using System.ComponentModel;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using GalteVan.Communicator.BusinessLogic.Services;
using GalteVan.Communicator.Controls.RichText;

namespace GalteVan.Communicator.Controls.Chats
{
	/// <summary>
	/// View for the chat attachment.
	/// </summary>
	public class ChatMessagesAttachmentView: IDisposable
	{
		private readonly StylesService m_stylesService;
		private readonly ChatMessagesAttachmentViewModel m_attachmentViewModel;
		private readonly FragmentBlock m_fragmentBlock;
		private InlineImage m_previewImage;
		private TextFragment m_linkFragment;

		public ChatMessagesAttachmentView(ChatMessagesAttachmentViewModel attachmentViewModel,
			FragmentBlock fragmentBlock,
			StylesService stylesService)
		{
			m_attachmentViewModel = attachmentViewModel;
			m_fragmentBlock = fragmentBlock;
			m_stylesService = stylesService;
			m_attachmentViewModel.PropertyChanged += OnPropertyChanged;
		}

		public void AddToBlock()
		{
			// The view-model leaves both sizes at 0 when the attachment has no preview, so the
			// image is added only when a preview exists.
			if (m_attachmentViewModel.PreviewWidth > 0 || m_attachmentViewModel.PreviewHeight > 0)
			{
				// Adding the image preview.
				m_previewImage = new InlineImage
				{
					BorderColor = m_stylesService.TablesSeparator,
					BorderRadius = 2,
					BorderWidth = 1,
					Clicked = OnClicked,
					Height = m_attachmentViewModel.PreviewHeight,
					ImageSource = m_attachmentViewModel.PreviewImageSource,
					Margin = m_stylesService.ChatAttachmentPreviewMargin,
					PointerEntered = OnPointerEntered,
					PointerExited = OnPointerExited,
					Width = m_attachmentViewModel.PreviewWidth
				};
				
				m_fragmentBlock.AddFragment(m_previewImage);
				// The break puts the file name on its own line below the image.
				m_fragmentBlock.AddFragment(new LineBreak());
			}

			// Adding attachment name.
			m_fragmentBlock.AddFragment(new TextFragment { Text = m_attachmentViewModel.FileName + "  " });

			// Adding link.
			m_linkFragment = new TextFragment();
			// Filled before being added, so the fragment enters the block with its text, command
			// and colour already set.
			UpdateLinkView();
			m_fragmentBlock.AddFragment(m_linkFragment);
			
			// Adding space.
			m_fragmentBlock.AddFragment(new TextFragment { Text = " " });
		}
		
		public void Dispose()
		{
			if (m_attachmentViewModel != null)
			{
				m_attachmentViewModel.PropertyChanged -= OnPropertyChanged;
			}
			
			m_previewImage?.Dispose();
			m_linkFragment?.Dispose();
			m_fragmentBlock?.Dispose();
		}

		private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == nameof(ChatMessagesAttachmentViewModel.IsDownloaded) ||
			    e.PropertyName == nameof(ChatMessagesAttachmentViewModel.IsDownloading))
			{
				// Posted to the main thread because the view-model can raise these changes from a
				// download task that resumed after ConfigureAwait(false).
				MainThread.BeginInvokeOnMainThread(UpdateLinkView);
			}

			if (e.PropertyName == nameof(ChatMessagesAttachmentViewModel.PreviewImageSource))
			{
				MainThread.BeginInvokeOnMainThread(UpdatePreviewImageSource);
			}
		}
		
		private void UpdateLinkView()
		{
			// Three states. Downloaded shows a blue "Open containing folder". Downloading shows a
			// grey "Download" that is still wired to DownloadCommand, which ignores repeats while
			// a download runs. Otherwise it shows a blue "Download".
			if (m_attachmentViewModel.IsDownloaded)
			{
				m_linkFragment.Text = "Open containing folder";
				m_linkFragment.ClickCommand = m_attachmentViewModel.OpenDownloadFolderCommand;
				m_linkFragment.TextColor = m_stylesService.MainBlue;
			}
			else
			{
				m_linkFragment.ClickCommand = m_attachmentViewModel.DownloadCommand;
				m_linkFragment.Text = "Download";
				if (m_attachmentViewModel.IsDownloading)
					m_linkFragment.TextColor = m_stylesService.MainGray;
				else
					m_linkFragment.TextColor = m_stylesService.MainBlue;
			}
		}

		private void UpdatePreviewImageSource()
		{
			m_previewImage.ImageSource = m_attachmentViewModel.PreviewImageSource;
		}

		private void OnClicked(InlineImage image)
		{
			// Once the file is local, a click on the preview opens it; before that, the click
			// starts the download.
			if (m_attachmentViewModel.IsDownloaded)
			{
				m_attachmentViewModel.PreviewClickCommand.Execute(null);
			}
			else
			{
				m_attachmentViewModel.DownloadCommand.Execute(null);
			}
		}
		
		private void OnPointerExited(InlineImage image)
		{
			// Hover is passed back to the view-model, which raises IsPreviewHover for any
			// listener.
			m_attachmentViewModel.IsPreviewHover = false;
		}

		private void OnPointerEntered(InlineImage image)
		{
			m_attachmentViewModel.IsPreviewHover = true;
		}
	}
}
