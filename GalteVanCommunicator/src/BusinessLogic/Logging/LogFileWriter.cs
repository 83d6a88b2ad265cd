/*
 * Writes log bytes to one file per calendar day, kept in a logs folder under the app data
 * directory. OpenToWriteAsync switches files only when the requested date differs from the open
 * one, closing the previous stream first. It returns true only when it opened a file, which tells
 * the caller to write a header. WriteAsync then appends and flushes to whichever stream is open,
 * and drops the bytes when none is.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using GalteVan.Communicator.BusinessLogic.Helpers;

namespace GalteVan.Communicator.BusinessLogic.Logging;

internal class LogFileWriter : ILogFileWriter
{
	public const string DIRECTORY = "logs";
	public const int TIME_OFFSET = 11;
	private static byte[] UTF8_PREFIX = [0xEF, 0xBB, 0xBF];
	private readonly string m_directory;
	private DateTime m_currentDate;
	private FileStream? m_stream;

	public LogFileWriter()
	{
		m_directory = Path.Combine(DirectoryHelper.AppDataDirectory, DIRECTORY);
		m_currentDate = DateTime.MinValue;
	}

	public void Close()
		=> CloseCurrentFile();

	public async ValueTask<bool> OpenToWriteAsync(DateTime date)
	{
		try
		{
			if (m_currentDate == date)
				return false;

			CloseCurrentFile();
			Directory.CreateDirectory(m_directory);
			string filePath = Path.Combine(m_directory, $"{date:yyyy-MM-dd}.log");
			bool isNewFile = !File.Exists(filePath);
			m_stream = new FileStream(
				filePath,
				FileMode.Append,
				FileAccess.Write,
				FileShare.Read,
				bufferSize: 65536,
				useAsync: true);

			// A new file starts with the three-byte prefix; an existing one gets a newline, so the
			// appended header begins on its own line.
			if (isNewFile)
			{
				await m_stream.WriteAsync(UTF8_PREFIX);
			}
			else
			{
				m_stream.WriteByte((byte)'\n');
			}

			m_currentDate = date;
			return true;
		}
		catch
		{
			// On failure m_currentDate stays unchanged, so the next call with the same date tries
			// to open the file again.
			return false;
		}
	}

	public async Task WriteAsync(byte[] buffer, int offset, int length)
	{
		FileStream? stream = m_stream;
		if (stream is null)
			return;

		try
		{
			await stream.WriteAsync(buffer, offset, length);
			await stream.FlushAsync();
		}
		catch
		{
		}
	}

	private void CloseCurrentFile()
	{
		if (m_stream is null)
			return;

		m_stream.Close();
		m_stream.Dispose();
		m_stream = null;
	}
}
