namespace GalteVan.Communicator.BusinessLogic.Logging;

/// <summary>
/// Writes the log lines of one day into that day's file (LogFileWriter in the app).
/// </summary>
public interface ILogFileWriter
{
	/// <summary>
	/// Opens the file of the given day; true when a new day was opened and needs its header.
	/// </summary>
	ValueTask<bool> OpenToWriteAsync(DateTime date);

	Task WriteAsync(byte[] buffer, int offset, int length);

	void Close();
}
