/*
 * Tracks one chat attachment's download state and preview image and exposes the commands the
 * attachment view binds to. The constructor copies only the name and preview size. InitializeAsync
 * must run afterwards to detect an already-downloaded file and load the preview bytes. Downloads
 * and file opening run as tasks handed to Jobs, and a finished download of an image is opened at
 * once. Setters raise PropertyChanged only on change, and ChatMessagesAttachmentView reacts to
 * these events.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Helpers;
using GalteVan.Communicator.BusinessLogic.Models.Chats;
using GalteVan.Communicator.BusinessLogic.Services;
using GalteVan.Communicator.Controls.RichText;

namespace GalteVan.Communicator.Controls.Chats;

/// <summary>
/// View-model for the chat message attachment.
/// </summary>
public class ChatMessagesAttachmentViewModel : INotifyPropertyChanged
{
	private readonly AttachmentService m_attachmentService;
	private readonly ChatMessageAttachment m_chatMessageAttachment;
	private readonly Jobs m_jobs;
	private readonly ILogger m_logger;
	private bool m_isDownloaded;
	private bool m_isDownloading;
	private bool m_isPreviewHover;
	/// <summary>
	/// Local path of the downloaded copy, set by InitializeAsync or a finished download; used to
	/// open the file and its folder.
	/// </summary>
	private string m_downloadedFilePath;
	private ImageSource m_previewImageSource;
	/// <summary>
	/// Kept so each image load can get a fresh stream over the same bytes.
	/// </summary>
	private byte[] m_previewBytes;
	
	public ChatMessagesAttachmentViewModel(AttachmentService attachmentService, ChatMessageAttachment chatMessageAttachment, Jobs jobs, ILogger logger)
	{
		m_attachmentService = attachmentService;
		m_chatMessageAttachment = chatMessageAttachment;
		m_jobs = jobs;
		m_logger = logger;
		
		this.FileName = m_chatMessageAttachment.Name;
		this.DownloadCommand = new Command<ClickArgs>(OnDownloadCommand);
		this.OpenDownloadFolderCommand = new Command<ClickArgs>(OnOpenFolderCommand);
		this.PointerEnteredPreviewCommand = new Command(OnPointerEnteredPreviewCommand);
		this.PointerExitedPreviewCommand = new Command(OnPointerExitedPreviewCommand);
		this.PreviewClickCommand = new Command(OnPreviewClickCommand);
		
		// Without a preview, both sizes stay 0.
		if (m_chatMessageAttachment.Preview != null)
		{
			PreviewHeight = m_chatMessageAttachment.Preview.Height;
			PreviewWidth = m_chatMessageAttachment.Preview.Width;
		}
	}

	/// <summary>
	/// Image preview height.
	/// </summary>
	public int PreviewHeight { get; }

	/// <summary>
	/// Image preview width.
	/// </summary>
	public int PreviewWidth { get; }

	/// <summary>
	/// Preview image source.
	/// </summary>
	public ImageSource PreviewImageSource
	{
		get => m_previewImageSource;
		private set
		{
			// Compared by reference, so any new ImageSource instance notifies.
			if (!ReferenceEquals(m_previewImageSource, value))
			{
				m_previewImageSource = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.PreviewImageSource)));
			}
		}
	}

	/// <summary>
	/// Attachment name.
	/// </summary>
	public string FileName { get; }

	/// <summary>
	/// True if the attachment is downloaded.
	/// </summary>
	public bool IsDownloaded
	{
		get => m_isDownloaded;
		private set
		{
			if (m_isDownloaded != value)
			{
				m_isDownloaded = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.IsDownloaded)));
			}

			// Outside the change check, so every assignment of true clears hover. Once downloaded,
			// OnPointerEnteredPreviewCommand also stops setting hover.
			if (m_isDownloaded)
				this.IsPreviewHover = false;
		}
	}

	/// <summary>
	/// True if the attachment is currently downloading.
	/// </summary>
	public bool IsDownloading
	{
		get => m_isDownloading;
		private set
		{
			if (m_isDownloading != value)
			{
				m_isDownloading = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.IsDownloading)));
			}
		}
	}
	
	/// <summary>
	/// True if hovering the attachment preview.
	/// </summary>
	public bool IsPreviewHover
	{
		get => m_isPreviewHover;
		set
		{
			if (value != m_isPreviewHover)
			{
				m_isPreviewHover = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsPreviewHover)));
			}
		}
	}

	/// <summary>
	/// Download command.
	/// </summary>
	public Command<ClickArgs> DownloadCommand { get; }

	/// <summary>
	/// Preview image click command.
	/// </summary>
	public ICommand PreviewClickCommand { get; }

	/// <summary>
	/// Open folder command.
	/// </summary>
	public Command<ClickArgs> OpenDownloadFolderCommand { get; }

	/// <summary>
	/// Pointer entered/hovered preview command.
	/// </summary>
	public ICommand PointerEnteredPreviewCommand { get; }

	/// <summary>
	/// Pointer exited/stop hover preview command.
	/// </summary>
	public ICommand PointerExitedPreviewCommand { get; }
	
	public event PropertyChangedEventHandler PropertyChanged;
	
	public async Task InitializeAsync()
	{
		try
		{
			// A non-empty path from the service means the file is already on disk.
			var filePath = m_attachmentService.GetFilePath(m_chatMessageAttachment.Id);
			if (!string.IsNullOrEmpty(filePath))
			{
				m_downloadedFilePath = filePath;
				IsDownloaded = true;
			}
			
			// Get and show image preview.
			if (m_chatMessageAttachment.Preview != null)
			{
				m_previewBytes = await m_attachmentService.GetPreviewAsync(m_chatMessageAttachment.Id).ConfigureAwait(false);
				if (m_previewBytes != null)
				{
					// Built from a stream factory, so GetImageStream is called whenever the image
					// needs a stream.
					PreviewImageSource = ImageSource.FromStream(GetImageStream);
				}
			}
		}
		catch (Exception ex)
		{
			m_logger?.LogError(ex, $"Error initializing attachment message ({m_chatMessageAttachment.Id}): {ex.Message}");
		}
	}

	private MemoryStream GetImageStream()
	{
		// A non-writable MemoryStream wraps the cached array without copying it.
		return new MemoryStream(m_previewBytes, false);
	}

	private void OnDownloadCommand(ClickArgs clickArgs)
	{
		m_jobs.Add("OnOpenFolderCommandAsync", OnDownloadCommandAsync());
	}

	private async Task OnDownloadCommandAsync()
	{
		// Ignores a second download request while one is in flight, whether it came from the link
		// or from a preview click.
		if (IsDownloading)
			return;
		
		try
		{
			this.IsDownloading = true;
			string path = await m_attachmentService.DownloadAttachmentAsync(
				m_chatMessageAttachment.Id, m_chatMessageAttachment.Name).ConfigureAwait(false);
			// A null path leaves the attachment marked as not downloaded.
			if (path != null)
			{
				m_downloadedFilePath = path;
				this.IsDownloaded = true;

				if (ImageHelper.IsImage(path))
				{
					// IsDownloaded is already true here, so this launches the downloaded image
					// instead of starting another download.
					OnPreviewClickCommand();
				}
			}
		}
		catch (Exception e)
		{
			m_logger?.LogError(e, $"Error downloading attachment #{m_chatMessageAttachment.Id} " +
				$"'{m_chatMessageAttachment.Name}' in '{nameof(ChatMessagesAttachmentViewModel)}': {e.Message}");
		}
		finally
		{
			// Runs on success and on failure, so the link returns from grey to blue.
			this.IsDownloading = false;
		}
	}

	private void OnOpenFolderCommand(ClickArgs clickArgs)
	{
		if (File.Exists(m_downloadedFilePath))
			m_attachmentService.OpenDownloadFolder(m_downloadedFilePath);
		else
			this.IsDownloaded = false;
	}

	private void OnPointerEnteredPreviewCommand()
	{
		if (!this.IsDownloaded)
			this.IsPreviewHover = true;
	}

	private void OnPointerExitedPreviewCommand()
	{
		this.IsPreviewHover = false;
	}

	private void OnPreviewClickCommand()
	{
		if (!this.IsDownloaded)
		{
			this.DownloadCommand.Execute(null);
		}
		else
		{
			// Launcher is invoked on the main thread, and Jobs receives the resulting task.
			m_jobs.Add(nameof(OnPreviewClickCommand), MainThread.InvokeOnMainThreadAsync(OnPreviewClickCommandAsync));
		}
	}

	private async Task OnPreviewClickCommandAsync()
	{
		try
		{
			await Launcher.OpenAsync(new OpenFileRequest
			{
				File = new ReadOnlyFile(m_downloadedFilePath)
			}).ConfigureAwait(false);
		}
		catch (Exception e)
		{
			m_logger?.LogError(e, $"Failed on preview click command in chat messages attachment view model");
		}
	}
}
