namespace GalteVan.Communicator.BusinessLogic.Logging;

/// <summary>
/// Source of the current local time for the log file provider (DateTimeGetter in the app).
/// </summary>
public interface IDateTime
{
	DateTime Now();
}
