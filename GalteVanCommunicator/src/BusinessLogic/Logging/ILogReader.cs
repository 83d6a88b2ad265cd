namespace GalteVan.Communicator.BusinessLogic.Logging;

/// <summary>
/// Lists the log files of the logs directory (LogReader in the app).
/// </summary>
public interface ILogReader
{
	string Directory { get; }

	IReadOnlyList<(string name, DateTime updated)> GetFiles();
}
