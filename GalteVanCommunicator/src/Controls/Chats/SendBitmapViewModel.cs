/*
 * Holds a bitmap pasted into a chat as a pending attachment. LoadData copies a stream into a
 * buffer rented from the shared array pool, checks that it reads as an image of nonzero size, and
 * fills the preview. The rented buffer is kept until a later load or Dispose returns it to the
 * pool. The two commands are only stored for the view to bind.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using System.Buffers;
using System.ComponentModel;
using GalteVan.Communicator.BusinessLogic.Helpers;
using GalteVan.Communicator.Controls.Alerts;

namespace GalteVan.Communicator.Controls.Chats
{
	public class SendBitmapViewModel : INotifyPropertyChanged, IDisposable, IAttachmentViewModel
	{
		private readonly ILogger m_logger;

		/// <summary>
		/// Because it is rented from the pool it can be longer than the data, so only the first
		/// m_bitmapBufferLength bytes are valid and readers of BitmapBuffer must also use
		/// BitmapBufferLength.
		/// </summary>
		private byte[] m_bitmapBuffer;
		private int m_bitmapBufferLength;
		private bool m_isSending;

		public SendBitmapViewModel(long chatId, Command<SendBitmapViewModel> sendBitmapCommand,
			Command<IAttachmentViewModel> cancelBitmapCommand, ILogger logger)
		{
			ChatId = chatId;
			SendBitmapCommand = sendBitmapCommand;
			CancelBitmapCommand = cancelBitmapCommand;
			m_logger = logger;
			AlertMessageViewModel = new AlertMessageViewModel(null);
			PreviewViewModel = new SendAttachmentPreviewViewModel();
		}

		public long ChatId { get; }

		public bool IsSending
		{
			get { return m_isSending; }

			set
			{
				if (m_isSending != value)
				{
					m_isSending = value;

					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSending)));
				}
			}
		}

		public AlertMessageViewModel AlertMessageViewModel { get; }

		public byte[] BitmapBuffer => m_bitmapBuffer;

		public int BitmapBufferLength => m_bitmapBufferLength;

		public SendAttachmentPreviewViewModel PreviewViewModel { get; }

		public Command<SendBitmapViewModel> SendBitmapCommand { get; }

		public Command<IAttachmentViewModel> CancelBitmapCommand { get; }

		public event PropertyChangedEventHandler PropertyChanged;

		public void Dispose()
		{
			// Returns the rented buffer to the pool and leaves BitmapBuffer null.
			UpdateBitmapBuffer(null);
		}

		public bool LoadData(Stream stream)
		{
			try
			{
				var bufferLength = (int)stream.Length;
				byte[] buffer = ArrayPool<byte>.Shared.Rent(bufferLength);
				// Read is repeated until the stream length is reached or the stream ends; the
				// total count is treated as image data.
				int totalRead = 0;
				int read;
				while (totalRead < bufferLength && (read = stream.Read(buffer, totalRead, bufferLength - totalRead)) > 0)
				{
					totalRead += read;
				}
				// This is less than bufferLength if the stream ended early; for example, a Length
				// of 5000 with only 4096 bytes readable stores 4096.
				m_bitmapBufferLength = totalRead;
				// Swapping in the new buffer returns the buffer from any earlier LoadData to the
				// pool. The buffer is kept even when empty, so Dispose still returns it.
				UpdateBitmapBuffer(buffer);

				if (m_bitmapBufferLength == 0)
				{
					m_logger?.LogDebug("Attempt to load bitmap from empty clipboard");

					return false;
				}

				var size = ImageHelper.GetBitmapSize(m_bitmapBuffer.AsSpan(0, m_bitmapBufferLength), m_logger);
				// A default (zero) size means the bytes were not read as an image, so the method
				// falls through to return false and shows no preview.
				if (size != default(Size))
				{
					// The preview gets its own copy because the pooled buffer goes back to the
					// pool on the next load or on Dispose, while the image source may open its
					// stream later.
					var previewBytes = m_bitmapBuffer.AsSpan(0, m_bitmapBufferLength).ToArray();

					PreviewViewModel.Preview = ImageSource.FromStream(() => new MemoryStream(previewBytes, false));
					PreviewViewModel.SetImageSize(size);
					PreviewViewModel.IsVisible = true;

					return true;
				}
			}
			catch (Exception exc)
			{
				// Any failure is logged and reported as false, for example a stream that cannot
				// report its Length.
				m_logger?.LogError(exc, $"Error loading data in SenBitmapViewModel: {exc.Message}");
			}

			return false;
		}

		private void UpdateBitmapBuffer(byte[] newBuffer)
		{
			try
			{
				// Swaps the field in one atomic step and then returns the previous buffer to the
				// pool; passing null only releases it.
				byte[] oldBuffer = Interlocked.Exchange(ref m_bitmapBuffer, newBuffer);
				if (oldBuffer != null)
				{
					ArrayPool<byte>.Shared.Return(oldBuffer);
				}
			}
			catch (Exception exc)
			{
				m_logger?.LogError(exc, $"Error clearing buffer in SendBitmapViewModel: {exc.Message}");
			}
		}
	}
}
