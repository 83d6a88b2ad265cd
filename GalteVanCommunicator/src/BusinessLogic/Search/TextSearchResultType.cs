namespace GalteVan.Communicator.BusinessLogic.Search;

/// <summary>
/// How a TextSearch ended: all lines searched, stopped by its time limit, or failed.
/// </summary>
public enum TextSearchResultType
{
    Ok,
    Timeout,
    Error
}
