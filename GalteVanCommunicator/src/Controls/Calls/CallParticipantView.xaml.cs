/*
 * Shows one call participant. The view model picks a display name from the user directory or the
 * phone number and builds a photo view model, whose loading starts only once InitializeAsync is
 * called after construction.
 */
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Models.Calls;
using GalteVan.Communicator.BusinessLogic.Services;
using GalteVan.Communicator.Controls.Users;

namespace GalteVan.Communicator.Controls.Calls;

public partial class CallParticipantView : Border
{
	public CallParticipantView()
	{
		InitializeComponent();
	}
}

public class CallParticipantViewModel
{
	private readonly ILogger m_logger;

	public CallParticipantViewModel(Jobs jobs, CallParticipant callParticipant,
		ILogger logger, PhotoService photoService, UserService userService)
	{
		CallParticipant = callParticipant;
		m_logger = logger;

		// A positive participant id is looked up as a user, falling back to "Unknown" when no user
		// is returned; zero or negative ids show the phone number instead.
		if (CallParticipant.ParticipantId > 0)
			Name = userService.GetUser(CallParticipant.ParticipantId)?.Name ?? "Unknown";
		else
			Name = CallParticipant.PhoneNumber;

		UserPhotoViewModel = new UserPhotoViewModel(jobs, m_logger, photoService, CallParticipant.ParticipantId, CallParticipant.Type);
	}

	public CallParticipant CallParticipant { get; }

	public UserPhotoViewModel UserPhotoViewModel { get; }

	public string Name { get; }

	public async Task InitializeAsync()
	{
		await UserPhotoViewModel.InitializeAsync(CallParticipant.ParticipantId, CallParticipant.Type).ConfigureAwait(false);
	}
}
