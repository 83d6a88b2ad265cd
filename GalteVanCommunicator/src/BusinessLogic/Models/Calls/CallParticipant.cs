namespace GalteVan.Communicator.BusinessLogic.Models.Calls;

/// <summary>
/// Represents a call participant.
/// </summary>
public class CallParticipant
{
	/// <summary>
	/// Gets the unique connection identifier of the participant.
	/// </summary>
	public long ConnectionId { get; init; }

	/// <summary>
	/// Gets the unique identifier of the participant (contact, call queue, or group chat).
	/// </summary>
	public long ParticipantId { get; init; }

	/// <summary>
	/// Gets a value indicating whether the participant has accepted the call.
	/// </summary>
	public bool IsAccepted { get; init; }

	/// <summary>
	/// Gets the type of the participant.
	/// </summary>
	public ParticipantType Type { get; init; }

	/// <summary>
	/// Gets the module identifier associated with the participant.
	/// </summary>
	public int ModuleId { get; init; }

	/// <summary>
	/// Gets a value that extends the module.
	/// </summary>
	public int ModuleIdExt { get; init; }

	/// <summary>
	/// Gets the extended identifier of the participant.
	/// </summary>
	public long IdExt { get; init; }

	/// <summary>
	/// Gets the invite group.
	/// </summary>
	public int InviteGroup { get; init; }

	/// <summary>
	/// Gets the participant name.
	/// </summary>
	public string? Name { get; init; }

	/// <summary>
	/// Gets the participant phone number.
	/// </summary>
	public string? PhoneNumber { get; init; }

	/// <summary>
	/// Gets the participant reference.
	/// </summary>
	public string? Url { get; init; }

	/// <summary>
	/// Gets the extended participant name.
	/// </summary>
	public string? NameExt { get; init; }

	/// <summary>
	/// Gets the extended participant reference.
	/// </summary>
	public string? UrlExt { get; init; }

	/// <summary>
	/// Gets a value indicating whether the participant's audio is muted.
	/// </summary>
	public bool IsAudioOff { get; init; }

	/// <summary>
	/// Returns a string that represents the current object.
	/// </summary>
	/// <returns>A string that represents the current object.</returns>
	public override string ToString()
	{
		// A whitespace-only name counts as missing, so the phone number is shown instead. If both
		// are missing, the label starts with an empty name, as in " (#12/34)", and never throws. A
		// phone number that is itself blank is used as it stands.
		string name = string.IsNullOrWhiteSpace(Name) ? (PhoneNumber ?? "") : Name;
		// The suffix carries the participant identifier, not the call identifier. So "#12/34" here
		// means participant 12 on connection 34, unlike CallInfo, whose label means call 12 on
		// connection 34.
		return $"{name} (#{ParticipantId}/{ConnectionId})";
	}
}
