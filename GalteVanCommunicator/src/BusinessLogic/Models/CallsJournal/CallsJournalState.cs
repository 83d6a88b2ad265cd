namespace GalteVan.Communicator.BusinessLogic.Models.CallsJournal;

/// <summary>
/// State of a calls journal entry (state).
/// </summary>
public enum CallsJournalState
{
    Unknown = 0
}
