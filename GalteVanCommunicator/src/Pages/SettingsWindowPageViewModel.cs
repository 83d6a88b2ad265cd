/*
 * View model for the settings modal: when shown, it reloads settings and selects the common tab;
 * the save command writes settings through SettingsViewModel after the base handling.
 */
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.Controls.ModalWindows;
using GalteVan.Communicator.Controls.Settings;
using Microsoft.Extensions.Logging;

namespace GalteVan.Communicator.Pages
{
	public class SettingsWindowPageViewModel : ModalWindowViewModel
	{
		private readonly Jobs m_jobs;

		public SettingsWindowPageViewModel(Jobs jobs, SettingsViewModel settingsViewModel,
            ILogger<SettingsWindowPageViewModel> logger) :
            base(logger)
        {
			m_jobs = jobs;
			SettingsViewModel = settingsViewModel;
		}

		public SettingsViewModel SettingsViewModel { get; }

		protected override void OnIsVisibleChanging(bool newValue)
		{
			base.OnIsVisibleChanging(newValue);

			// Only showing triggers a refresh; hiding leaves the settings as they are.
			if (newValue)
			{
				SettingsViewModel.Refresh();
				SettingsViewModel.SelectTab(SettingsViewModel.CommonTab);
			}
		}

		protected override void OnSaveCommand()
		{
			base.OnSaveCommand();

			SettingsViewModel.SaveSettings();
		}
	}
}
