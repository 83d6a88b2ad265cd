/*
 * Opens Explorer on the folder of a file with that file selected, logging any start failure
 * instead of throwing.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics;

namespace GalteVan.Communicator.BusinessLogic.Services
{
	public class ExplorerService
	{
		private readonly ILogger m_logger;

		public ExplorerService(ILogger<ExplorerService> logger)
		{
			m_logger = logger;
		}

		public void OpenFolderWithSelection(string filePath)
		{
			try
			{
				// Quotes are stripped from the path so it cannot end the quoted argument early.
				Process.Start("explorer.exe", "/select,\"" + filePath?.Replace("\"", string.Empty) + "\"");
			}
			catch (Exception ex)
			{
				m_logger?.LogError(ex, $"Error opening folder '{filePath}' with selection in {nameof(ExplorerService)}: {ex.Message}");
			}
		}
	}
}
