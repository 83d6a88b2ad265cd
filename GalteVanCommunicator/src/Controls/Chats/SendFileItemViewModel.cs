/*
 * Builds the title and optional image preview for one clipboard file queued for sending.
 * Initialize must be called after construction. It takes its data from the in-memory Content bytes
 * or, when Content is null, from the file at FullPath on disk.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using System.ComponentModel;
using GalteVan.Communicator.BusinessLogic.Helpers;
using GalteVan.Communicator.BusinessLogic.Models;

namespace GalteVan.Communicator.Controls.Chats
{
	public class SendFileItemViewModel : INotifyPropertyChanged
	{
		private readonly ILogger m_logger;
		private string m_title;

		public SendFileItemViewModel(ClipboardFile clipboardFile, ILogger logger)
		{
			ClipboardFile = clipboardFile;
			m_logger = logger;
			PreviewViewModel = new SendAttachmentPreviewViewModel();
		}

		public ClipboardFile ClipboardFile { get; }

		public SendAttachmentPreviewViewModel PreviewViewModel { get; }

		public string Title
		{
			get { return m_title; }
			private set
			{
				if (m_title != value)
				{
					m_title = value;

					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Title)));
				}
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;

		public void Initialize()
		{
			try
			{
				// The FileInfo is only needed when there are no in-memory bytes, and it then
				// supplies both the size and the preview path.
				FileInfo fileInfo = ClipboardFile.Content == null ? new FileInfo(ClipboardFile.FullPath) : null;
				string size = BytesHelper.FormatSize(ClipboardFile.Content?.Length ?? fileInfo.Length);
				// Prefers the full path over the bare file name; for example, 2048 bytes of
				// Content gives that name followed by the formatted 2048 in parentheses.
				Title = $"{ClipboardFile.FullPath ?? ClipboardFile.FileName} ({size})";

				// This test looks only at the name, and the real size check below decides whether
				// a preview is shown.
				if (ImageHelper.IsImage(ClipboardFile.FullPath ?? ClipboardFile.FileName))
				{
					var realSize = ClipboardFile.Content != null
						? ImageHelper.GetBitmapSize(ClipboardFile.Content, m_logger)
						: ImageHelper.GetImageSize(ClipboardFile.FullPath, m_logger);
					// A zero size means the data could not be read as an image, so the preview
					// stays hidden.
					if (realSize != default(Size))
					{
						ImageSource previewSource = ClipboardFile.Content != null
							? ImageSource.FromStream(() => new MemoryStream(ClipboardFile.Content, false))
							: ImageSource.FromFile(fileInfo.FullName);

						PreviewViewModel.Preview = previewSource;
						PreviewViewModel.SetImageSize(realSize);
						PreviewViewModel.IsVisible = true;
					}
				}
			}
			catch (Exception exc)
			{
				// Errors such as a missing file on disk are logged, and the title and preview keep
				// whatever was set before the failure.
				m_logger?.LogError(exc, $"Error initializing SendFileItemModel: {exc.Message}");
			}
		}
	}
}
