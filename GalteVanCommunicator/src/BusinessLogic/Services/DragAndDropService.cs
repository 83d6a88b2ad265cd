using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GalteVan.Communicator.BusinessLogic.Models;
#if WINDOWS
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
#endif

namespace GalteVan.Communicator.BusinessLogic.Services
{
	/// <summary>
	/// Reads the files carried by a MAUI drop event; every failure is logged and turned into an
	/// empty collection, so callers never see an exception.
	/// </summary>
	public class DragAndDropService
	{
		private readonly ILogger<DragAndDropService> m_logger;

		public DragAndDropService(ILogger<DragAndDropService> logger)
		{
			m_logger = logger;
		}

		public async Task<IReadOnlyCollection<ClipboardFile>> GetDroppedFileAsync(
			Microsoft.Maui.Controls.DropEventArgs dropEventArgs)
		{
			try
			{
				if (dropEventArgs.PlatformArgs != null)
					return await GetDroppedFileAsync(dropEventArgs.PlatformArgs).ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				m_logger?.LogError(ex, "Error getting dropped files: " + ex.Message);
			}
			return Array.Empty<ClipboardFile>();
		}

		private async Task<IReadOnlyCollection<ClipboardFile>> GetDroppedFileAsync(
			Microsoft.Maui.Controls.PlatformDropEventArgs dropEventArgs)
		{
#if WINDOWS
			// A drop without a data view, such as one from another app with no storage items,
			// yields no files rather than an error.
			if (dropEventArgs?.DragEventArgs?.DataView == default)
				return Array.Empty<ClipboardFile>();

			try
			{
				IReadOnlyList<IStorageItem> storageItems = await dropEventArgs.DragEventArgs.DataView.GetStorageItemsAsync().AsTask().ConfigureAwait(false);

				ClipboardFile[] files = storageItems
					.Select(i => new ClipboardFile
					{
						FullPath = i.Path,
						ContentType = (i as StorageFile)?.ContentType,
						FileName = i.Name,
					})
					.ToArray();

				return files;
			}
			catch (Exception ex)
			{
				m_logger?.LogError(ex, "Error getting dropped files in 'DragAndDropService': " + ex.Message);
			}
#else
			// Off Windows the platform drop arguments carry no files.
			await Task.CompletedTask.ConfigureAwait(false);
#endif

			return Array.Empty<ClipboardFile>();
		}
	}
}
