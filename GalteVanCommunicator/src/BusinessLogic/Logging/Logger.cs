/*
 * Adapts ILogger calls to LoggerFileProvider. Each Log call formats the message, adds any
 * exception text after a newline, and splits the result into lines with MessageHelper. It passes
 * those lines to the provider with a five-character level name and the shortened category.
 * Filtering checks only the configured minimum level, and BeginScope returns null.
 */
using System;
using Microsoft.Extensions.Logging;

namespace GalteVan.Communicator.BusinessLogic.Logging;

public class Logger : ILogger
{
	private readonly LoggerFileProvider m_provider;
	private readonly LoggerFilterOptions m_options;
	private readonly string m_categoryName;

	public Logger(LoggerFileProvider provider, LoggerFilterOptions options, string categoryName)
	{
		m_provider = provider;
		m_options = options;
		m_categoryName = categoryName;
	}

	public IDisposable? BeginScope<TState>(TState state)
		where TState : notnull
		=> null;

	public bool IsEnabled(LogLevel logLevel)
		=> logLevel >= m_options.MinLevel;

	public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
	{
		string message;
		try
		{
			// The exception is appended here instead of through the formatter, and a throwing
			// formatter still produces a logged line.
			message = formatter(state, null) ?? string.Empty;
			if (exception is not null)
				message += "\n" + exception;
		}
		catch (Exception exc)
		{
			message = $"LOGGER FORMAT ERROR: {exc.Message}";
		}

		string level = GetLevelName(logLevel);
		var (count, lines) = MessageHelper.EnumerateLines(message);

		m_provider.AddMessage(level, m_categoryName, count, lines);
	}

	/// <summary>
	/// Every name is five characters wide, matching BINARY_LEVEL_LENGTH, so the tab-separated
	/// columns line up.
	/// </summary>
	private string GetLevelName(LogLevel logLevel)
		=> logLevel switch
		{
			LogLevel.Trace => "TRACE",
			LogLevel.Debug => "DEBUG",
			LogLevel.Information => "INFO ",
			LogLevel.Warning => "WARN ",
			LogLevel.Error => "ERROR",
			LogLevel.Critical => "CRIT ",
			_ => "NONE "
		};
}
