namespace GalteVan.Communicator.BusinessLogic.Execution;

/// <summary>
/// Called by AuthenticationService after a login and after a logout (ApplicationLifetime in the app).
/// </summary>
public interface IAuthenticationEvents
{
	ValueTask OnLoginAsync();

	ValueTask OnLogoutAsync();
}
