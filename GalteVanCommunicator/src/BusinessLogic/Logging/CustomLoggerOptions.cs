/*
 * Holds the idle wait, in milliseconds, before buffered log lines flush.
 */
namespace GalteVan.Communicator.BusinessLogic.Logging;

public class CustomLoggerOptions
{
	public int WriteTimeoutMs { get; init; }
}
