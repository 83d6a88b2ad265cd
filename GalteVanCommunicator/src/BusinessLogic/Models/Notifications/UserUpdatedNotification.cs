/*
 * Change notice for one user; PhotoId and UsePhoto are nullable, so null stays distinct from 0 or
 * false.
 */
namespace GalteVan.Communicator.BusinessLogic.Models.Notifications;

public struct UserUpdatedNotification
{
	public long UserId { get; init; }
	public string StatusMessage { get; init; }
	public long? PhotoId { get; init; }
	public string Photo { get; init; }
	public bool? UsePhoto { get; init; }
}
