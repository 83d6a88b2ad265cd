/*
 * Bindable state for the preview of an attachment about to be sent: the image source, whether it
 * is shown, and its display size. SetImageSize leaves images up to 100 units tall unchanged and
 * scales taller ones down to a height of 100, keeping their aspect ratio.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using System.ComponentModel;

namespace GalteVan.Communicator.Controls.Chats;

public class SendAttachmentPreviewViewModel
	: INotifyPropertyChanged
{
	public event PropertyChangedEventHandler? PropertyChanged;

	public ImageSource? Preview
	{
		get => m_preview;
		set
		{
			if (m_preview != value)
			{
				m_preview = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Preview)));
			}
		}
	}

	public Size PreviewSize
	{
		get => m_size;
		private set
		{
			if (m_size != value)
			{
				m_size = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PreviewSize)));
			}
		}
	}

	public bool IsVisible
	{
		get => m_isVisible;
		set
		{
			if (m_isVisible != value)
			{
				m_isVisible = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsVisible)));
			}
		}
	}

	public void SetImageSize(Size imageSize)
	{
		// A zero or negative dimension is ignored, and the previous PreviewSize stays.
		if (imageSize.Width > 0 && imageSize.Height > 0)
		{
			if (imageSize.Height <= PREVIEW_MAX_HEIGHT)
			{
				PreviewSize = imageSize;
			}
			else
			{
				// Width is scaled by the same factor as height. For example, 400 by 200 becomes
				// 400 / 200 × 100 = 200, giving 200 by 100. Width is not capped.
				PreviewSize = new Size(imageSize.Width / imageSize.Height * PREVIEW_MAX_HEIGHT, PREVIEW_MAX_HEIGHT);
			}
		}
	}

	private const int PREVIEW_MAX_HEIGHT = 100;
	private ImageSource? m_preview;
	private Size m_size;
	private bool m_isVisible;
}
