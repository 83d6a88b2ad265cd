using Microsoft.Extensions.Logging;
using GalteVan.Communicator.BusinessLogic.Models;
#if WINDOWS
using Windows.ApplicationModel.DataTransfer;
using Clipboard = Windows.ApplicationModel.DataTransfer.Clipboard;
using DataPackageView = Windows.ApplicationModel.DataTransfer.DataPackageView;
using Windows.Storage;
using Windows.Storage.Streams;
#endif

namespace GalteVan.Communicator.BusinessLogic.Services;

public class ClipboardService
{
	private readonly ILogger<ClipboardService> m_logger;

	public ClipboardService(ILogger<ClipboardService> logger)
	{
		m_logger = logger;
	}

	/// <summary>
	/// Failures are logged and swallowed, so callers cannot tell whether the text was set.
	/// </summary>
	public async Task SetTextAsync(string text)
	{
		try
		{
			await Microsoft.Maui.ApplicationModel.DataTransfer.Clipboard.SetTextAsync(text).ConfigureAwait(false);
		}
		catch (Exception ex)
		{
			m_logger?.LogError(ex, $"Error setting text to clipboard: {ex.Message}");
		}
	}

	public bool HasText()
	{
		return Microsoft.Maui.ApplicationModel.DataTransfer.Clipboard.HasText;
	}

	/// <summary>
	/// Determines whether the clipboard contains a bitmap, such as an image.
	/// </summary>
	/// <returns><c>true</c> if the clipboard contains a bitmap; otherwise, <c>false</c>.</returns>
	public bool HasBitmap()
	{
		// Clipboard access can throw, for example when another process holds it, so false is
		// returned instead.
		try
		{
#if WINDOWS
			DataPackageView dataPackageView = Clipboard.GetContent();

			return dataPackageView.Contains(StandardDataFormats.Bitmap);
#endif
		}
		catch (Exception ex)
		{
			m_logger?.LogError(ex, $"Error checking clipboard for having bitmap: {ex.Message}.");
		}

		return false;
	}

	public bool HasFiles()
	{
		try
		{
#if WINDOWS
			DataPackageView dataPackageView = Clipboard.GetContent();

			return dataPackageView.Contains(StandardDataFormats.StorageItems);
#endif
		}
		catch (Exception ex)
		{
			m_logger?.LogError(ex, $"Error checking clipboard for having files: {ex.Message}.");
		}

		return false;
	}

	/// <summary>
	/// Returns null, not an empty stream, when there is no bitmap or reading fails; the caller owns
	/// and must dispose the returned stream.
	/// </summary>
	public async Task<Stream> OpenBitmapStreamAsync()
	{
		try
		{
#if WINDOWS
			DataPackageView dataPackageView = Clipboard.GetContent();
			if (dataPackageView.Contains(StandardDataFormats.Bitmap))
			{
				RandomAccessStreamReference bitmap = await dataPackageView.GetBitmapAsync().AsTask().ConfigureAwait(false);
				if (bitmap != null)
				{
					Windows.Storage.Streams.IRandomAccessStreamWithContentType storageRandomStream = await bitmap.OpenReadAsync().AsTask().ConfigureAwait(false);

					return storageRandomStream.AsStream();
				}
			}
#else
			await Task.CompletedTask.ConfigureAwait(false);
#endif
		}
		catch (Exception ex)
		{
			m_logger?.LogError(ex, $"Error getting bitmap stream from clipboard: {ex.Message}");
		}

		return null;
	}

	/// <summary>
	/// Items that are not files, such as folders, get a null ContentType; any failure yields an
	/// empty array.
	/// </summary>
	public async Task<IReadOnlyCollection<ClipboardFile>> GetFilesAsync()
	{
		try
		{
#if WINDOWS
			DataPackageView dataPackageView = Clipboard.GetContent();
			if (dataPackageView.Contains(StandardDataFormats.StorageItems))
			{
				IReadOnlyList<IStorageItem> items = await dataPackageView.GetStorageItemsAsync();
				if (items != null)
				{
					return items.Select(i => new ClipboardFile
					{
						FullPath = i.Path,
						ContentType = (i as StorageFile)?.ContentType,
						FileName = i.Name
					}).ToArray();
				}
			}
#else
			await Task.CompletedTask.ConfigureAwait(false);
#endif
		}
		catch (Exception ex)
		{
			m_logger?.LogError(ex, $"Error getting bitmap stream from clipboard: {ex.Message}");
		}

		return Array.Empty<ClipboardFile>();
	}

	/// <summary>
	/// Returns an empty string both when there is no text and when reading fails.
	/// </summary>
	public async Task<string> GetTextAsync()
	{
		try
		{
#if WINDOWS
			DataPackageView dataPackageView = Clipboard.GetContent();
			if (dataPackageView.Contains(StandardDataFormats.Text))
			{
				string text = await dataPackageView.GetTextAsync();
				return text;
			}
#else
			// Off Windows, text is read through MAUI's clipboard, as SetTextAsync writes it.
			string text = await Microsoft.Maui.ApplicationModel.DataTransfer.Clipboard.GetTextAsync().ConfigureAwait(false);
			if (text != null)
			{
				return text;
			}
#endif
		}
		catch (Exception ex)
		{
			m_logger?.LogError(ex, $"Error getting bitmap stream from clipboard: {ex.Message}");
		}

		return string.Empty;
	}
}
