/*
 * Deletes every log file beyond the 14 that have the greatest second tuple value from
 * ILogReader.GetFiles. Each failed deletion is logged and skipped, so the rest still run, and an
 * outer catch logs failures of the listing itself.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Logging;

namespace GalteVan.Communicator.BusinessLogic.Logging;

public class LogFilesCleaner
{
	private const int MAX_FILES_COUNT = 14;
	private readonly ILogger<LogFilesCleaner> m_logger;
	private readonly ILogReader m_logReader;

	public LogFilesCleaner(ILogger<LogFilesCleaner> logger, ILogReader logReader)
	{
		m_logger = logger;
		m_logReader = logReader;
	}

	public void DeleteOldFiles()
	{
		try
		{
			var filesToDelete = m_logReader.GetFiles()
				.OrderByDescending(f => f.Item2)
				.Skip(MAX_FILES_COUNT)
				.ToArray();

			foreach (var (fileName, _) in filesToDelete)
			{
				try
				{
					File.Delete(Path.Combine(m_logReader.Directory, fileName));
					m_logger.LogDebug($"Deleted log file: {fileName}");
				}
				catch (Exception exception)
				{
					m_logger.LogError(exception, $"Failed to delete log file: {fileName}");
				}
			}
		}
		catch (Exception exception)
		{
			m_logger.LogError(exception, "Failed to delete old log files");
		}
	}
}
