/*
 * Describes one participant of a call-journal entry; in JSON, ModuleId is read and written under
 * the name module_id.
 */
namespace GalteVan.Communicator.BusinessLogic.Models.CallsJournal;

public record struct CallsJournalItemParticipant
{
	public required GalteVan.Communicator.BusinessLogic.Models.Calls.ParticipantType Type { get; init; }
	public required string Number { get; init; }
	[System.Text.Json.Serialization.JsonPropertyName("module_id")]
	public required int ModuleId { get; init; }
	public required long Id { get; init; }
	public string? Name { get; init; }
}
