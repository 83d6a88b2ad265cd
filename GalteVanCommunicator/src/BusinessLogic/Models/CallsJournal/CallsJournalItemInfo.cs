/*
 * Display data for a journal row: title, subtitle and the participant id, ids or phone it refers
 * to.
 */
namespace GalteVan.Communicator.BusinessLogic.Models.CallsJournal;

public class CallsJournalItemInfo
{
    public string? Title { get; init; }

    public string? Subtitle { get; init; }

    public long ParticipantId { get; init; }

    public IReadOnlyList<long>? ParticipantIds { get; init; }

    public string? ParticipantPhone { get; init; }
}
