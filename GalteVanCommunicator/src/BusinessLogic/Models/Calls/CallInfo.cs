namespace GalteVan.Communicator.BusinessLogic.Models.Calls;

/// <summary>
/// Represents a unique reference for a call participant connection, combining a call identifier with a connection identifier.
/// </summary>
/// <param name="CallId">The unique identifier of the call.</param>
/// <param name="ConnectionId">The unique identifier of the connection within the call.</param>
public record struct CallInfo(long CallId, long ConnectionId)
{
	/// <summary>
	/// Gets or sets the unique identifier of the call.
	/// </summary>
	public long CallId { get; set; } = CallId;

	/// <summary>
	/// Gets or sets the unique identifier of the connection within the call.
	/// </summary>
	public long ConnectionId { get; set; } = ConnectionId;

	/// <summary>
	/// Returns a string representation of the call and connection identifiers in the format "#CallId/ConnectionId".
	/// </summary>
	/// <returns>A string that uniquely identifies the call and connection.</returns>
	public override string ToString()
	{
		// Negative identifiers print with their minus sign, so call -5 with connection 7 gives
		// "#-5/7". Because this is a record struct, equality compares both values, independent of
		// this format.
		return $"#{CallId}/{ConnectionId}";
	}
}
